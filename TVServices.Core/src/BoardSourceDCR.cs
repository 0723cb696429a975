namespace TVServices.Core
{
    /// <summary>
    /// DCR source with no settings beyond the base row.
    /// </summary>
    public class BoardSourceDCR : BoardSource
    {
        public BoardSourceDCR()
        {

        }
    }
}
