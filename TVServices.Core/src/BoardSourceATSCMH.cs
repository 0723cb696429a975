namespace TVServices.Core
{
    /// <summary>
    /// Board source type defined in this file.
    /// </summary>
    public class BoardSourceATSCMH : BoardSource
    {
        public BoardSourceATSCMH()
        {

        }
    }
}
