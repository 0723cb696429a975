using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// ATSC scan of a range of channel numbers.
	/// </summary>
	public class ChannelScanATSC : ChannelScanByNumber
	{
		public ChannelScanATSC(Board board, int startChannel, int endChannel) : base(board, "ATSC", startChannel, endChannel)
		{
		}
	}
}
