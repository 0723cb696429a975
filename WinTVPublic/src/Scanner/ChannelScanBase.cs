using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using TVServices.Core;
using TVServices.MultiMedia;
using MultiMediaServiceFactory = TVServices.MultiMedia.ServiceFactory;

namespace WinTVPublic.Scanner
{
	/// <summary>
	/// The part the scanners share: on a background thread each probe channel is tuned, and the
	/// services of those with signal are kept.
	/// </summary>
	public abstract class ChannelScanBase : IChannelScan
	{
		protected Board board;
		private List<Channel> channels = new List<Channel>();
		private Thread scanThread;
		private volatile bool stopping;
		private string status = "Not started";

		protected ChannelScanBase(Board board)
		{
			this.board = board;
		}

		/// <summary>
		/// One channel for each frequency or channel number to try, holding its tuning.
		/// </summary>
		protected abstract List<Channel> GetProbes();

		/// <summary>
		/// Lets a scanner keep its own settings on each channel found.
		/// </summary>
		protected virtual void KeepSettings(Channel channel)
		{
		}

		public int Start_C()
		{
			stopping = false;
			lock (channels)
			{
				channels.Clear();
			}
			scanThread = new Thread(new ThreadStart(this.Scan));
			scanThread.Name = "Channel Scan Thread";
			scanThread.IsBackground = true;
			scanThread.Start();
			return 1;
		}

		private void Scan()
		{
			LiveTVController controller = MultiMediaServiceFactory.GetInstance(IntPtr.Zero).GetLiveTVController(IntPtr.Zero, null);
			try
			{
				List<Channel> probes = GetProbes();
				for (int i = 0; i < probes.Count && !stopping; i++)
				{
					Channel probe = probes[i];
					string where = probe.Frequency != 0 ? probe.Frequency + " kHz" : "channel " + probe.ChannelNumber;
					status = "Scanning " + where + " (" + (i + 1) + " of " + probes.Count + "), " + GetChannelCount_C() + " channels found";
					if (controller.StartLiveTV(probe, false) && controller.HasSignal())
					{
						foreach (Channel found in controller.GetServices())
						{
							KeepSettings(found);
							lock (channels)
							{
								channels.Add(found);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error scanning channels: " + e.ToString());
			}
			controller.Stop();
			status = (stopping ? "Stopped, " : "Finished, ") + GetChannelCount_C() + " channels found";
		}

		public void Stop_C()
		{
			stopping = true;
			if (scanThread != null)
			{
				scanThread.Join();
			}
		}

		public int StillScanning_C()
		{
			return scanThread != null && scanThread.IsAlive ? 1 : 0;
		}

		public int GetChannelCount_C()
		{
			lock (channels)
			{
				return channels.Count;
			}
		}

		public IntPtr GetStatusDescription_C()
		{
			return Marshal.StringToBSTR(status);
		}

		/// <summary>
		/// Saves each channel found, linked to the board, and puts it into "Analog TV", "Digital
		/// Radio" (service types 2 and 10) or "Digital TV".
		/// </summary>
		public void SaveAllChannels_C()
		{
			ChannelSuite analogTV = ChannelSuite.GetSuiteAnalogTV();
			ChannelSuite digitalRadio = ChannelSuite.GetSuiteDigitalRadio();
			ChannelSuite digitalTV = ChannelSuite.GetSuiteDigitalTV();
			lock (channels)
			{
				foreach (Channel channel in channels)
				{
					channel.ImpliedMapping = board;
					channel.Save();
					if (channel.SourceType == "Analog")
					{
						analogTV.Channels.Add(channel);
					}
					else if (channel.ServiceType == 2 || channel.ServiceType == 10)
					{
						digitalRadio.Channels.Add(channel);
					}
					else
					{
						digitalTV.Channels.Add(channel);
					}
				}
			}
			ChannelSuite.SaveSuites(new List<ChannelSuite> { analogTV, digitalRadio, digitalTV }, false);
		}
	}
}
