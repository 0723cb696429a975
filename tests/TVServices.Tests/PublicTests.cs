/*
 * Exercises the service factory against the channels PublicLayer saves: board and channel listing,
 * suites, settings, status text, playback of a file, recording, one-off and recurring scheduling
 * in UTC, completed recordings and the setup wizard. Several checks go through the _C forms, whose
 * flags come back as 1 or 0 and whose strings come as BSTR pointers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using TVServices.Core;
using TVServices.MultiMedia.Wizard;
using WinTVPublic;
using Xunit;

namespace TVServices.Tests
{
    public class PublicTests : PublicLayer
    {
        static readonly string recordings = SystemSettings.GetInstance().GetSetting("/Settings/RecordingDirectory");

        [Fact]
        public void FactoryCreatesTheBoardsOnAirOnce()
        {
            // Building another factory must not add boards: the list still holds the same five
            // names in this order.
            new ServiceFactory();

            Assert.Equal(new[] { "HVR4000", "HVR1800", "Nova-T TD", "Nova-T", "HD-PVR" }, factory.GetBoards().Select(b => b.FriendlyName));
            // Only the first, third and fourth boards report DVB-T support.
            Assert.Equal(new[] { 1, 0, 1, 1, 0 }, factory.GetBoards_C().Select(b => b.SupportsDVBT_C()));
        }

        [Fact]
        public void ChannelListsHoldTheEnabledChannelsOfTheirSuite()
        {
            radioOne.Enabled = false;
            radioOne.Save();
            ChannelSuite suite = ChannelSuite.GetSuiteByName("News", true);
            suite.Channels.AddRange(new[] { newsOne, radioOne });
            ChannelSuite.SaveSuites(new[] { suite }.ToList(), false);

            // Radio One, disabled above, is left out of the full list and of the News suite,
            // though it was added to the suite. The preferred numbers are not closed up; the list
            // skips 2.
            Assert.Equal(new[] { "News One", "Sat News", "Channel 3", "Nothing" }, factory.GetAllChannels().Select(c => c.PreferredName));
            Assert.Equal(new[] { 1, 3, 4, 5 }, factory.GetAllChannels_C().Select(c => c.GetPreferredNumber_C()));
            Assert.Equal(new[] { "All Channels", "News" }, factory.GetChannelSuites().Select(s => s.Name));
            Assert.Equal(new[] { newsOne.ID }, factory.GetChannelsForSuite(suite).Select(c => c.ID));
        }

        [Fact]
        public void SettingsAreSavedAndStatusSaysWhatEachBoardDoes()
        {
            // Status is taken once while idle and once while live TV runs on News One. Only the
            // first line, for HVR4000, is checked at the end.
            string status = factory.GetSystemStatus();
            LiveTVServices tv = factory.StartLiveTV(IntPtr.Zero, newsOne);
            string watching = factory.GetSystemStatus();
            tv.Stop();
            // The ampersand checks that the value survives escaping into settings.xml and reading
            // back.
            factory.SetSetting("/Settings/RemoteTVSources/Source/@name", "R&D");
            try
            {
                XmlDocument file = new XmlDocument();
                file.Load(SystemSettings.GetInstance().GetDataDirectory() + "settings.xml");

                Assert.Equal("R&D", file.SelectSingleNode("/Settings/RemoteTVSources/Source/@name").Value);
                Assert.Equal("R&D", factory.GetSetting("/Settings/RemoteTVSources/Source/@name", ""));
                Assert.Equal("x", factory.GetSetting("/Settings/Nothing", "x"));
            }
            finally
            {
                // Puts back the value SettingsTests expects.
                factory.SetSetting("/Settings/RemoteTVSources/Source/@name", "Extend");
            }
            Assert.Equal("HVR4000: idle", status.Split('\n')[0].Trim());
            Assert.Equal("HVR4000: live TV on News One", watching.Split('\n')[0].Trim());
        }

        [Fact]
        public void RecordedFileIsPlayedPausedAndSought()
        {
            string file = Path.Combine(recordings, "film.ts");
            // Three times RecordingRate bytes reads as a duration of 3.0, so duration is file
            // length divided by that rate.
            File.WriteAllBytes(file, new byte[3 * TVServices.MultiMedia.PlaybackController.RecordingRate]);

            PlaybackServices playback = factory.StartPlayback(IntPtr.Zero, file);
            playback.SetPosition(2);
            playback.Pause();
            double paused = playback.GetPosition();
            // The sleep shows that a paused position stays put. After Play_C it must grow past
            // that position.
            Thread.Sleep(100);

            Assert.Equal(3.0, playback.GetDuration_C());
            Assert.Equal(paused, playback.GetPosition_C());
            Assert.InRange(paused, 2, 2.1);
            Assert.Equal(0, playback.GetSubtitleStreamCount());
            playback.Play_C();
            Thread.Sleep(100);
            Assert.True(playback.GetPosition() > paused);
            playback.Stop_C();
            Assert.Equal(0, playback.Tick_C());
            // A missing file gives null. The _C form takes the path as a BSTR pointer.
            Assert.Null(factory.StartPlayback(IntPtr.Zero, file + ".missing"));
            Assert.NotNull(factory.StartPlayback_C(IntPtr.Zero, System.Runtime.InteropServices.Marshal.StringToBSTR(file)));
        }

        [Fact]
        public void ChannelIsRecordedIntoAFile()
        {
            string file = Path.Combine(recordings, "news.ts");

            RecordingServices recording = factory.StartRecording(satNews, file, RecordingProfile.Best);
            // About 200 ms of recording must yield between 200 000 and 2 000 000 bytes.
            Thread.Sleep(200);
            recording.StopRecording();

            Assert.InRange(new FileInfo(file).Length, 200000, 2000000);
            // The channel named Nothing gets no recorder, and HVR4000 still reports idle
            // afterwards.
            Assert.Null(factory.StartRecording(offAir, file, RecordingProfile.Best));
            Assert.Contains("HVR4000: idle", factory.GetSystemStatus());
        }

        [Fact]
        public void OneOffRecordingIsSavedWhileABoardIsFree()
        {
            DateTime start = new DateTime(2027, 3, 1, 20, 0, 0, DateTimeKind.Utc);
            // 3600 s from 20:00 UTC ends at 21:00. Channel holds the preferred number, not the
            // channel ID.
            ScheduledRecording first = factory.ScheduleOneOffRecording("Match", satNews, start, 3600, RecordingProfile.Good);
            for (int i = 0; i < 4; i++)
            {
                // Four entries from 20:30 to 22:00 are saved directly, not through the factory.
                new ScheduledRecording { Name = "busy", StartTime = start.AddMinutes(30), EndTime = start.AddHours(2) }.Save();
            }

            Assert.Equal(new object[] { "Match", satNews.PreferredNumber, start, start.AddHours(1) },
                new object[] { first.Name, first.Channel, ScheduledRecording.GetByID(first.ID).StartTime, ScheduledRecording.GetByID(first.ID).EndTime });
            // At 20:59 the new slot overlaps Match and all four busy entries, five in all, and it
            // is refused. At 22:00 the busy entries have just ended and it is accepted, so an end
            // equal to a start is no overlap.
            Assert.Null(factory.ScheduleOneOffRecording("Late", satNews, start.AddMinutes(59), 60, RecordingProfile.Good));
            Assert.NotNull(factory.ScheduleOneOffRecording("Later", satNews, start.AddHours(2), 60, RecordingProfile.Good));
            // The last status line names the earliest pending recording. The six pending are
            // Match, the four busy entries and Later.
            Assert.Equal("Next recording: Match at 2027-03-01 20:00", factory.GetSystemStatus().Split('\n').Last());
            Assert.Equal(6, factory.GetPendingRecordings().Count);
        }

        [Fact]
        public void RecurringRecordingBecomesOnePendingRecordingADay()
        {
            DateTime monday = new DateTime(2027, 3, 1, 18, 0, 0, DateTimeKind.Utc);
            // Each day is the bit at its DayOfWeek position: Monday is bit 1 and Wednesday bit 3,
            // giving 0x0A.
            int mondayAndWednesday = (1 << (int)DayOfWeek.Monday) | (1 << (int)DayOfWeek.Wednesday);

            // March 1 2027 is a Monday and the end date is inclusive, so this yields the 1st, 3rd,
            // 8th and 10th. Each runs 1800 s, from 18:00 to 18:30.
            RecurringRecording recurring = factory.ScheduleRecurringRecording("News", newsOne, monday, 1800, RecordingProfile.Fair,
                mondayAndWednesday, monday.Date, monday.Date.AddDays(9));

            Assert.Equal("News", RecurringRecording.GetByID(recurring.ID).Name);
            Assert.Equal(new[] { "03-01 18:00-18:30", "03-03 18:00-18:30", "03-08 18:00-18:30", "03-10 18:00-18:30" },
                factory.GetPendingRecordings().Select(r => r.StartTime.ToString("MM-dd HH:mm-") + r.EndTime.ToString("HH:mm")));
            Assert.All(factory.GetPendingRecordings(), r => Assert.Equal(recurring.ID, r.RecurrenceParentID));
        }

        [Fact]
        public void ScheduledEndIsTheUtcStartPlusTheDuration()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            // TZ is changed and the TimeZoneInfo cache cleared so local time is read as Berlin.
            // The finally block restores both for later tests.
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // In March Berlin is UTC+1, so 21:15 local is stored as 20:15 UTC and ends 1200 s
                // later at 20:35. The recurring start of 19:15 local becomes 18:15 UTC, and only
                // Tuesday March 2 in the two-day range matches.
                DateTime berlin = new DateTime(2027, 3, 1, 21, 15, 0, DateTimeKind.Local);
                factory.ScheduleOneOffRecording("Film", satNews, berlin, 1200, RecordingProfile.Good);
                factory.ScheduleRecurringRecording("News", newsOne, berlin.AddHours(-2), 1800, RecordingProfile.Fair,
                    1 << (int)DayOfWeek.Tuesday, berlin.Date, berlin.Date.AddDays(1));

                Assert.Equal(new[] { "03-01 20:15-20:35", "03-02 18:15-18:45" },
                    factory.GetPendingRecordings().Select(r => r.StartTime.ToString("MM-dd HH:mm-") + r.EndTime.ToString("HH:mm")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void CompletedRecordingsAreListed()
        {
            new ScheduledRecording { Name = "done", Status = ScheduledRecording.STATUS_COMPLETED, StartTime = DateTime.Now, EndTime = DateTime.Now }.Save();

            Assert.Equal(new[] { "done" }, factory.GetCompletedRecordings().Select(r => r.Name));
        }

        [Fact]
        public void WizardFinishMarksTheBoardsWizardShown()
        {
            // Every board starts with the flag cleared, so the check below shows which one the
            // wizard sets.
            Db.Scalar("update hcwBoards set wizard_shown_flag=0");
            Board board = factory.GetBoards()[0];
            using (WizardForm wizard = new WizardForm(board, true))
            {
                // The form is shown, then its finish button is clicked. The button is searched for
                // among the form's direct children only.
                wizard.Show();
                ((Button)wizard.Controls.Find("finishButton", false)[0]).PerformClick();

                Assert.Equal(DialogResult.OK, wizard.DialogResult);
            }
            // Only the first board, the one passed to the wizard, is marked.
            Assert.Equal(new[] { true, false }, factory.GetBoards().Take(2).Select(b => b.WizardShown));
        }
    }
}
