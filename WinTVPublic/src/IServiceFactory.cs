using System;
using TVServices.Core;
using WinTVPublic.Scanner;

namespace WinTVPublic
{
    public enum RecordingProfile
    {
        /// <summary>
        /// smallest file size
        /// lowest quality (bitrate)
        /// </summary>
        Fair = 0,

        /// <summary>
        /// lower quality (bitrate)
        /// </summary>
        Good = 1,

        /// <summary>
        /// higher quality (bitrate)
        /// </summary>
        Better = 2,

        /// <summary>
        /// biggest file size
        /// highest quality (bitrate)
        /// </summary>
        Best = 3
    }

    public interface IServiceFactory
    {
        IChannel[] GetAllChannels_C();

        /// <summary>
        /// The window handle is where the live picture is drawn, and the channel is tuned first.
        /// </summary>
        ILiveTVServices StartLiveTV_C(IntPtr windowHandle, IChannel channel);
        /// <summary>
        /// The file name arrives as a native BSTR pointer, as in StartRecording_C.
        /// </summary>
        IPlaybackServices StartPlayback_C(IntPtr windowHandle, IntPtr bstrFilename);

        IBoard[] GetBoards_C();

        IChannelScan GetChannelScannerDVBT_C(IBoard theBoard);
        /// <summary>
        /// ATSC and QAM scans take a start and end channel range, while DVB-T takes only the board.
        /// </summary>
        IChannelScan GetChannelScannerATSC_C(IBoard theBoard, int startChannel, int endChannel);
        IChannelScan GetChannelScannerQAM_C(IBoard theBoard, int startChannel, int endChannel);
        /// <summary>
        /// Analog scans depend on a country code and a tuning type instead of a channel range.
        /// </summary>
        IChannelScan GetChannelScannerAnalog_C(IBoard theBoard, int countryCode, AnalogTuningType analogTuningType);

        /// <summary>
        /// Satellite scans return a separate interface that configures LNBs before the generic
        /// scan.
        /// </summary>
        IChannelScanDVBS GetChannelScannerDVBS_C(IBoard theBoard);
    }
}
