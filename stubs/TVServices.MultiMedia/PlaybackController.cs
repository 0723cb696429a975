// Stand-in for the TV engine's player of one window: keeps the player's state in memory and draws
// nothing; a captured frame is a blank bitmap.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace TVServices.MultiMedia
{
    public class PlaybackController
    {
        // bytes a second that the stand-in records at; a file's duration follows from its size
        public const int RecordingRate = 1000000;

        protected IntPtr windowHandle;
        private string file;
        private double duration;
        private double position;
        private DateTime positionAt = DateTime.Now;
        private bool playing;
        private int volume = 100;
        private bool muted;
        private int balance;
        private Bitmap osd;
        private string aspectRatio = "Auto";
        private int audioPid;

        public PlaybackController(IntPtr windowHandle)
        {
            this.windowHandle = windowHandle;
        }

        public bool StartPlayback(string file)
        {
            if (!File.Exists(file)) { return false; }
            this.file = file;
            duration = new FileInfo(file).Length / (double)RecordingRate;
            SetPosition(0);
            Play();
            return true;
        }

        public void Pause()
        {
            SetPosition(GetPosition());
            playing = false;
        }

        public void Play()
        {
            if (!playing) { SetPosition(GetPosition()); }
            playing = true;
        }

        public virtual void Stop()
        {
            playing = false;
            position = 0;
            file = null;
        }

        public virtual double GetDuration()
        {
            return duration;
        }

        public double GetPosition()
        {
            double now = position + (playing ? (DateTime.Now - positionAt).TotalSeconds : 0);
            return Math.Min(now, GetDuration());
        }

        public void SetPosition(double position)
        {
            this.position = Math.Max(0, Math.Min(position, GetDuration()));
            positionAt = DateTime.Now;
        }

        public void DropOutOfMemorySlip()
        {
        }

        public void SetVolume(int percent) { volume = percent; }
        public int GetVolume() { return volume; }
        public void SetMute(bool mute) { muted = mute; }
        public bool IsMuted() { return muted; }
        public void SetBalance(int balance) { this.balance = balance; }

        public void SetOSD(Bitmap osd) { this.osd = osd; }
        public void HideOSD() { osd = null; }
        public Color GetClearColor() { return Color.Magenta; }

        public void CaptureFrame(string filename)
        {
            using (Bitmap frame = CaptureFrame())
            {
                frame.Save(filename);
            }
        }

        public Bitmap CaptureFrame()
        {
            return new Bitmap(720, 576);
        }

        public void UpdateVideoWindowPosition()
        {
        }

        public void SetAspectRatio(string name) { aspectRatio = name; }
        public string GetAspectRatioName() { return aspectRatio; }

        public virtual Hashtable GetMetadata()
        {
            Hashtable values = new Hashtable();
            values["Filename"] = file;
            values["Duration"] = GetDuration();
            values["Position"] = GetPosition();
            values["Playing"] = playing;
            return values;
        }

        public virtual List<string> GetAudioStreamDescriptions() { return new List<string>(); }
        public virtual List<string> GetSubtitleStreams() { return new List<string>(); }
        public void SelectAudioStream(int pid) { audioPid = pid; }
    }
}
