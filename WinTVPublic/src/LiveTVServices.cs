/*
 * Wraps one live TV controller bound to a window. SwitchToChannel creates or reuses the controller
 * and starts playback; Stop tears the controller down and clears it, so a new switch is needed
 * afterwards. Most other methods forward to the controller and, while none exists, do nothing or
 * return a neutral value. Subtitles and closed captions are drawn by a background thread that
 * pushes renderer images as the OSD and steps the position during fast play; it locks on the
 * controller, and Stop and HideClosedCaptions take the same lock. The _C wrappers turn bools into
 * 1 and 0 and BSTR pointers into strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Xml;
using System.Windows.Forms;
using TVServices.Core;
using TVServices.MultiMedia;
using WinTVPublic.Internal;
using NativeMMS;
using MultiMediaServiceFactory = TVServices.MultiMedia.ServiceFactory;


namespace WinTVPublic
{
	/// <summary>
	/// ServiceFactory.GetChannelScannerAnalog passes this on to ChannelScanAnalog; the explicit
	/// values fix the integer each name maps to.
	/// </summary>
	public enum AnalogTuningType
	{
		Cable = 0,
		Antenna = 1
	}
	/// <summary>
	/// SetAspectRatioMode and GetAspectRatioMode map these to and from the controller's names
	/// "Auto" and "Fill"; any other name reads back as Auto.
	/// </summary>
	public enum AspectRatioMode
	{
		Auto = 0,
		Fill = 1,
	}
	
	public class LiveTVServices : ICommonServices, ILiveTVServices
	{
		/// <summary>
		/// Null before the first successful SwitchToChannel and again after Stop; most methods
		/// check it and do nothing while it is null.
		/// </summary>
		private	LiveTVController controller;
		private IntPtr windowHandle;
		private Channel currentChannel;

		/// <summary>
		/// Set from the controller after each successful channel start and returned by
		/// GetBaseFileName.
		/// </summary>
		private string filename = "";
		/// <summary>
		/// True between StartRecording and StopRecording; it blocks a second StartRecording and
		/// makes channel switches and Stop end the recording first.
		/// </summary>
		private bool liveRecording;

		private SubtitleRenderer subtitleRenderer;
		/// <summary>
		/// While false, the subtitle thread replaces the OSD with the renderer's image on each
		/// pass.
		/// </summary>
		private bool showingOSD;
		private Thread subtitleThread;
		/// <summary>
		/// lastRenewal is reset on each successful switch, so Tick's first renewal comes over 10
		/// seconds later; lastEPGCheck starts 6 seconds ahead, so the first EPG check runs about 7
		/// seconds after construction.
		/// </summary>
		private DateTime lastRenewal = DateTime.Now;
		private DateTime lastEPGCheck = DateTime.Now.AddSeconds(6);
		
		/// <summary>
		/// Set by Pause and cleared by Play and Stop; SwitchToChannel fully stops a paused session
		/// before switching.
		/// </summary>
		private bool bPaused = false;

		/// <summary>
		/// Fast-play flags read by WorkerThread; Pause, Play, Stop and SetPosition clear both.
		/// </summary>
		protected bool doingFastPlayForwards = false;
		protected bool doingFastPlayBackwards = false;

		public LiveTVServices(IntPtr windowHandle)
		{
			this.windowHandle = windowHandle;
		}

		public string GetBaseFileName()
		{
			return filename;
		}
		
		/// <summary>
		/// Returns false when no channel is given and none exist, or when the controller fails to
		/// start the channel; after such a failure currentChannel and filename keep their earlier
		/// values.
		/// </summary>
		public bool SwitchToChannel(Channel channel)
		{
			if (channel == null)
			{
				List<Channel> defaultChannels = Channel.GetAllChannels();
				if (defaultChannels.Count == 0)
				{
					return false;
				}
				channel = defaultChannels[0];
			}
			
			// A paused session is stopped fully, which also clears the controller, so a new one is
			// taken as on a first switch.
			if (bPaused)
			{
				Stop();
			}
			if (controller == null)
            {
				controller = MultiMediaServiceFactory.GetInstance(windowHandle).GetLiveTVController(windowHandle, channel);
			}
			else
			{
				if (liveRecording)
				{
					StopRecording();
				}
				if (currentChannel != null)
				{
					// A running controller is kept across the switch unless the source type
					// changes or the service types are incompatible; in that case it is stopped,
					// but the same object still receives StartLiveTV.
					if ((currentChannel.SourceType != channel.SourceType) || 
						(!IsCompatibleServiceType(currentChannel.ServiceType, channel.ServiceType)))
					{
						controller.Stop();
					}
				}
			}
			
			if (!controller.StartLiveTV(channel, true))
			{
				return false;
			}
			
			filename = controller.GetFilename();
			
			// Each successful switch plays unmuted at 100 percent volume, replacing any earlier
			// mute or volume setting.
			controller.StartPlayback(windowHandle);
			((IVolumeControl)controller).SetMute(false);
			((IVolumeControl)controller).SetVolume(100);
			
			lastRenewal = DateTime.Now;
			currentChannel = channel;
			return true;
		}
		
		
		public bool HasSignal()
		{
			if (controller != null)
			{
				return controller.HasSignal();
			}
			return false;
		}
		
		/// <summary>
		/// Builds the XML by concatenation: each metadata key becomes an element name around its
		/// value, and the audio stream descriptions follow as Stream0, Stream1 and so on. Returns
		/// null with no controller.
		/// </summary>
		public String GetMetaData()
		{
			if (controller != null)
			{
				string s = "<MetaData>\n";

				s += "  <Playback>\n";

				Hashtable values = controller.GetMetadata();
				foreach (string key in values.Keys)
				{
					s += "    <" + key + ">" + values[key] + "</" + key + ">\n";
				}

				s += "  </Playback>\n";

				s += "  <AudioStreams>\n";

				int i = 0;
				foreach (string desc in controller.GetAudioStreamDescriptions())
				{
					// Each stream is named by its index after a letter, since a bare number is not
					// a legal XML name.
					s += "    <Stream" + i + ">" + desc + "</Stream" + i + ">\n";
					i++;
				}

				s += "  </AudioStreams>\n";

				s += "</MetaData>\n";

				return s;
			}
			return null;
		}
		/// <summary>
		/// Clearing the fast-play flags stops WorkerThread from stepping the position while paused.
		/// </summary>
		public void Pause()
		{
			doingFastPlayBackwards = false;
			doingFastPlayForwards = false;
			bPaused = true;
			if (controller != null)
			{ 
				controller.DropOutOfMemorySlip();
				controller.Pause();
			}
		}
		public void Play()
		{
			doingFastPlayBackwards = false;
			doingFastPlayForwards = false;
			bPaused = false;
			if (controller != null)
			{ 
				controller.Play();
			}
		}
		/// <summary>
		/// The controller is gone after this, so the next SwitchToChannel builds a new one through
		/// the media factory.
		/// </summary>
		public void Stop()
		{
			doingFastPlayBackwards = false;
			doingFastPlayForwards = false;
			bPaused = false;
			if (controller != null)
			{
				if (liveRecording)
					StopRecording();

				// The subtitle thread is ended and the OSD hidden while the controller is still set.
				HideClosedCaptions();
				
				lock (controller)
				{
					controller.Stop();
					controller = null;
				}
			}
		}
		/// <summary>
		/// Each call runs two timed checks and returns false only when a lease renewal gives a
		/// non-null result. The comparison is strict, so if Tick is polled every 500 ms the EPG
		/// check fires every 1.5 seconds. With no controller it returns true.
		/// </summary>
		public bool Tick()
		{
			if (lastEPGCheck.AddSeconds(1) < DateTime.Now && controller != null)
			{
				lastEPGCheck = DateTime.Now;
				controller.CheckForEPGUpdates();			
			}			

			if (lastRenewal.AddSeconds(10) < DateTime.Now && controller != null)
			{
		    	lastRenewal = DateTime.Now;
		    	// lastRenewal has already moved on, so after a failed renewal the next attempt
		    	// still waits another 10 seconds.
		    	if (controller.RenewLease() != null) 
				{
					return false;
				}
			}
						
			return true;
		}
		
		public void SetOSD(Bitmap osd)
		{
			if (controller != null)
			{
				controller.SetOSD(osd);
			}
		}
		public void HideOSD()
		{
			if (controller != null)
			{
				controller.HideOSD();
			}
		}

		/// <summary>
		/// With no controller the duration is 1, not 0, while GetPosition gives 0.
		/// </summary>
		public double GetDuration() 
		{
			if (controller!=null) return controller.GetDuration();
			return 1;
		}
		public double GetPosition()
		{
			if (controller!=null) 
             return controller.GetPosition();
         return 0;
		}
		/// <summary>
		/// Seeking ends fast play, so WorkerThread does not keep stepping from the new position.
		/// </summary>
		public void SetPosition(double position) 
		{
			doingFastPlayBackwards = false;
			doingFastPlayForwards = false;
			if (controller!=null)
			{ 
				controller.DropOutOfMemorySlip();
				controller.SetPosition(position);
			}
		}
		
		public Color GetOSDTransparentColor()
		{
			if (controller != null)
			{
				return controller.GetClearColor();
			}

			return Color.Transparent;
		}

		public void WindowResized()
		{
			if (controller != null)
			{
				controller.UpdateVideoWindowPosition();
			}
		}
		
		public void SetVolume(int percent) 
		{
			if (controller!=null)
			controller.SetVolume(percent);
		}
		
		/// <summary>
		/// -1 reports that no controller exists and cannot be confused with a volume percent.
		/// </summary>
		public int GetVolume()
		{
			if (controller==null)
				return -1;
			return controller.GetVolume();
		}
		
		public void SetBalance(int lBalance) 
		{
			if (controller!=null) 
				controller.SetBalance(lBalance);
		}
		
		public void SetMute(bool mute) 
		{
			if (controller!=null)
				controller.SetMute(mute);
		}
		
		public bool IsMuted()
		{
			if (controller==null)
				return false;
			return controller.IsMuted();
		}
		
		public void CaptureScreenshot(string filename) 
		{
			if (controller!=null)
			{ 
				controller.CaptureFrame(filename);
			}
		}
		public Bitmap CaptureScreenshot()
		{
			if (controller!=null)
			{ 
				return controller.CaptureFrame();
			}
			return null;
		}

		/// <summary>
		/// Returns false without a controller or while a recording is running; otherwise it returns
		/// true once the controller has been asked to record to the file.
		/// </summary>
		public bool StartRecording(string filename)
		{
			if (controller!=null)
			{
				if (liveRecording)
					return false;
				controller.StartRecording(filename);
				liveRecording = true;
				return true;
			}
			return false;
		}

		public void StopRecording()
		{
			if (controller!=null)
			{
				if (liveRecording)
				{
					controller.StopRecording();
					liveRecording = false;
				}
			}
		}
		
		/// <summary>
		/// Decides whether the controller may keep running across a switch. Zero on either side,
		/// equal values, both in {1, 17} or both in {22, 25} count as compatible. For example, 1 to
		/// 17 keeps it running, while 1 to 22 makes SwitchToChannel stop it first.
		/// </summary>
		private bool IsCompatibleServiceType(int oldServiceType, int newServiceType)
		{
			if ((oldServiceType == 0) || (newServiceType == 0))
			{
				return true;
			}
			if (oldServiceType == newServiceType)
			{
				return true;
			}

			if (((oldServiceType == 1) || (oldServiceType == 17)) && ((newServiceType == 1) || (newServiceType == 17)))
			{
				return true;
			}

			if (((oldServiceType == 22) || (oldServiceType == 25)) && ((newServiceType == 22) || (newServiceType == 25)))
			{
				return true;
			}

			return false;
		}


		/// <summary>
		/// Runs until aborted by HideClosedCaptions, which Stop also calls.
		/// </summary>
		private void WorkerThread()
		{
			while (true)
			{
				// Each pass sleeps 300 ms, so fast play moves the position by one step about three
				// times a second.
				Thread.Sleep(300);

				// subtitleRenderer is read again on every pass, so a renderer replaced by
				// ShowClosedCaptions takes effect on the next pass.
				if (!showingOSD)
				{
					lock (controller)
					{
						controller.SetOSD((Bitmap)subtitleRenderer.GetImage());
					}
				}

				lock (controller)
				{
					int iMpMiniSkips;
					iMpMiniSkips = 1;
					if (doingFastPlayForwards)
					{
						double pos, dur;
						pos = controller.GetPosition();
						dur = controller.GetDuration();
						// Fast forward ends within 10 seconds of the end: at position 95 of 100,
						// 105 exceeds 100 and normal play resumes.
						if ((pos + 10.0) > dur)
						{	// Must have reached the end of our timeshifting buffer.
							Play();
							doingFastPlayBackwards = false;
						}
						else
						{	// Briefly jump ahead iMpMiniSkips seconds.
							controller.SetPosition(pos + iMpMiniSkips);
						}
					}
					else if (doingFastPlayBackwards)
					{

						double pos, newPos;
						pos = controller.GetPosition();
						// Rewind steps back 1.5 seconds per pass; from 1.2 the target is -0.3, so
						// playback resumes instead of seeking below zero.
						newPos = pos - iMpMiniSkips - 0.5;		// The extra 0.5 seems important
						if (newPos <= 0.0)
						{	// Must have reached the start of our timeshifting buffer.
							Play();
							doingFastPlayBackwards = false;
						}
						else
						{ 	// Briefly jump back iMpMiniSkips seconds.
							controller.SetPosition(newPos);
						}
					}
				}
			}
		}
		
		private void DropOutOfMemorySlip()
		{
			if (controller != null)
			{
				controller.DropOutOfMemorySlip();
			}
		}

		/// <summary>
		/// Each call rebuilds the list from the controller, so counts and indexes from separate
		/// calls match only while the streams are unchanged. The Description is read from a
		/// Subtitle root element, and the whole XML is kept for SelectAudio.
		/// </summary>
		public List<AudioDescriptor> GetAudioStreams()
		{
			List<AudioDescriptor> audioDescriptors = new List<AudioDescriptor>();

			if (controller != null)
			{
				// A bad stream entry is logged and skipped, and the entries after it are still read.
				foreach (string xml in controller.GetAudioStreamDescriptions())
				{
					try
					{
						XmlDocument doc = new XmlDocument();
						doc.LoadXml(xml);

						string description = doc.SelectSingleNode("/Subtitle/Description").InnerText;

						audioDescriptors.Add(new AudioDescriptor(description, xml));
					}
					catch (Exception ex)
					{
						Logger.Error("Unexpected error reading audio stream: " + ex.ToString());
					}
				}
			}

			return audioDescriptors;
		}

		public int GetAudioStreamCount()
		{
			return GetAudioStreams().Count;
		}

		/// <summary>
		/// Only indexes at or past the end return null.
		/// </summary>
		public AudioDescriptor GetAudioStream(int index)
		{
			List<AudioDescriptor> audioDescriptors = GetAudioStreams();

			if (index < audioDescriptors.Count)
			{
				return audioDescriptors[index];
			}

			return null;
		}

		/// <summary>
		/// Reads the PID element from the descriptor's XML as an integer; a missing element or
		/// non-numeric text throws here.
		/// </summary>
		public void SelectAudio(AudioDescriptor audioDescriptor)
		{
			if (controller != null)
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(audioDescriptor.Xml);

				controller.SelectAudioStream(int.Parse(doc.SelectSingleNode("/Subtitle/PID").InnerText));
			}
		}
		
		/// <summary>
		/// Index 0 is always the built-in None entry, so controller streams start at index 1 and
		/// the count is at least 1. Unlike the audio list, a malformed stream XML throws out of
		/// this method.
		/// </summary>
		public List<SubtitleDescriptor> GetSubtitleStreams()
		{
			List<SubtitleDescriptor> subtitleDescriptors = new List<SubtitleDescriptor>();

			string defaultStreamXml = "";
			defaultStreamXml += "<Subtitle>\n";
			defaultStreamXml += "  <Description>None</Description>\n";
			defaultStreamXml += "  <Type>None</Type>\n";
			defaultStreamXml += "</Subtitle>\n";

			subtitleDescriptors.Add(new SubtitleDescriptor("None", defaultStreamXml));

			if (controller != null)
			{
				foreach (string xml in controller.GetSubtitleStreams())
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(xml);

					string description = doc.SelectSingleNode("/Subtitle/Description").InnerText;
					
					subtitleDescriptors.Add(new SubtitleDescriptor(description, xml));
				}
			}
			return subtitleDescriptors;
		}

		public int GetSubtitleStreamCount()
		{
			return GetSubtitleStreams().Count;
		}

		public SubtitleDescriptor GetSubtitleStream(int index)
		{
			List<SubtitleDescriptor> subtitleDescriptors = GetSubtitleStreams();

			if (index < subtitleDescriptors.Count)
			{
				return subtitleDescriptors[index];
			}

			return null;
		}
		
		/// <summary>
		/// Any running renderer is torn down first. A Type that matches no branch that builds a
		/// renderer, such as the None entry, leaves the renderer null, so no thread starts and
		/// captions stay off.
		/// </summary>
		public void SelectSubtitle(SubtitleDescriptor subtitleDescriptor)
		{
			if (controller != null)
			{
				if (subtitleRenderer != null)
				{
					HideClosedCaptions();
				}

				XmlDocument doc = new XmlDocument();
				doc.LoadXml(subtitleDescriptor.Xml);

				string type = doc.SelectSingleNode("/Subtitle/Type").InnerText;
                
				if (type == "DVBSubtitle")
				{
					int pid = int.Parse(doc.SelectSingleNode("/Subtitle/PID").InnerText);
					subtitleRenderer = new DVBSubtitleRenderer(controller, pid, controller.GetClearColor());

				}
				else if (type == "ClosedCaptions")
				{
					subtitleRenderer = new CCSubtitleRenderer(controller, controller.GetClearColor());
				}
				else if (type == "TeletextSubtitle")
				{
				}

				// A new thread starts each time; any earlier one was aborted above by
				// HideClosedCaptions.
				if (subtitleRenderer != null)
				{
					subtitleThread = new Thread(new ThreadStart(this.WorkerThread));
					subtitleThread.Name = "Subtitle Thread";
					subtitleThread.IsBackground = true;
					subtitleThread.Priority = ThreadPriority.Normal;
					subtitleThread.Start();
				}
			}
		}
		
		/// <summary>
		/// Replaces the renderer even while one is running; a running thread picks up the new one
		/// on its next pass, so a thread is started only when none exists.
		/// </summary>
		public void ShowClosedCaptions()
		{
			if (controller != null)
			{
				subtitleRenderer = new CCSubtitleRenderer(controller, controller.GetClearColor());

				if (subtitleThread == null)
				{
					subtitleThread = new Thread(new ThreadStart(this.WorkerThread));
					subtitleThread.Name = "Subtitle Thread";
					subtitleThread.IsBackground = true;
					subtitleThread.Priority = ThreadPriority.Normal;
					subtitleThread.Start();
				}
			}
		}

		/// <summary>
		/// Does nothing with no controller, so it has to run before Stop clears the controller.
		/// Otherwise it aborts the thread, hides the OSD under the lock and clears both fields so
		/// that captions can be started again later.
		/// </summary>
		public void HideClosedCaptions()
		{
			if (controller != null && subtitleThread != null)
			{
				subtitleThread.Abort();
			}

			if (controller != null)
			{
				lock (controller)
				{
					controller.HideOSD();
				}
				subtitleRenderer = null;
				subtitleThread = null;
			}
		}
		
		public void SetAspectRatioMode(AspectRatioMode aspectRatioMode)
		{
			if (controller != null)
			{
				if (aspectRatioMode == AspectRatioMode.Fill)
				{
					controller.SetAspectRatio("Fill");
				}
				else if (aspectRatioMode == AspectRatioMode.Auto)
				{
					controller.SetAspectRatio("Auto");
				}
			}
		}

		public AspectRatioMode GetAspectRatioMode()
		{
			AspectRatioMode aspectRatioMode = AspectRatioMode.Auto;

			if (controller != null)
			{
				switch (controller.GetAspectRatioName())
				{
					case "Auto":
						aspectRatioMode = AspectRatioMode.Auto;
						break;
					case "Fill":
						aspectRatioMode = AspectRatioMode.Fill;
						break;
				}
			}

			return aspectRatioMode;
		}
		
		/// <summary>
		/// The out values are zeroed first, so they are set even when null is returned. The
		/// controller must implement ITeletextData, or the cast throws InvalidCastException.
		/// </summary>
		public byte[] GetTeletextData(int page, int subPage, out int language, out int lastMagPage, out int maxSubPage)
		{
			language = 0;
			lastMagPage = 0;
			maxSubPage = 0;

			if (controller != null)
			{
				ITeletextData teletextData = (ITeletextData)controller;
			
				return teletextData.GetTeletextPageData(page, subPage, out language, out lastMagPage, out maxSubPage);
			}

			return null;
		}

		public int GetSignalQuality()
		{
			// With no controller, before tuning or after Stop, there is no signal.
			return controller != null ? controller.GetSignalQuality() : 0;
		}
		public int GetSignalStrength()
		{
			new TVServer();
			return controller != null ? controller.GetSignalStrength() : 0;
		}
		
		#region wrappers
		public void Pause_C()
		{
			this.Pause();
		}
		
		public void Play_C()
		{
			this.Play();
		}
		
		public void Stop_C()
		{
			this.Stop();
		}
		
		/// <summary>
		/// Bool results become 1 for true and 0 for false, as in the other _C methods.
		/// </summary>
		public int Tick_C()
		{
			if (this.Tick())
			{
				return 1;
			}
			return 0;
		}
		
		public void WindowResized_C()
		{
			 this.WindowResized();
		}
		
		public void ShowClosedCaptions_C()
		{
			 this.ShowClosedCaptions();
		}
		
		public void HideClosedCaptions_C()
		{
			this.HideClosedCaptions();
		}
		
		/// <summary>
		/// A failed cast only shows a message box and continues with null, which SwitchToChannel
		/// takes as a request for the first channel. A failed switch also shows a box before 0 is
		/// returned.
		/// </summary>
		public int SwitchToChannel_C(IChannel channel)
		{
			Channel newChannel = null;
			try
			{
				newChannel = (Channel)channel;
			}
			catch
			{
				MessageBox.Show("channelObject Cast Failed", "SwitchToChannel_C");
			}
			bool success = this.SwitchToChannel(newChannel);
			if (!success)
			{
				MessageBox.Show("Call to SwitchToChannel FAILed.", "SwitchToChannel_C");
			}
			if (!success)
			{
				return 0;
			}
			return 1;
		}
		
		/// <summary>
		/// The BSTR pointer is copied into a managed string before recording starts.
		/// </summary>
		public int StartRecording_C(IntPtr bstrFilename)
		{
			string filename = Marshal.PtrToStringBSTR(bstrFilename);
			return this.StartRecording(filename) ? 1 : 0;
		}

		public void StopRecording_C()
		{
			this.StopRecording();
		}

		public void SetVolume_C(int percent)
		{
			this.SetVolume(percent);
		}
		public int GetVolume_C()
		{
			return GetVolume();
		}
		public void SetMute_C(bool mute)
		{
			this.SetMute(mute);
		}
		public int IsMuted_C()
		{
			if (!this.IsMuted())
				return 0;
			return 1;
		}
		
		public int GetSignalQuality_C()
		{
			return this.GetSignalQuality();
		}
		
		public int GetSignalStrength_C()
		{
			return this.GetSignalStrength();
		}
		
		public int HasSignal_C()
		{
			if (this.HasSignal())
			{
				return 1;
			}
			return 0;
		}
		public void SetBalance_C(int balance)
		{
			this.SetBalance(balance);
		}
		
	    public void SetAspectRatioMode_C(AspectRatioMode aspectRatioMode)
	    {
			this.SetAspectRatioMode(aspectRatioMode);
	    }
	    public AspectRatioMode GetAspectRatioMode_C()
		{
			return this.GetAspectRatioMode();
		}
	    
	    public int GetSubtitleStreamCount_C()
		{
			return GetSubtitleStreams().Count;
		}

		public SubtitleDescriptor GetSubtitleStream_C(int index)
		{
			List<SubtitleDescriptor> subtitleDescriptors = GetSubtitleStreams();

			if (index < subtitleDescriptors.Count)
			{
				return subtitleDescriptors[index];
			}

			return null;
		}
		
		/// <summary>
		/// Index 0 selects the None entry and turns captions off; an index past the end does
		/// nothing.
		/// </summary>
		public void SelectSubtitleStream_C(int index)
		{
			List<SubtitleDescriptor> subtitleDescriptors = GetSubtitleStreams();
			if (index < subtitleDescriptors.Count)
			{
				SelectSubtitle(subtitleDescriptors[index]);
			}
		}
		
		public int GetAudioStreamCount_C()
		{
			return GetAudioStreams().Count;
		}

		public AudioDescriptor GetAudioStream_C(int index)
		{
			List<AudioDescriptor> audioDescriptors = GetAudioStreams();

			if (index < audioDescriptors.Count)
			{
				return audioDescriptors[index];
			}

			return null;
		}
		
		/// <summary>
		/// An index past the end does nothing; a valid one goes to SelectAudio, which parses its
		/// PID.
		/// </summary>
		public void SelectAudioStream_C(int index)
		{
			List<AudioDescriptor> audioDescriptors = GetAudioStreams();
			if (index < audioDescriptors.Count)
			{
				SelectAudio(audioDescriptors[index]);
			}
		}

	    #endregion
	}
}
