/*
 * Declares a channel scan with start, stop, a polling check, a channel count, a status text and a
 * save step, plus a satellite variant that configures LNBs and hands back the common scan
 * interface.
 */
using System;

namespace WinTVPublic.Scanner
{
    public interface IChannelScan
    {
        int Start_C();
        void Stop_C();

        /// <summary>
        /// returns: 1=yes, true
        /// returns:  0=no, false
        /// </summary>
        int StillScanning_C();

        int GetChannelCount_C();

        IntPtr GetStatusDescription_C();

        void SaveAllChannels_C();
    }

    public interface IChannelScanDVBS
    {
        IChannelScan GetGenericInterface();

        IntPtr[] GetSatelliteNames_C();

        int Configure_LNB_C(int iIndex, IntPtr bstrSatelliteName,   int iLowOsc, int iSwitch, int iHighOsc, int iEnabled);

        int Configure_LNBs_C(int diseqcType);
    }
}
