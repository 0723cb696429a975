/*
 * Exercises the COM-facing API from a console. It prints each board's capability flags and reads
 * every channel. When there are no channels and a DVB-T board exists, it runs a DVB-T scan to
 * completion, saves what it found and reads the channels again. It then starts live TV on the
 * first channel, prints the signal strength and stops. Every BSTR the API returns is freed through
 * Bstr.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using TVServices.Core;
using WinTVPublic;
using WinTVPublic.Scanner;

namespace Example
{
    /// <summary>
    /// Does what a COM caller does: takes the factory, lists the boards and the channels (scanning
    /// DVB-T first when there are none), watches the first channel and stops.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Copies the BSTR into a managed string, then frees it. Each returned IntPtr must go
        /// through here exactly once; GetStatusDescription_C, for one, allocates a new BSTR on
        /// every call.
        /// </summary>
        static string Bstr(IntPtr bstr)
        {
            string s = Marshal.PtrToStringBSTR(bstr);
            Marshal.FreeBSTR(bstr);
            return s;
        }

        static void Main()
        {
            IServiceFactory factory = ServiceFactory.GetInstance();

            IBoard[] boards = factory.GetBoards_C();
            foreach (IBoard board in boards)
            {
                Console.WriteLine("Board " + Bstr(board.GetFriendlyName_C()) + ": DVB-T " + board.SupportsDVBT_C() + ", DVB-S " + board.SupportsDVBS_C() +
                    ", ATSC " + board.SupportsATSC_C() + ", Clear QAM " + board.SupportsQAM_C() + ", analogue " + board.SupportsAnalogTuner_C());
            }

            IChannel[] channels = factory.GetAllChannels_C();
            // The capability flags are ints, with 1 meaning supported, which is why the test
            // compares against 1.
            IBoard dvbt = Array.Find(boards, b => b.SupportsDVBT_C() == 1);
            if (channels.Length == 0 && dvbt != null)
            {
                IChannelScan scan = factory.GetChannelScannerDVBT_C(dvbt);
                scan.Start_C();
                // This polls every 200 ms until the scan thread has ended; there is no timeout.
                while (scan.StillScanning_C() == 1)
                {
                    Thread.Sleep(200);
                }
                Console.WriteLine("No channels yet, DVB-T scan: " + Bstr(scan.GetStatusDescription_C()));
                scan.SaveAllChannels_C();
                channels = factory.GetAllChannels_C();
            }
            foreach (IChannel channel in channels)
            {
                Console.WriteLine("Channel " + Bstr(channel.GetPreferredNumberName_Alloc_C()));
            }
            // There is nothing to watch when neither the stored channels nor the scan produced
            // any.
            if (channels.Length == 0)
            {
                return;
            }

            ILiveTVServices tv = factory.StartLiveTV_C(IntPtr.Zero, channels[0]);
            // A null service means live TV could not start on the first channel; the program
            // reports it and ends.
            if (tv == null)
            {
                Console.WriteLine("Live TV: " + Bstr(channels[0].GetPreferredName_Alloc_C()) + " is off air");
                return;
            }
            Console.WriteLine("Live TV: " + Bstr(channels[0].GetPreferredName_Alloc_C()) + ", signal strength " + tv.GetSignalStrength_C() + "%");
            tv.Stop_C();
            Console.WriteLine("Stopped");
        }
    }
}
