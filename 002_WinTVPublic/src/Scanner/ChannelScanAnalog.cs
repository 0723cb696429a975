using System.Collections.Generic;
using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// Analogue scan of antenna channels 2 to 69 or cable channels 1 to 125; the country and the
	/// tuning type are kept on the channels found.
	/// </summary>
	public class ChannelScanAnalog : ChannelScanBase
	{
		private int countryCode;
		private AnalogTuningType analogTuningType;

		public ChannelScanAnalog(Board board, int countryCode, AnalogTuningType analogTuningType) : base(board)
		{
			this.countryCode = countryCode;
			this.analogTuningType = analogTuningType;
		}

		protected override List<Channel> GetProbes()
		{
			if (analogTuningType == AnalogTuningType.Antenna)
			{
				return GetChannelNumberProbes("Analog", 2, 69);
			}
			return GetChannelNumberProbes("Analog", 1, 125);
		}

		protected override void KeepSettings(Channel channel)
		{
			channel.Country = countryCode;
			channel.BroadcastSource = (int)analogTuningType;
		}
	}
}
