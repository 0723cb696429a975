/*
 * Wraps one PlaybackController that plays a file into the window handle given at construction.
 * StartPlayback fetches the controller from the multimedia service factory, and Stop releases it.
 * Every other member first checks for a controller and, without one, does nothing or returns a
 * fixed default: duration 1, position 0, Color.Transparent, Auto, not muted, or an empty stream
 * list. Stream lists arrive as small XML strings that are parsed here for their description and
 * PID. The _C wrappers expose a subset through IPlaybackServices, turning Tick's bool into 1 or 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TVServices.MultiMedia;
using MultiMediaServiceFactory = TVServices.MultiMedia.ServiceFactory;

namespace WinTVPublic
{
	/// <summary>
	/// Playback of one recorded file in one window; the controller is created on the first
	/// StartPlayback and set to null by Stop.
	/// </summary>
	public class PlaybackServices : ICommonServices, IPlaybackServices
	{
		private PlaybackController controller;
		private IntPtr windowHandle;

		public PlaybackServices(IntPtr windowHandle)
		{
			this.windowHandle = windowHandle;
		}

		public bool StartPlayback(string filename)
		{
			// The controller is fetched only when there is none, so a second StartPlayback before
			// Stop hands the new file to the same controller; after Stop a fresh one is fetched.
			if (controller == null)
			{
				controller = MultiMediaServiceFactory.GetInstance(windowHandle).GetPlaybackController(windowHandle);
			}
			return controller.StartPlayback(filename);
		}

		public string GetMetaData()
		{
			if (controller == null)
			{
				return null;
			}
			// Each metadata entry becomes one element named after its key, so key Duration with
			// value 12.5 gives "<Duration>12.5</Duration>"; Hashtable order is unspecified, so
			// element order can differ between calls.
			string s = "<MetaData>\n  <Playback>\n";
			Hashtable values = controller.GetMetadata();
			foreach (string key in values.Keys)
			{
				s += "    <" + key + ">" + values[key] + "</" + key + ">\n";
			}
			return s + "  </Playback>\n</MetaData>\n";
		}

		public void Pause()
		{
			if (controller != null) controller.Pause();
		}

		public void Play()
		{
			if (controller != null) controller.Play();
		}

		public void Stop()
		{
			if (controller != null)
			{
				controller.Stop();
				// Clearing the field is what makes Tick return false and sends every other member
				// to its fallback until StartPlayback runs again.
				controller = null;
			}
		}

		public double GetDuration()
		{
			// One rather than zero without a controller, as in LiveTVServices.
			return controller != null ? controller.GetDuration() : 1;
		}

		public double GetPosition()
		{
			return controller != null ? controller.GetPosition() : 0;
		}

		public void SetPosition(double position)
		{
			if (controller != null) controller.SetPosition(position);
		}

		public void SetOSD(Bitmap osd)
		{
			if (controller != null) controller.SetOSD(osd);
		}

		public void HideOSD()
		{
			if (controller != null) controller.HideOSD();
		}

		public Color GetOSDTransparentColor()
		{
			return controller != null ? controller.GetClearColor() : Color.Transparent;
		}

		public void SetVolume(int percent)
		{
			if (controller != null) controller.SetVolume(percent);
		}

		public void SetMute(bool mute)
		{
			if (controller != null) controller.SetMute(mute);
		}

		public void SetBalance(int lBalance)
		{
			if (controller != null) controller.SetBalance(lBalance);
		}

		public bool IsMuted()
		{
			return controller != null && controller.IsMuted();
		}

		public void CaptureScreenshot(string filename)
		{
			if (controller != null) controller.CaptureFrame(filename);
		}

		public Bitmap CaptureScreenshot()
		{
			return controller != null ? controller.CaptureFrame() : null;
		}

		public void SetAspectRatioMode(AspectRatioMode aspectRatioMode)
		{
			// The enum name is passed as text, so AspectRatioMode.Fill becomes "Fill", the same
			// string GetAspectRatioMode compares against.
			if (controller != null) controller.SetAspectRatio(aspectRatioMode.ToString());
		}

		public AspectRatioMode GetAspectRatioMode()
		{
			// Any other name the controller reports maps to Auto, as does having no controller.
			if (controller != null && controller.GetAspectRatioName() == "Fill")
			{
				return AspectRatioMode.Fill;
			}
			return AspectRatioMode.Auto;
		}

		public void WindowResized()
		{
			if (controller != null) controller.UpdateVideoWindowPosition();
		}

		private static string GetDescription(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			// Audio and subtitle entries share the /Subtitle root, so one path serves both; if the
			// node is absent, SelectSingleNode gives null and InnerText throws
			// NullReferenceException.
			return doc.SelectSingleNode("/Subtitle/Description").InnerText;
		}

		private List<string> GetStreams(bool audio)
		{
			if (controller == null)
			{
				// With no controller both counts are 0, so GetSubtitleStream and GetAudioStream
				// return null for any index of 0 or more.
				return new List<string>();
			}
			return audio ? controller.GetAudioStreamDescriptions() : controller.GetSubtitleStreams();
		}

		public int GetSubtitleStreamCount()
		{
			return GetStreams(false).Count;
		}

		public SubtitleDescriptor GetSubtitleStream(int index)
		{
			List<string> streams = GetStreams(false);
			// The list is fetched again on every call; only an index at or past Count gives null,
			// while a negative index makes streams[index] throw ArgumentOutOfRangeException.
			return index < streams.Count ? new SubtitleDescriptor(GetDescription(streams[index]), streams[index]) : null;
		}

		/// <summary>
		/// A recorded file carries no subtitle streams, so there is nothing to select.
		/// </summary>
		public void SelectSubtitle(SubtitleDescriptor subtitleDescriptor)
		{
		}

		public int GetAudioStreamCount()
		{
			return GetStreams(true).Count;
		}

		public AudioDescriptor GetAudioStream(int index)
		{
			List<string> streams = GetStreams(true);
			return index < streams.Count ? new AudioDescriptor(GetDescription(streams[index]), streams[index]) : null;
		}

		public void SelectAudio(AudioDescriptor audioDescriptor)
		{
			if (controller != null)
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(audioDescriptor.Xml);
				// The PID is parsed out of the descriptor's XML, so the descriptor should come
				// from GetAudioStream; a non-numeric PID makes int.Parse throw FormatException.
				// With no controller the descriptor is not read at all.
				controller.SelectAudioStream(int.Parse(doc.SelectSingleNode("/Subtitle/PID").InnerText));
			}
		}

		/// <summary>
		/// False once the playback has been stopped.
		/// </summary>
		public bool Tick()
		{
			// Meant for polling, this returns false both before the first StartPlayback and after
			// Stop.
			return controller != null;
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

		public int Tick_C()
		{
			return this.Tick() ? 1 : 0;
		}

		public double GetDuration_C()
		{
			return this.GetDuration();
		}

		public double GetPosition_C()
		{
			return this.GetPosition();
		}

		public void SetPosition_C(double position)
		{
			this.SetPosition(position);
		}
		#endregion
	}
}
