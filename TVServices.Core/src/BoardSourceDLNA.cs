namespace TVServices.Core
{
    /// <summary>
    /// DLNA source with no settings beyond the base row.
    /// </summary>
    public class BoardSourceDLNA : BoardSource
    {
        public BoardSourceDLNA()
        {

        }
    }
}
