/*
 * Checks the recording store directly against the database and the recording folder. It covers
 * saving and reloading one-off and recurring recordings, how the pending and ready lists are split
 * and ordered, loose video files taken in as completed entries, entries following their file's
 * extension, deletion and the UTC-to-local fixup.
 */
using System;
using System.IO;
using System.Linq;
using TVServices.Core;
using Xunit;

namespace TVServices.Tests
{
    public class RecordingTests
    {
        static readonly string folder = SystemSettings.GetInstance().GetSetting("/Settings/RecordingDirectory");

        public RecordingTests()
        {
            Db.Clear("privitiaScheduledRecording", "privitiaRecurringRecording");
            // xUnit builds a new instance per test, so every test starts with no recordings and an
            // empty folder.
            foreach (string f in Directory.GetFiles(folder)) File.Delete(f);
        }

        static ScheduledRecording Scheduled(string name, int status, DateTime start, int parent = 0)
        {
            // Every helper entry lasts one hour on channel 4 with quality 2; the parent defaults
            // to 0.
            ScheduledRecording r = new ScheduledRecording { Name = name, Status = status, Channel = 4, StartTime = start, EndTime = start.AddHours(1),
                RecurrenceParentID = parent, Quality = 2 };
            r.Save();
            return r;
        }

        [Fact]
        public void ScheduledRecordingIsInsertedThenUpdated()
        {
            // The 400 ms is lost on the round trip: the reload reads 20:30:15 with Kind Utc.
            DateTime start = new DateTime(2027, 1, 5, 20, 30, 15, 400);
            ScheduledRecording r = Scheduled("Match", ScheduledRecording.STATUS_PENDING, start);
            r.Reason = "moved";
            r.PostPadding = 5;
            // The second Save updates the same row, so GetByID returns the changed Reason and
            // PostPadding.
            r.Save();

            ScheduledRecording loaded = ScheduledRecording.GetByID(r.ID);

            Assert.NotEqual(0, r.ID);
            Assert.Equal(new object[] { "Match", 4, "moved", 5, 2, new DateTime(2027, 1, 5, 20, 30, 15), DateTimeKind.Utc },
                new object[] { loaded.Name, loaded.Channel, loaded.Reason, loaded.PostPadding, loaded.Quality, loaded.StartTime, loaded.StartTime.Kind });
            Assert.Null(ScheduledRecording.GetByID(r.ID + 1));
        }

        [Fact]
        public void PendingAndReadyListsSplitByStatus()
        {
            DateTime t = new DateTime(2027, 1, 5, 20, 0, 0);
            Scheduled("later", ScheduledRecording.STATUS_PENDING, t.AddDays(1));
            Scheduled("now", ScheduledRecording.STATUS_RECORDING, t);
            Scheduled("done", ScheduledRecording.STATUS_COMPLETED, t.AddDays(-2));
            Scheduled("failed", ScheduledRecording.STATUS_FAILED, t.AddDays(-1));

            // The pending list holds pending and recording entries, earliest first. The ready list
            // holds recording, failed and completed entries, newest first. A recording entry is in
            // both lists.
            Assert.Equal(new[] { "now", "later" }, ScheduledRecording.GetPendingRecordings().Select(r => r.Name));
            Assert.Equal(new[] { "now", "failed", "done" }, ScheduledRecording.GetReadyRecordings().Select(r => r.Name));
        }

        [Fact]
        public void ReadyRecordingsTakeInLooseVideoFilesOverOneMegabyte()
        {
            string big = Path.Combine(folder, "film.ts");
            // At 1 000 001 bytes, film.ts is just over the limit and is taken in. small.mpg at
            // exactly 1 000 000 is not, and LiveTV-1.ts is left out despite its 2 000 000 bytes.
            File.WriteAllBytes(big, new byte[1000001]);
            File.WriteAllBytes(Path.Combine(folder, "small.mpg"), new byte[1000000]);
            File.WriteAllBytes(Path.Combine(folder, "LiveTV-1.ts"), new byte[2000000]);

            ScheduledRecording added = ScheduledRecording.GetReadyRecordings().Single();
            // A second call must not insert the file again: the table keeps one row.
            ScheduledRecording.GetReadyRecordings();

            Assert.Equal(new object[] { big, ScheduledRecording.STATUS_COMPLETED, "Extra file from directory" }, new object[] { added.Name, added.Status, added.Reason });
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaScheduledRecording")));
        }

        [Fact]
        public void ReadyRecordingsStayNewestFirstWhenALooseFileIsTakenIn()
        {
            string film = Path.Combine(folder, "film.ts");
            Scheduled("yesterday", ScheduledRecording.STATUS_COMPLETED, DateTime.UtcNow.AddDays(-1));
            File.WriteAllBytes(film, new byte[1000001]);

            // The just-written file sorts ahead of the entry from a day ago.
            Assert.Equal(new[] { film, "yesterday" }, ScheduledRecording.GetReadyRecordings().Select(r => r.Name));
        }

