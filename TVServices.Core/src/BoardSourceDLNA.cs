namespace TVServices.Core
{
    /// <summary>
    /// Board source type defined in this file.
    /// </summary>
    public class BoardSourceDLNA : BoardSource
    {
        public BoardSourceDLNA()
        {

        }
    }
}
