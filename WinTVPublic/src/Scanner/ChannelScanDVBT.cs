using System.Collections.Generic;
using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// DVB-T scan of every 8 MHz UHF channel centre ("All Countries", "All Regions"), or of one
	/// frequency.
	/// </summary>
	public class ChannelScanDVBT : ChannelScanBase
	{
		private int singleFrequency;

		public ChannelScanDVBT(Board board) : base(board)
		{
		}

		public ChannelScanDVBT(Board board, int singleFrequency) : base(board)
		{
			this.singleFrequency = singleFrequency;
		}

		protected override List<Channel> GetProbes()
		{
			List<Channel> probes = new List<Channel>();
			int first = singleFrequency != 0 ? singleFrequency : 474000;
			int last = singleFrequency != 0 ? singleFrequency : 858000;
			for (int frequency = first; frequency <= last; frequency += 8000)
			{
				Channel probe = new Channel();
				probe.SourceType = "DVB-T";
				probe.Frequency = frequency;
				probes.Add(probe);
			}
			return probes;
		}
	}
}
