// Stand-in for the TV engine's live TV player: "tunes" a board that has the channel's source and
// "receives" what broadcast.xml lists as on air; recordings are files of RecordingRate bytes a
// second.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using NativeMMS;
using TVServices.Core;

namespace TVServices.MultiMedia
{
    public class LiveTVController : PlaybackController, IVolumeControl, ITeletextData
    {
        internal Board board;
        private Channel channel;
        private XmlElement transport;
        private XmlElement service;
        private DateTime tunedAt;
        private string liveFile;
        private string recordingFile;
        private DateTime recordingSince;

        public LiveTVController(IntPtr windowHandle) : base(windowHandle)
        {
        }

        private static int Attribute(XmlElement element, string name)
        {
            int value;
            int.TryParse(element.GetAttribute(name), out value);
            return value;
        }

        /// <summary>
        /// True when the channel is on air: a transport of its source type has its frequency
        /// (DVB, with the polarization for DVB-S) or its channel number (ATSC, Clear QAM, Analog).
        /// </summary>
        public bool StartLiveTV(Channel channel, bool timeshift)
        {
            Stop();
            Thread.Sleep(20); // a tuner takes a moment to lock
            XmlDocument broadcast = ServiceFactory.GetBroadcast();
            this.channel = channel;
            lock (ServiceFactory.active)
            {
                board = Board.GetAllBoards().Find(b => b.Sources.Exists(s => s.SourceType.StartsWith(channel.SourceType ?? "-")) &&
                    !ServiceFactory.active.Exists(c => c.board.BoardID == b.BoardID));
                if (board == null) { return false; }
                ServiceFactory.active.Add(this);
            }
            tunedAt = DateTime.Now;
            liveFile = Path.Combine(SystemSettings.GetInstance().GetSetting("/Settings/RecordingDirectory"), "LiveTV-" + tunedAt.ToString("yyyyMMdd-HHmmss") + ".ts");
            foreach (XmlElement t in broadcast.SelectNodes("/Broadcast/Transport[@source='" + channel.SourceType + "']"))
            {
                bool found = channel.SourceType.StartsWith("DVB")
                    ? Attribute(t, "frequency") == channel.Frequency && (channel.SourceType != "DVB-S" || Attribute(t, "polarization") == channel.Polarization)
                    : Attribute(t, "channel") == channel.ChannelNumber;
                if (found)
                {
                    transport = t;
                    service = (XmlElement)(t.SelectSingleNode("Service[@sid='" + channel.SID + "']") ?? t.SelectSingleNode("Service"));
                    return true;
                }
            }
            return false;
        }

        public override void Stop()
        {
            StopRecording();
            base.Stop();
            lock (ServiceFactory.active)
            {
                ServiceFactory.active.Remove(this);
            }
            transport = null;
            service = null;
        }

        internal string GetActivity()
        {
            return recordingFile != null ? "recording " + recordingFile : "live TV on " + channel.PreferredName;
        }

        public string GetFilename()
        {
            return liveFile;
        }

        public void StartPlayback(IntPtr windowHandle)
        {
            this.windowHandle = windowHandle;
            SetPosition(0);
            Play();
        }

        // the live buffer grows from the moment of tuning
        public override double GetDuration()
        {
            return transport != null ? (DateTime.Now - tunedAt).TotalSeconds : base.GetDuration();
        }

        public bool HasSignal() { return transport != null; }
        public int GetSignalStrength() { return transport != null ? Attribute(transport, "strength") : 0; }
        public int GetSignalQuality() { return transport != null ? Attribute(transport, "quality") : 0; }

        /// <summary>
        /// The services of the tuned transport, as new channels.
        /// </summary>
        public List<Channel> GetServices()
        {
            List<Channel> channels = new List<Channel>();
            if (transport == null) { return channels; }
            foreach (XmlElement s in transport.SelectNodes("Service"))
            {
                Channel c = new Channel();
                c.SourceType = channel.SourceType;
                c.Frequency = channel.Frequency;
                c.Polarization = channel.Polarization;
                c.SymbolRate = channel.SymbolRate;
                c.LNBID = channel.LNBID;
                c.ChannelNumber = channel.ChannelNumber;
                c.TSID = Attribute(transport, "tsid");
                c.ONID = Attribute(transport, "onid");
                c.SID = Attribute(s, "sid");
                c.ServiceType = Attribute(s, "type");
                c.PreferredName = s.GetAttribute("name");
                c.Provider = s.GetAttribute("provider");
                c.Enabled = true;
                foreach (XmlElement stream in s.SelectNodes("Stream"))
                {
                    c.AddPID(new Channel.PID(Attribute(stream, "pid"), Attribute(stream, "type")));
                }
                channels.Add(c);
            }
            return channels;
        }

        // the channel's PIDs of one kind, described by the service's streams
        private List<string> GetStreams(bool audio)
        {
            List<string> streams = new List<string>();
            if (transport == null) { return streams; }
            foreach (Channel.PID pid in channel.PIDs)
            {
                bool isAudio = pid.streamType == 3 || pid.streamType == 4 || pid.streamType == 129;
                if (audio ? !isAudio : pid.streamType != 6) { continue; }
                XmlElement stream = (XmlElement)service.SelectSingleNode("Stream[@pid='" + pid.pid + "']");
                string description = stream != null && stream.HasAttribute("description") ? stream.GetAttribute("description") : "PID " + pid.pid;
                streams.Add("<Subtitle><Description>" + SecurityElement.Escape(description) + "</Description><Type>" +
                    (audio ? "Audio" : "DVBSubtitle") + "</Type><PID>" + pid.pid + "</PID></Subtitle>");
            }
            return streams;
        }

        public override List<string> GetAudioStreamDescriptions() { return GetStreams(true); }
        public override List<string> GetSubtitleStreams() { return GetStreams(false); }

        public override Hashtable GetMetadata()
        {
            Hashtable values = base.GetMetadata();
            values["Filename"] = liveFile;
            values["Channel"] = channel == null ? null : SecurityElement.Escape(channel.PreferredName);
            values["SignalStrength"] = GetSignalStrength();
            return values;
        }

        public void StartRecording(string filename)
        {
            File.Create(filename).Close();
            recordingFile = filename;
            recordingSince = DateTime.Now;
        }

        public void StopRecording()
        {
            if (recordingFile == null) { return; }
            using (FileStream file = new FileStream(recordingFile, FileMode.Open))
            {
                file.SetLength((long)((DateTime.Now - recordingSince).TotalSeconds * RecordingRate));
            }
            recordingFile = null;
        }

        public void CheckForEPGUpdates()
        {
        }

        public string RenewLease()
        {
            return transport != null ? null : "no tuner is tuned";
        }

        public byte[] GetTeletextPageData(int page, int subPage, out int language, out int lastMagPage, out int maxSubPage)
        {
            language = 0;
            lastMagPage = page;
            maxSubPage = 0;
            XmlNode text = service == null ? null : service.SelectSingleNode("Teletext[@page='" + page + "']");
            return text == null ? null : Encoding.ASCII.GetBytes(text.InnerText);
        }
    }
}
