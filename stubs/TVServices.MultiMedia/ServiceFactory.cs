// Stand-in for the TV engine's service factory (the TV service that owns the tuner boards and the
// recording scheduler). The boards and what is on air come from broadcast.xml in the data folder.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using TVServices.Core;

namespace TVServices.MultiMedia
{
    public class ServiceFactory
    {
        private static ServiceFactory singleton = new ServiceFactory();
        // controllers that hold a board now
        internal static List<LiveTVController> active = new List<LiveTVController>();
        private List<ScheduledRecording> schedule = new List<ScheduledRecording>();

        public static ServiceFactory GetInstance(IntPtr windowHandle)
        {
            return singleton;
        }

        // read each time, so a changed file is seen at once
        internal static XmlDocument GetBroadcast()
        {
            XmlDocument broadcast = new XmlDocument();
            broadcast.Load(SystemSettings.GetInstance().GetDataDirectory() + "broadcast.xml");
            return broadcast;
        }

        public void CheckForNewDevices()
        {
            List<Board> boards = Board.GetAllBoards();
            foreach (XmlElement device in GetBroadcast().SelectNodes("/Broadcast/Device"))
            {
                string model = device.GetAttribute("model");
                if (!boards.Exists(b => b.FriendlyName == model))
                {
                    boards.Add(Board.CreateNewBoard(model));
                }
            }
        }

        public string GetServerStatus()
        {
            StringBuilder status = new StringBuilder();
            foreach (Board board in Board.GetAllBoards())
            {
                string doing = "idle";
                lock (active)
                {
                    LiveTVController user = active.Find(c => c.board.BoardID == board.BoardID);
                    if (user != null) { doing = user.GetActivity(); }
                }
                status.AppendLine(board.FriendlyName + ": " + doing);
            }
            ScheduledRecording next = schedule.Count > 0 ? schedule[0] : null;
            status.Append("Next recording: " + (next == null ? "none" : next.Name + " at " + next.StartTime.ToString("yyyy-MM-dd HH:mm")));
            return status.ToString();
        }

        public bool RecordingPossible(Channel channel, DateTime start, DateTime end, ScheduledRecording ignore)
        {
            int overlapping = 0;
            foreach (ScheduledRecording r in ScheduledRecording.GetPendingRecordings())
            {
                if ((ignore == null || r.ID != ignore.ID) && r.StartTime < end && start < r.EndTime)
                {
                    overlapping++;
                }
            }
            return overlapping < Board.GetAllBoards().Count;
        }

        public void ReloadSchedule()
        {
            schedule = ScheduledRecording.GetPendingRecordings();
        }

        public void ProcessRecurring(RecurringRecording recurring)
        {
            TimeSpan length = recurring.EndTime - recurring.StartTime;
            for (DateTime day = recurring.RecurringStartDate.Date; day <= recurring.RecurringEndDate.Date; day = day.AddDays(1))
            {
                if ((recurring.DayMask & (1 << (int)day.DayOfWeek)) == 0) { continue; }
                ScheduledRecording r = new ScheduledRecording();
                r.Channel = recurring.Channel;
                r.Name = recurring.Name;
                r.StartTime = day + recurring.StartTime.TimeOfDay;
                r.EndTime = r.StartTime + length;
                r.PrePadding = recurring.PrePadding;
                r.PostPadding = recurring.PostPadding;
                r.Quality = recurring.Quality;
                r.AtCompletion = recurring.AtCompletion;
                r.Conversion = recurring.Conversion ?? "";
                r.RecurrenceParentID = recurring.ID;
                r.Save();
            }
        }

        public LiveTVController GetLiveTVController(IntPtr windowHandle, Channel channel)
        {
            return new LiveTVController(windowHandle);
        }

        public PlaybackController GetPlaybackController(IntPtr windowHandle)
        {
            return new PlaybackController(windowHandle);
        }
    }
}
