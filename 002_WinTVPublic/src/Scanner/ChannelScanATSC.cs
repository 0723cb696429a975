using System.Collections.Generic;
using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// ATSC scan of a range of channel numbers.
	/// </summary>
	public class ChannelScanATSC : ChannelScanBase
	{
		private int startChannel;
		private int endChannel;

		public ChannelScanATSC(Board board, int startChannel, int endChannel) : base(board)
		{
			this.startChannel = startChannel;
			this.endChannel = endChannel;
		}

		protected override List<Channel> GetProbes()
		{
			return GetChannelNumberProbes("ATSC", startChannel, endChannel);
		}
	}
}
