/*
 * Runs channel scans through the factory's scanner interfaces and checks what is saved: names and
 * source types, tuning fields, suite filing, status text, LNB configuration and refusals. The base
 * constructor's channels are removed first. Results from several scans in one test pile up in the
 * list.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TVServices.Core;
using WinTVPublic;
using WinTVPublic.Scanner;
using Xunit;

namespace TVServices.Tests
{
    public class ScannerTests : PublicLayer
    {
        readonly IBoard hvr4000, hvr1800;

        public ScannerTests()
        {
            ChannelTests.ClearChannels();
            IBoard[] boards = factory.GetBoards_C();
            // Indexes follow GetBoards order: 0 is HVR4000 and 1 is HVR1800.
            hvr4000 = boards[0];
            hvr1800 = boards[1];
        }

        static string[] Scan(IChannelScan scan)
        {
            // Start_C must return 1. The loop then polls every 50 ms until StillScanning_C stops
            // returning 1 and only then saves, so a scan that never ends hangs the test.
            Assert.Equal(1, scan.Start_C());
            while (scan.StillScanning_C() == 1)
            {
                Thread.Sleep(50);
            }
            scan.SaveAllChannels_C();
            // Each entry is the source type, a space and the preferred name.
            return Channel.GetAllChannels().Select(c => c.SourceType + " " + c.PreferredName).ToArray();
        }

        static string[] Suite(string name)
        {
            return Channel.GetAllChannels(false, ChannelSuite.GetSuiteByName(name, false)).Select(c => c.PreferredName).ToArray();
        }

        [Fact]
        public void DvbtScanFindsEveryServiceOnAirAndFilesThemIntoSuites()
        {
            IChannelScan scan = factory.GetChannelScannerDVBT_C(hvr4000);

            Assert.Equal(new[] { "DVB-T News One", "DVB-T Radio One", "DVB-T Film Plus" }, Scan(scan));
            Assert.Equal("Finished, 3 channels found", ChannelTests.Bstr(scan.GetStatusDescription_C()));
            // The TV services go to Digital TV and the radio service to Digital Radio.
            Assert.Equal(new[] { "News One", "Film Plus" }, Suite("Digital TV"));
            Assert.Equal(new[] { "Radio One" }, Suite("Digital Radio"));
            Channel news = Channel.GetAllChannels()[0];
            // The scan also stores TSID, ONID, the provider name and four PIDs.
            Assert.Equal(new object[] { 498000, 4164, 4100, 9018, "Net One", 4 }, new object[] { news.Frequency, news.SID, news.TSID, news.ONID, news.Provider, news.PIDs.Count });
            Assert.True(((Board)hvr4000).HasChannelMapping(news));
            Assert.Equal("All Countries", ((BoardSourceDVBT)((Board)hvr4000).GetSourceByName("DVB-T")).Country);
        }

        [Fact]
        public void DvbtScanOfOneFrequency()
        {
            // The third board, scanning 538000 alone, finds only Film Plus.
            Assert.Equal(new[] { "DVB-T Film Plus" }, Scan(factory.GetChannelScannerDVBT(factory.GetBoards()[2], 538000)));
        }

        [Fact]
        public void EachStartBeginsWithNoChannelsFound()
        {
            IChannelScan scan = factory.GetChannelScannerDVBT(factory.GetBoards()[2], 538000);
            Scan(scan);
            Scan(scan);

            // After two scans the count is 1, not 2: each Start resets it.
            Assert.Equal("Finished, 1 channels found", ChannelTests.Bstr(scan.GetStatusDescription_C()));
        }

        [Fact]
        public void AtscAndQamScansFindTheChannelsInTheirRange()
        {
            // Metro HD is saved as channel 22, so the range 2 to 21 finds nothing and 2 to 69
            // finds it. The QAM scan adds Cable Nine beside it.
            Assert.Empty(Scan(factory.GetChannelScannerATSC_C(hvr1800, 2, 21)));
            Assert.Equal(new[] { "ATSC Metro HD" }, Scan(factory.GetChannelScannerATSC_C(hvr1800, 2, 69)));
            Assert.Equal(new[] { "ATSC Metro HD", "Clear QAM Cable Nine" }, Scan(factory.GetChannelScannerQAM_C(hvr1800, 1, 125)));
            Assert.Equal(22, Channel.GetAllChannels()[0].ChannelNumber);
        }

        [Fact]
        public void AnalogScanKeepsCountryAndTuningType()
        {
            Assert.Equal(new[] { "Analog Channel 3" }, Scan(factory.GetChannelScannerAnalog_C(hvr1800, 44, AnalogTuningType.Antenna)));
            // The cable scan saves a second Channel 3 beside the one from the antenna scan rather
            // than merging them.
            Assert.Equal(new[] { "Analog Channel 3", "Analog Channel 3", "Analog Cable 100" }, Scan(factory.GetChannelScannerAnalog_C(hvr4000, 44, AnalogTuningType.Cable)));
            Assert.Equal(new object[] { 44, 1, 3 }, new object[] { Convert.ToInt32(Db.Scalar("select max(country) from privitiaServices")),
                Channel.GetAllChannels()[0].BroadcastSource, Channel.GetAllChannels()[0].ChannelNumber });
            Assert.Equal(new[] { "Channel 3", "Channel 3", "Cable 100" }, Suite("Analog TV"));
        }

        [Fact]
        public void DvbsScanTriesTheTranspondersOfEachEnabledLnb()
        {
            IChannelScanDVBS dvbs = factory.GetChannelScannerDVBS_C(hvr4000);
            IntPtr[] names = dvbs.GetSatelliteNames_C();
            IntPtr hotbird = names.First(n => Marshal.PtrToStringBSTR(n) == "0130 HOTBIRD 1,2,3,4,6 (13.0E)");

            // The arguments are an LNB index, a satellite name pointer, three numbers and a final
            // flag; Configure_LNBs_C then takes the count. With the flag at 0 on the HOTBIRD LNB
            // the scan finds nothing. With it at 1 the same setup finds three services.
            Assert.Equal(1, dvbs.Configure_LNB_C(0, names[1], 9750, 11700, 10600, 1));
            Assert.Equal(1, dvbs.Configure_LNB_C(1, hotbird, 9750, 11700, 10600, 0));
            Assert.Equal(1, dvbs.Configure_LNBs_C(2));
            Assert.Empty(Scan(dvbs.GetGenericInterface()));

            Assert.Equal(1, dvbs.Configure_LNB_C(1, hotbird, 9750, 11700, 10600, 1));
            dvbs.Configure_LNBs_C(2);
            Assert.Equal(new[] { "DVB-S Sat News", "DVB-S Sat Radio", "DVB-S Sat Sport" }, Scan(dvbs.GetGenericInterface()));
            BoardSourceDVBS source = (BoardSourceDVBS)factory.GetBoards()[0].GetSourceByName("DVB-S");
            // With two LNBs the source is set to DISEQC_10, and the first channel's LNBID matches
            // the second LNB.
            Assert.Equal(BoardSourceDVBS.DiseqcType.DISEQC_10, source.Diseqc);
            Assert.Equal(Channel.GetAllChannels()[0].LNBID, source.LNBs[1].lnbID);
        }

        [Fact]
        public void UnknownLnbIndexOrSatelliteIsRefused()
        {
            IChannelScanDVBS dvbs = factory.GetChannelScannerDVBS_C(hvr4000);
            IntPtr satellite = dvbs.GetSatelliteNames_C()[0];

            // On a fresh scanner, index 1 is refused, as are -1 and a name not in the list. Index
            // 0 with a listed name is accepted.
            Assert.Equal(0, dvbs.Configure_LNB_C(1, satellite, 9750, 11700, 10600, 1));
            Assert.Equal(0, dvbs.Configure_LNB_C(-1, satellite, 9750, 11700, 10600, 1));
            Assert.Equal(0, dvbs.Configure_LNB_C(0, Marshal.StringToBSTR("Nowhere"), 9750, 11700, 10600, 1));
            Assert.Equal(1, dvbs.Configure_LNB_C(0, satellite, 9750, 11700, 10600, 1));
        }

        [Fact]
        public void BoardWithoutTheSourceGetsNoScanner()
        {
            // Each getter returns null when the board lacks that source.
            Assert.Null(factory.GetChannelScannerDVBT_C(hvr1800));
            Assert.Null(factory.GetChannelScannerDVBS_C(hvr1800));
            Assert.Null(factory.GetChannelScannerATSC_C(hvr4000, 2, 69));
            Assert.Null(factory.GetChannelScannerAnalog_C(factory.GetBoards_C()[2], 44, AnalogTuningType.Antenna));
        }

        [Fact]
        public void StoppedScanEndsEarly()
        {
            IChannelScan scan = factory.GetChannelScannerAnalog_C(hvr4000, 44, AnalogTuningType.Cable);
            scan.Start_C();
            Thread.Sleep(100);

            // Stopping a running scan ends it at once: StillScanning_C is 0 straight after, the
            // status begins "Stopped, " and the board is idle.
            scan.Stop_C();

            Assert.Equal(0, scan.StillScanning_C());
            Assert.StartsWith("Stopped, ", ChannelTests.Bstr(scan.GetStatusDescription_C()));
            Assert.Contains("HVR4000: idle", factory.GetSystemStatus());
        }
    }
}
