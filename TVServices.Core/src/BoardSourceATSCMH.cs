namespace TVServices.Core
{
    /// <summary>
    /// ATSC-M/H source with no settings beyond the base row.
    /// </summary>
    public class BoardSourceATSCMH : BoardSource
    {
        public BoardSourceATSCMH()
        {

        }
    }
}
