using System.Data.Common;

namespace TVServices.Core
{
	/// <summary>
	/// ATSC source with no settings beyond the base row.
	/// </summary>
	public class BoardSourceATSC : BoardSource
	{
        //nothing to do
	}
}
