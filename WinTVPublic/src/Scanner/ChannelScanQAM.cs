using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// Clear QAM scan of a range of channel numbers.
	/// </summary>
	public class ChannelScanQAM : ChannelScanByNumber
	{
		public ChannelScanQAM(Board board, int startChannel, int endChannel) : base(board, "Clear QAM", startChannel, endChannel)
		{
		}
	}
}
