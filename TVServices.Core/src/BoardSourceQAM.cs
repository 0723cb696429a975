using System.Data.Common;

namespace TVServices.Core
{
	/// <summary>
	/// Clear QAM source with no settings beyond the base row.
	/// </summary>
	public class BoardSourceQAM : BoardSource
	{
        //nothing to do
	}
}
