/*
 * Holds country and region for a DVB-T source in memory only; this class doesn't load or save
 * them.
 */
using System.Data.Common;

namespace TVServices.Core
{
	public class BoardSourceDVBT : BoardSource
	{
		private string country;
		private string region;

		public string Country
		{
      get { return country; }
      set { country = value; }
		}

    public string Region
    {
      get { return region; }
      set { region = value; }
    }
 	}
}