        [Fact]
        public void CompletedRecordingFollowsItsFileToTheOtherExtension()
        {
            string mpg = Path.Combine(folder, "show.mpg");
            File.WriteAllText(mpg, "x");
            // The entry is saved as show.ts while only show.mpg exists. After reload, both the
            // object and the stored row carry the .mpg name.
            ScheduledRecording r = Scheduled(Path.Combine(folder, "show.ts"), ScheduledRecording.STATUS_COMPLETED, DateTime.Now);

            Assert.Equal(mpg, ScheduledRecording.GetByID(r.ID).Name);
            Assert.Equal(mpg, Db.Scalar("select RECORDING_NAME from privitiaScheduledRecording"));
        }

        [Fact]
        public void DeletingACompletedRecordingRemovesItsFile()
        {
            string file = Path.Combine(folder, "old.ts");
            File.WriteAllText(file, "x");
            ScheduledRecording r = Scheduled(file, ScheduledRecording.STATUS_COMPLETED, DateTime.Now);

            r.Delete();

            // Delete removes both the named file and the row.
            Assert.False(File.Exists(file));
            Assert.Null(ScheduledRecording.GetByID(r.ID));
        }

        static RecurringRecording Recurring(string name)
        {
            // Channel 3, 18:00 to 19:00 from 2027-01-04 for a month. In the bit layout PublicTests
            // uses, 0x3e sets bits 1 to 5.
            RecurringRecording r = new RecurringRecording { Name = name, Channel = 3, DayMask = 0x3e, Conversion = "",
                StartTime = new DateTime(2027, 1, 4, 18, 0, 0), EndTime = new DateTime(2027, 1, 4, 19, 0, 0),
                RecurringStartDate = new DateTime(2027, 1, 4), RecurringEndDate = new DateTime(2027, 2, 4) };
            r.Save();
            return r;
        }

        [Fact]
        public void RecurringRecordingIsInsertedThenUpdated()
        {
            RecurringRecording r = Recurring("News");
            // A second row shows that the update below touches only its own row. In that update,
            // 0x41 sets bits 0 and 6.
            Recurring("Weather");
            r.DayMask = 0x41;
            r.Name = "Weekend news";
            r.Save();

            RecurringRecording loaded = RecurringRecording.GetByID(r.ID);

            Assert.Equal(new object[] { "Weekend news", 0x41, 3, new DateTime(2027, 1, 4, 18, 0, 0), new DateTime(2027, 2, 4) },
                new object[] { loaded.Name, loaded.DayMask, loaded.Channel, loaded.StartTime, loaded.RecurringEndDate });
            Assert.Equal(new[] { "Weekend news", "Weather" }, RecurringRecording.GetAllRecurringRecordings().OrderBy(x => x.ID).Select(x => x.Name));
            Assert.Null(RecurringRecording.GetByID(r.ID + 5));
        }

        [Fact]
        public void DeletingARecurringRecordingKeepsItsFinishedChildren()
        {
            RecurringRecording r = Recurring("News");
            DateTime t = DateTime.Now;
            // Four children of r, one per status, plus one entry with no parent.
            Scheduled("pending", ScheduledRecording.STATUS_PENDING, t, r.ID);
            Scheduled("recording", ScheduledRecording.STATUS_RECORDING, t, r.ID);
            Scheduled("done", ScheduledRecording.STATUS_COMPLETED, t, r.ID);
            Scheduled("failed", ScheduledRecording.STATUS_FAILED, t, r.ID);
            Scheduled("other", ScheduledRecording.STATUS_PENDING, t);

            r.Delete();

            Assert.Null(RecurringRecording.GetByID(r.ID));
            // Pending and recording children go with the parent. Completed and failed children
            // stay, and so does the unrelated entry.
            Assert.Equal(new[] { "done", "failed", "other" },
                ScheduledRecording.GetPendingRecordings().Concat(ScheduledRecording.GetReadyRecordings()).Select(x => x.Name).OrderBy(n => n));
        }

        [Fact]
        public void FixupTurnsStoredTimesFromUtcToLocal()
        {
            RecurringRecording r = Recurring("News");
            string zone = Environment.GetEnvironmentVariable("TZ");
            // Kolkata is UTC+5:30, so the stored 18:00 read as UTC becomes 23:30 local. The reload
            // after TZ is restored still shows 23:30, so DoFixup stored the new time.
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Equal(new[] { r.ID }, RecurringRecording.DoFixup().Select(x => x.ID));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            Assert.Equal(new DateTime(2027, 1, 4, 23, 30, 0), RecurringRecording.GetByID(r.ID).StartTime);
        }
    }
}
