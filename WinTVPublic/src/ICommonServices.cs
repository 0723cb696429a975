/*
 * Declares the player operations a host calls the same way on any media source: play, pause, stop
 * and seeking, OSD bitmaps, volume, screenshots, aspect ratio, and choosing subtitle and audio
 * streams by index after reading their counts.
 */
using System.Drawing;

namespace WinTVPublic
{
	public interface ICommonServices
	{
		string GetMetaData();

		void Pause();
		
		void Play();

		void Stop();

		double GetDuration();

		double GetPosition();

		void SetPosition(double position);

		void SetOSD(Bitmap osd);

		void HideOSD();

		Color GetOSDTransparentColor();

		void SetVolume(int percent);

		void SetMute(bool mute);

		void SetBalance(int lBalance);

		bool IsMuted();

		void CaptureScreenshot(string filename);

		Bitmap CaptureScreenshot();

		void SetAspectRatioMode(AspectRatioMode aspectRatioMode);

		AspectRatioMode GetAspectRatioMode();

		void WindowResized();

		int GetSubtitleStreamCount();

		SubtitleDescriptor GetSubtitleStream(int index);

		void SelectSubtitle(SubtitleDescriptor subtitleDescriptor);

		int GetAudioStreamCount();

		AudioDescriptor GetAudioStream(int index);

		void SelectAudio(AudioDescriptor audioDescriptor);

		/// <summary>
		/// LiveTVServices returns false here once a lease renewal fails.
		/// </summary>
		bool Tick();
	}
}
