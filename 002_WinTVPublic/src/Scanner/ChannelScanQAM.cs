using System.Collections.Generic;
using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// Clear QAM scan of a range of channel numbers.
	/// </summary>
	public class ChannelScanQAM : ChannelScanBase
	{
		private int startChannel;
		private int endChannel;

		public ChannelScanQAM(Board board, int startChannel, int endChannel) : base(board)
		{
			this.startChannel = startChannel;
			this.endChannel = endChannel;
		}

		protected override List<Channel> GetProbes()
		{
			return GetChannelNumberProbes("Clear QAM", startChannel, endChannel);
		}
	}
}
