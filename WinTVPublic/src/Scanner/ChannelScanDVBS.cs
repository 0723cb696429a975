using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using TVServices.Core;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// DVB-S scan of the transponders of each enabled LNB's satellite. The satellites and their
	/// transponders come from satellites.xml beside the assembly; the LNBs are those of the board's
	/// DVB-S source.
	/// </summary>
	public class ChannelScanDVBS : ChannelScanBase, IChannelScanDVBS
	{
		private BoardSourceDVBS source;
		private XmlDocument satellites = new XmlDocument();

		public ChannelScanDVBS(Board board) : base(board)
		{
			source = (BoardSourceDVBS)board.GetSourceByName("DVB-S");
			satellites.Load(SystemSettings.GetInstance().GetInstallDirectory() + "satellites.xml");
		}

		private XmlElement GetSatellite(string name)
		{
			foreach (XmlElement satellite in satellites.SelectNodes("/Satellites/Satellite"))
			{
				if (satellite.GetAttribute("name") == name)
				{
					return satellite;
				}
			}
			return null;
		}

		public IChannelScan GetGenericInterface()
		{
			return this;
		}

		public IntPtr[] GetSatelliteNames_C()
		{
			List<IntPtr> names = new List<IntPtr>();
			foreach (XmlElement satellite in satellites.SelectNodes("/Satellites/Satellite"))
			{
				names.Add(Marshal.StringToBSTR(satellite.GetAttribute("name")));
			}
			return names.ToArray();
		}

		/// <summary>
		/// Sets the LNB at iIndex, or adds one when iIndex is the next free index; the oscillator
		/// and switch frequencies are in MHz. Returns 0 for an index past that or an unknown
		/// satellite.
		/// </summary>
		public int Configure_LNB_C(int iIndex, IntPtr bstrSatelliteName, int iLowOsc, int iSwitch, int iHighOsc, int iEnabled)
		{
			string satelliteName = Marshal.PtrToStringBSTR(bstrSatelliteName);
			if (iIndex < 0 || iIndex > source.LNBs.Count || GetSatellite(satelliteName) == null)
			{
				return 0;
			}
			if (iIndex == source.LNBs.Count)
			{
				source.LNBs.Add(new BoardSourceDVBS.LNB());
			}
			BoardSourceDVBS.LNB lnb = source.LNBs[iIndex];
			lnb.SatelliteName = satelliteName;
			lnb.LowOsc = iLowOsc;
			lnb.LnbSwitch = iSwitch;
			lnb.HighOsc = iHighOsc;
			lnb.Enabled = iEnabled != 0;
			return 1;
		}

		/// <summary>
		/// Saves the LNBs and the DiSEqC mode (a BoardSourceDVBS.DiseqcType value).
		/// </summary>
		public int Configure_LNBs_C(int diseqcType)
		{
			source.Diseqc = (BoardSourceDVBS.DiseqcType)diseqcType;
			source.SaveLNBs();
			return 1;
		}

		protected override List<Channel> GetProbes()
		{
			List<Channel> probes = new List<Channel>();
			foreach (BoardSourceDVBS.LNB lnb in source.LNBs)
			{
				XmlElement satellite = GetSatellite(lnb.SatelliteName);
				if (!lnb.Enabled || satellite == null)
				{
					continue;
				}
				foreach (XmlElement transponder in satellite.SelectNodes("Transponder"))
				{
					Channel probe = new Channel();
					probe.SourceType = "DVB-S";
					probe.Frequency = int.Parse(transponder.GetAttribute("frequency"));
					probe.Polarization = int.Parse(transponder.GetAttribute("polarization"));
					probe.SymbolRate = int.Parse(transponder.GetAttribute("symbolRate"));
					probe.LNBID = lnb.lnbID;
					probes.Add(probe);
				}
			}
			return probes;
		}
	}
}
