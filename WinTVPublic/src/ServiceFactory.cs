/*
 * Gives hosts one entry point for TV functions. A shared static instance hands out live TV,
 * playback and recording sessions, channel, board and recording lists, settings, and a channel
 * scanner for each tuner type. Most methods forward to the media service factory or to static data
 * classes. They return null when a board lacks the needed tuner, a file is missing or a session
 * fails to start. The _C methods take interface types and BSTR pointers and cast or convert them
 * for the concrete methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using TVServices.Core;
using TVServices.MultiMedia;
using TVServices.MultiMedia.Wizard;
using WinTVPublic.Scanner;
using MultiMediaServiceFactory = TVServices.MultiMedia.ServiceFactory;

namespace WinTVPublic
{
	public class ServiceFactory : IServiceFactory
	{
		/// <summary>
		/// Created at type initialization, so the constructor's device check has run before
		/// GetInstance first returns it. The constructor is public, so other instances can exist
		/// beside it.
		/// </summary>
		private static ServiceFactory singleton = new ServiceFactory();
		private List<Channel> channels;
		private List<Board> boards;
		
		/// <summary>
		/// Any exception from the device check is swallowed, so construction does not fail because
		/// of it.
		/// </summary>
		public ServiceFactory()
		{
			try
			{
				MultiMediaServiceFactory.GetInstance(IntPtr.Zero).CheckForNewDevices();
			}
			catch (Exception ex) {} 
		}
		
		public static ServiceFactory GetInstance()
		{
			// The helper is fetched only for its side effect of creating its instance.
			DatabaseHelper.GetInstance();
			return singleton;
		}
		
		public List<Channel> GetAllChannels()
		{
			return Channel.GetAllChannels(true);
		}
		
		/// <summary>
		/// A null channel selects the first available channel. On failure the session is stopped,
		/// which stops and clears any controller it made, and null is returned.
		/// </summary>
		public LiveTVServices StartLiveTV(IntPtr windowHandle, Channel channel)
		{
			LiveTVServices tv = new LiveTVServices(windowHandle);
			if (!tv.SwitchToChannel(channel))
			{
				tv.Stop();
				return null;
			}
			return tv;
		}
		
		public List<ChannelSuite> GetChannelSuites() 
		{
			return ChannelSuite.GetAllSuites();
		}
		
		public List<Channel> GetChannelsForSuite(ChannelSuite suite) 
		{
			return Channel.GetAllChannels(true, suite);
		}
		
		public List<ScheduledRecording> GetPendingRecordings() 
		{
			return ScheduledRecording.GetPendingRecordings();
		}
		
		public List<ScheduledRecording> GetCompletedRecordings() 
		{
			return ScheduledRecording.GetReadyRecordings();
		}
		
		public string GetSetting(string xpath, string defaultValue)
		{
			return SystemSettings.GetInstance().GetSetting(xpath, defaultValue);
		}
		
		/// <summary>
		/// Every change is saved at once, so each call writes the settings.
		/// </summary>
		public void SetSetting(string xpath, string newValue)
		{
			SystemSettings.GetInstance().SetSetting(xpath, newValue);
			SystemSettings.GetInstance().Save();
		}
		
		public List<Board> GetBoards()
		{
			return Board.GetAllBoards();
		}
		
		public void ShowBoardSetupWizard(Board board)
		{
			Form f = new WizardForm(board, true);
			
			f.ShowDialog();
		}
		
		/// <summary>
		/// Sets country and region on the first DVB-T source when its country is empty, before the
		/// scanner is built; the break leaves later DVB-T sources unchanged.
		/// </summary>
		public ChannelScanDVBT GetChannelScannerDVBT(Board board)
		{
			if (board.SupportsDVBT)
			{
            foreach (BoardSource s in board.Sources)
            {
                if (s is BoardSourceDVBT)
                {
                    if (string.IsNullOrEmpty(((BoardSourceDVBT)s).Country))
                    {
                        ((BoardSourceDVBT)s).Country = "All Countries";
                        ((BoardSourceDVBT)s).Region = "All Regions";

                    }
                    break;
                }
            }
            return new ChannelScanDVBT(board);
			}
			return null;
		}
		
		/// <summary>
		/// Applies the same defaults, then builds a scanner limited to the given frequency.
		/// </summary>
		public ChannelScanDVBT GetChannelScannerDVBT(Board board, int singleFrequency )
		{
			if (board.SupportsDVBT)
			{
            foreach (BoardSource s in board.Sources)
            {
                if (s is BoardSourceDVBT)
                {
                    if (string.IsNullOrEmpty(((BoardSourceDVBT)s).Country))
                    {
                        ((BoardSourceDVBT)s).Country = "All Countries";
                        ((BoardSourceDVBT)s).Region = "All Regions";

                    }
                    break;
                }
            }
				return new ChannelScanDVBT(board, singleFrequency);
			}
			return null;
		}
		
		public ChannelScanATSC GetChannelScannerATSC(Board board, int startChannel, int endChannel)
		{
			if (board.SupportsATSC)
			{
				return new ChannelScanATSC(board, startChannel, endChannel);
			}
			return null;
		}
		/// <summary>
		/// Offered only when the board reports ATSC support.
		/// </summary>
		public ChannelScanQAM GetChannelScannerQAM(Board board, int startChannel, int endChannel)
		{
			if (board.SupportsATSC)
			{
				return new ChannelScanQAM(board, startChannel, endChannel);
			}
			return null;
		}
		
		public ChannelScanAnalog GetChannelScannerAnalog(Board board, int countryCode, AnalogTuningType analogTuningType)
		{
			if (board.SupportsAnalogTuner)
			{
				return new ChannelScanAnalog(board, countryCode, analogTuningType);
			}
			return null;
		}
		
		public ChannelScanDVBS GetChannelScannerDVBS(Board board)
		{
			if (board.SupportsDVBS)
			{
				return new ChannelScanDVBS(board);
			}
			return null;
		}
		
		/// <summary>
		/// Only ampersands are escaped in the server's status text.
		/// </summary>
		public string GetSystemStatus() 
		{
			string s = MultiMediaServiceFactory.GetInstance(IntPtr.Zero).GetServerStatus();
			s = s.Replace("&", "&amp;");
			return s;
		}

		/// <summary>
		/// A missing file returns null before any session is created; if the start fails, the
		/// session is stopped and null is returned.
		/// </summary>
		public PlaybackServices StartPlayback(IntPtr windowHandle, string filename)
		{
			if (!File.Exists(filename))
			{
				return null;
			}
			PlaybackServices playback = new PlaybackServices(windowHandle);
			if (!playback.StartPlayback(filename))
			{
				playback.Stop();
				return null;
			}

			return playback;
		}
		
		/// <summary>
		/// Returns the session only when StartRecording reports success; otherwise it returns null.
		/// </summary>
		public RecordingServices StartRecording(Channel channel, string filename, RecordingProfile recordingProfile)
		{
			string thumbnailFileBaseName = "";
			RecordingServices recording = new RecordingServices(channel,filename,thumbnailFileBaseName);
			if (recording.StartRecording())
				return recording;
			
			return null;
		}

		/// <summary>
		/// Converts the start to UTC and adds the duration, so 3600 seconds gives an end one hour
		/// later. Only when the media factory reports the slot as possible is the recording saved,
		/// with no padding, and the schedule reloaded after a 2 second pause; otherwise null is
		/// returned.
		/// </summary>
		public ScheduledRecording ScheduleOneOffRecording(string name, Channel channel, DateTime startTime, int durationInSeconds, RecordingProfile recordingProfile)
		{
			int quality = 0;
			DateTime UTCTime = startTime.ToUniversalTime();
			DateTime endTime = UTCTime.AddSeconds(durationInSeconds);
			ScheduledRecording sRecord = null;
			if (MultiMediaServiceFactory.GetInstance(IntPtr.Zero).RecordingPossible(channel, UTCTime, endTime,null))
			{
				sRecord = new ScheduledRecording();
				sRecord.Channel = channel.PreferredNumber;
				sRecord.Name = name;
				sRecord.PrePadding = 0;
				sRecord.PostPadding = 0;
				sRecord.RecurrenceParentID = 0;
				sRecord.StartTime = UTCTime;
				sRecord.EndTime = endTime;
				sRecord.Quality = quality;
				sRecord.AtCompletion = 0;
				sRecord.Save();

				//Wait 2 seconds ...
				System.Threading.Thread.Sleep(2000);
				MultiMediaServiceFactory.GetInstance(IntPtr.Zero).ReloadSchedule();
			}
			return sRecord;
		}
			
		/// <summary>
		/// The recurring record is always saved. The calling thread then sleeps 2 seconds before
		/// ProcessRecurring and 0.5 seconds after it.
		/// </summary>
		public RecurringRecording ScheduleRecurringRecording(string name, Channel channel, DateTime startTime, int durationInSeconds, RecordingProfile recordingProfile, int dayMask, DateTime recurringPeriodStartDate, DateTime recurringPeriodEndDate)
		{
			int quality = 0;
			DateTime thisStartTime = startTime.ToUniversalTime();
			DateTime thisEndTime = thisStartTime.AddSeconds(durationInSeconds);
			RecurringRecording recur = new RecurringRecording();
			recur.Channel = channel.PreferredNumber;
			recur.Name = name;
			recur.PrePadding = 0;
			recur.PostPadding = 0;
			recur.StartTime = thisStartTime;
			recur.EndTime = thisEndTime;
			recur.Quality = quality;
			recur.AtCompletion = 0;
			recur.RecurringStartDate = recurringPeriodStartDate;
			recur.RecurringEndDate = recurringPeriodEndDate;
			recur.MaxRecordings = 0;
			recur.Conversion = "";
			recur.DayMask = dayMask;
			recur.Save();

			//Wait 2 seconds ...
			System.Threading.Thread.Sleep(2000);
			MultiMediaServiceFactory.GetInstance(IntPtr.Zero).ProcessRecurring(recur);

			System.Threading.Thread.Sleep(500);
			
			return recur;

		}

		/// <summary>
		/// Reloads the channels field on every call before returning it as an array.
		/// </summary>
		public IChannel[] GetAllChannels_C()
		{
			RefreshChannelsList();
			return channels.ToArray();
		}
		
		private void RefreshChannelsList()
		{
			channels = GetAllChannels();
		}
		
		/// <summary>
		/// An IChannel of another class makes the cast throw InvalidCastException, while null
		/// passes through as a request for the first channel.
		/// </summary>
		public ILiveTVServices StartLiveTV_C(IntPtr windowHandle, IChannel channel)
		{
			return StartLiveTV(windowHandle, (Channel)channel);
		}
		
		public IPlaybackServices StartPlayback_C(IntPtr windowHandle, IntPtr bstrFilename )
		{
			string filename = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(bstrFilename);
			return StartPlayback(windowHandle, filename);
		}
		
		/// <summary>
		/// Like the channel list, the boards field is reloaded on each call.
		/// </summary>
		public IBoard[] GetBoards_C()
		{
			 boards = GetBoards();
			 return boards.ToArray();
		}
		
		/// <summary>
		/// Each scanner wrapper casts the IBoard to Board, which throws for other implementations,
		/// and returns null when the board lacks that tuner type.
		/// </summary>
		public IChannelScan GetChannelScannerDVBT_C(IBoard theBoard)
		{
			return GetChannelScannerDVBT((Board)theBoard);
		}
		
		public IChannelScan GetChannelScannerATSC_C(IBoard theBoard, int startChannel, int endChannel)
		{
			return GetChannelScannerATSC((Board)theBoard, startChannel, endChannel);
		}
		
		public IChannelScan GetChannelScannerQAM_C(IBoard theBoard, int startChannel, int endChannel)
		{
			return GetChannelScannerQAM((Board)theBoard, startChannel, endChannel);
		}
		
		public IChannelScan GetChannelScannerAnalog_C(IBoard theBoard, int countryCode, AnalogTuningType analogTuningType)
		{
			return GetChannelScannerAnalog((Board)theBoard, countryCode, analogTuningType);
		}
		
		public IChannelScanDVBS GetChannelScannerDVBS_C(IBoard theBoard)
		{
			return GetChannelScannerDVBS((Board)theBoard);
		}
		
	}
}
