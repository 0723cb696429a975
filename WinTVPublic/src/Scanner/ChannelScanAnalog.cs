using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// Analogue scan of antenna channels 2 to 69 or cable channels 1 to 125; the country and the
	/// tuning type are kept on the channels found.
	/// </summary>
	public class ChannelScanAnalog : ChannelScanByNumber
	{
		private int countryCode;
		private AnalogTuningType analogTuningType;

		public ChannelScanAnalog(Board board, int countryCode, AnalogTuningType analogTuningType)
			: base(board, "Analog", analogTuningType == AnalogTuningType.Antenna ? 2 : 1, analogTuningType == AnalogTuningType.Antenna ? 69 : 125)
		{
			this.countryCode = countryCode;
			this.analogTuningType = analogTuningType;
		}

		protected override void KeepSettings(Channel channel)
		{
			channel.Country = countryCode;
			channel.BroadcastSource = (int)analogTuningType;
		}
	}
}
