using System.Data.Common;

namespace TVServices.Core
{
	/// <summary>
	/// Analog source with no settings beyond the base row.
	/// </summary>
	public class BoardSourceAnalog : BoardSource
	{
        //nothing to do
	}
}
