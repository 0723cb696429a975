using System.Collections.Generic;
using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// Scan of a range of channel numbers of one source type (ATSC, Clear QAM, Analog).
	/// </summary>
	public abstract class ChannelScanByNumber : ChannelScanBase
	{
		private string sourceType;
		private int startChannel;
		private int endChannel;

		protected ChannelScanByNumber(Board board, string sourceType, int startChannel, int endChannel) : base(board)
		{
			this.sourceType = sourceType;
			this.startChannel = startChannel;
			this.endChannel = endChannel;
		}

		protected override List<Channel> GetProbes()
		{
			List<Channel> probes = new List<Channel>();
			for (int number = startChannel; number <= endChannel; number++)
			{
				Channel probe = new Channel();
				probe.SourceType = sourceType;
				probe.ChannelNumber = number;
				probes.Add(probe);
			}
			return probes;
		}
	}
}
