/*
 * Drives live TV sessions from the inherited factory over the channel fields PublicLayer sets up
 * (newsOne, radioOne, satNews, channel3 and offAir). It checks tuning, signal readings, timeshift
 * position, player settings, screenshots, OSD, metadata, teletext, recording, stream lists and
 * subtitles. Internal state with no getter is read through Field by field name. Each test keeps
 * its session in tv so that Dispose can stop it, since xUnit disposes every test instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using TVServices.Core;
using TVServices.MultiMedia;
using WinTVPublic;
using Xunit;

namespace TVServices.Tests
{
    public class LiveTVTests : PublicLayer, IDisposable
    {
        LiveTVServices tv;

        public void Dispose()
        {
            if (tv != null) tv.Stop();
        }

        [Fact]
        public void LiveTVStartsOnAChannelOnAir()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);

            Assert.Equal(1, tv.HasSignal_C());
            // newsOne is expected to report strength 82 and quality 90.
            Assert.Equal(new[] { 82, 90 }, new[] { tv.GetSignalStrength_C(), tv.GetSignalQuality_C() });
            Assert.StartsWith("LiveTV-", Path.GetFileName(tv.GetBaseFileName()));
            Assert.Equal(1, tv.Tick_C());
            // A channel that is not on air gives no session at all.
            Assert.Null(factory.StartLiveTV(IntPtr.Zero, offAir));
            // The _C entry point returns the interface; the analogue channel reports a strength of
            // 60.
            ILiveTVServices analog = factory.StartLiveTV_C(IntPtr.Zero, channel3);
            Assert.Equal(60, analog.GetSignalStrength_C());
            analog.Stop_C();
            // Once stopped, the session reports no signal and zero readings.
            Assert.Equal(0, analog.HasSignal_C());
            Assert.Equal(new[] { 0, 0 }, new[] { analog.GetSignalStrength_C(), analog.GetSignalQuality_C() });
        }

        [Fact]
        public void SwitchingRetunesToAnyChannelOnAir()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);

            // The _C form returns 1 for a successful retune.
            Assert.Equal(1, tv.SwitchToChannel_C(radioOne));
            // radioOne's audio and subtitle streams together number two.
            Assert.Equal(2, tv.GetAudioStreamCount() + tv.GetSubtitleStreamCount());
            Assert.True(tv.SwitchToChannel(satNews));
            Assert.Equal(88, tv.GetSignalStrength());
            // A failed retune to an off-air channel leaves the session without signal, yet it can
            // still tune again afterwards.
            Assert.False(tv.SwitchToChannel(offAir));
            Assert.Equal(0, tv.HasSignal_C());
            Assert.True(tv.SwitchToChannel(channel3));
            Assert.Equal(60, tv.GetSignalQuality());
        }

        [Fact]
        public void PausedLiveTVHoldsItsPosition()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);
            // The sleep lets buffered time build up before pausing.
            Thread.Sleep(200);
            tv.Pause_C();
            double paused = tv.GetPosition();
            Thread.Sleep(100);

            // While paused, the position stays put but the duration keeps growing.
            Assert.Equal(paused, tv.GetPosition());
            Assert.True(tv.GetDuration() > paused);
            tv.Play_C();
            tv.SetPosition(0.1);
            // After seeking back to 0.1 and playing, the position must not have passed the earlier
            // paused point.
            Assert.InRange(tv.GetPosition(), 0.1, paused);
        }

        [Fact]
        public void PlayerSettingsAreKept()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);
            tv.SetVolume_C(40);
            tv.SetMute_C(true);
            tv.SetBalance_C(-20);
            tv.SetAspectRatioMode_C(AspectRatioMode.Fill);
            tv.WindowResized_C();

            Assert.Equal(new[] { 40, 1 }, new[] { tv.GetVolume_C(), tv.IsMuted_C() });
            Assert.Equal(AspectRatioMode.Fill, tv.GetAspectRatioMode_C());
            // Balance has no getter, so it is checked in the controller's field.
            Assert.Equal(-20, Field(Field(tv, "controller"), "balance"));
            tv.Stop();
            // With no session, volume reads -1 and mute reads 0.
            Assert.Equal(new[] { -1, 0 }, new[] { tv.GetVolume_C(), tv.IsMuted_C() });
        }

        [Fact]
        public void ScreenshotOsdMetadataAndTeletextComeFromTheTunedService()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);
            string shot = Path.Combine(Path.GetTempPath(), "shot.png");
            int language, lastPage, maxSubPage;

            // The path form writes a file. The no-argument form returns an image, which is then
            // shown as the OSD.
            tv.CaptureScreenshot(shot);
            tv.SetOSD(tv.CaptureScreenshot());
            object controller = Field(tv, "controller");
            Assert.NotNull(Field(controller, "osd"));
            tv.HideOSD();
            // HideOSD must clear the controller's osd field.
            Assert.Null(Field(controller, "osd"));

            Assert.True(new FileInfo(shot).Length > 0);
            Assert.Equal(System.Drawing.Color.Magenta, tv.GetOSDTransparentColor());
            Assert.Contains("<Channel>News One</Channel>", tv.GetMetaData());
            XmlDocument metadata = new XmlDocument();
            metadata.LoadXml(tv.GetMetaData());
            // The first audio stream's subtitle is expected to be described as English.
            Assert.Equal("English", metadata.SelectSingleNode("/MetaData/AudioStreams/*[1]/Subtitle/Description").InnerText);
            // Page 100, subpage 0 holds text; page 101 has none and gives null.
            Assert.Equal("News One teletext", Encoding.ASCII.GetString(tv.GetTeletextData(100, 0, out language, out lastPage, out maxSubPage)));
            Assert.Null(tv.GetTeletextData(101, 0, out language, out lastPage, out maxSubPage));
        }

        [Fact]
        public void LiveRecordingWritesOneFileAtATime()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);
            string file = Path.Combine(Path.GetTempPath(), "live.ts");

            // The _C form takes the path as a BSTR and returns 1 when recording starts.
            Assert.Equal(1, tv.StartRecording_C(System.Runtime.InteropServices.Marshal.StringToBSTR(file)));
            // A second recording is refused while one runs, and its file is never made.
            Assert.False(tv.StartRecording(file + "2"));
            Assert.Contains("recording " + file, factory.GetSystemStatus());
            Thread.Sleep(100);
            tv.StopRecording_C();

            // About 100 ms of recording is expected to give between 100000 and 1000000 bytes.
            Assert.InRange(new FileInfo(file).Length, 100000, 1000000);
            Assert.False(File.Exists(file + "2"));
        }

        [Fact]
        public void StreamListsComeFromTheChannelsPids()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);

            // Index 0 of the subtitle list is a None entry.
            Assert.Equal(new[] { "None", "English subtitles" }, Enumerable.Range(0, tv.GetSubtitleStreamCount_C()).Select(i => tv.GetSubtitleStream_C(i).Description));
            Assert.Equal(new[] { "English", "English audio description" }, Enumerable.Range(0, tv.GetAudioStreamCount_C()).Select(i => tv.GetAudioStream_C(i).Description));
            // An index past the end gives null.
            Assert.Null(tv.GetAudioStream_C(2));
            tv.SelectAudioStream_C(1);
            // Choosing audio stream 1 sets the controller's audio PID to 103.
            Assert.Equal(103, Field(Field(tv, "controller"), "audioPid"));
        }

        [Fact]
        public void DvbSubtitlesAndCaptionsDrawIntoTheOsd()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);
            object controller = Field(tv, "controller");

            // Subtitle stream 1 starts a DVB renderer; the wait gives the subtitle thread time to
            // put a frame into the OSD.
            tv.SelectSubtitleStream_C(1);
            Thread.Sleep(700);
            Assert.NotNull(Field(controller, "osd"));
            Assert.IsType<WinTVPublic.Internal.DVBSubtitleRenderer>(Field(tv, "subtitleRenderer"));
            // Hiding captions must clear the OSD.
            tv.HideClosedCaptions_C();
            Assert.Null(Field(controller, "osd"));
            // Showing captions swaps in a caption renderer, which again draws into the OSD after a
            // wait.
            tv.ShowClosedCaptions_C();
            Thread.Sleep(700);
            Assert.NotNull(Field(controller, "osd"));
            Assert.IsType<WinTVPublic.Internal.CCSubtitleRenderer>(Field(tv, "subtitleRenderer"));
            // Choosing subtitle 0, the None entry, drops the renderer.
            tv.SelectSubtitleStream_C(0);
            Assert.Null(Field(tv, "subtitleRenderer"));
        }

        [Fact]
        public void StopEndsTheSubtitleThreadAndHidesTheOsd()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);
            object controller = Field(tv, "controller");
            tv.SelectSubtitleStream_C(1);
            // The thread is taken before Stop_C so the test can still wait on it afterwards; Join
            // returns false if it is still running after a second.
            Thread subtitles = (Thread)Field(tv, "subtitleThread");
            Thread.Sleep(400);

            tv.Stop_C();

            Assert.Null(Field(controller, "osd"));
            Assert.True(subtitles.Join(1000));
        }

        [Fact]
        public void PausedSessionSwitchesOnAFreshController()
        {
            tv = factory.StartLiveTV(IntPtr.Zero, newsOne);
            tv.Pause_C();

            // A paused session must still retune, and the new signal reading shows satNews is
            // tuned.
            Assert.Equal(1, tv.SwitchToChannel_C(satNews));
            Assert.Equal(88, tv.GetSignalStrength_C());
        }
    }
}
