/*
 * Checks saving, loading, listing and deleting channels through Channel and ChannelSuite against
 * the test database, plus the COM-style accessors. Each test starts from ClearChannels, which
 * empties the channel, service, PID, suite membership and board mapping tables and drops every
 * suite but id 1. Digital and Analog save a fully filled DVB-S or analogue channel and return it,
 * so tests can compare the loaded copy with known values. Row counts read with Db.Scalar show
 * which rows a save or delete left behind.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using TVServices.Core;
using Xunit;

namespace TVServices.Tests
{
    public class ChannelTests
    {
        public ChannelTests()
        {
            ClearChannels();
        }

        public static void ClearChannels()
        {
            Db.Clear("privitiaChannels", "privitiaServices", "privitiaServiceDigital", "privitiaServiceAnalogue",
                "privitiaServicePids", "privitiaSuiteSet", "privitiaBoardChannels");
            // Suite id 1 is the only suite row kept between tests.
            Db.Scalar("delete from privitiaSuites where id <> 1");
        }

        public static Channel Digital(string name, int sid)
        {
            Channel c = new Channel { PreferredName = name, SourceType = "DVB-S", Frequency = 11034000, Polarization = 2, SymbolRate = 27500,
                SID = sid, TSID = 1100, ONID = 318, ServiceType = 1, Provider = "Sat Co", FEC = 3, LNBID = 1, Enabled = true };
            // Each digital channel is saved with two PIDs; the delete tests count these rows, two
            // per channel.
            c.AddPID(new Channel.PID(1701, 2));
            c.AddPID(new Channel.PID(1702, 3));
            c.Save();
            return c;
        }

        static Channel Analog(string name, int number)
        {
            Channel c = new Channel { PreferredName = name, SourceType = "Analog", ChannelNumber = number, Frequency = 55250, AudioInput = 1, BroadcastSource = 1 };
            c.Save();
            return c;
        }

        [Fact]
        public void NewDigitalChannelLoadsBackWithItsTuningAndPids()
        {
            Channel saved = Digital("Sat News", 1701);

            Channel c = Channel.GetChannelByOID(saved.ID);

            // PreferredNumber 1 comes from this being the first channel saved. EpgSource is
            // expected to read back as default even though the helper never sets it.
            Assert.Equal(new object[] { "Sat News", 1, "DVB-S", 11034000, 2, 27500, 1701, 1100, 318, 1, "Sat Co", 3, 1, true, "default" },
                new object[] { c.PreferredName, c.PreferredNumber, c.SourceType, c.Frequency, c.Polarization, c.SymbolRate, c.SID, c.TSID, c.ONID,
                    c.ServiceType, c.Provider, c.FEC, c.LNBID, c.Enabled, c.EpgSource });
            Assert.Equal(new[] { "1701/2", "1702/3" }, c.PIDs.Select(p => p.pid + "/" + p.streamType));

            // A null Provider is expected to make Save fail. The ID stays 0, and the counts stay
            // at the one service row and one suite row of the first channel, so no partial rows
            // remain.
            Channel broken = new Channel { PreferredName = "No provider", SourceType = "DVB-T", Frequency = 538000, Provider = null };
            broken.Save();
            Assert.Equal(0, broken.ID);
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaServices")));
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaSuiteSet")));
        }

        [Fact]
        public void NewAnalogChannelLoadsBackWithItsAnalogueService()
        {
            Digital("Sat News", 1701);
            Channel saved = Analog("Channel 3", 3);

            // Numbers follow save order, so the analogue channel saved second is found by number
            // 2; an unused number gives null.
            Channel c = Channel.GetChannelByPreferenceNumber(2);

            Assert.Equal(saved.ID, c.ID);
            Assert.Equal(new object[] { "Analog", 3, 55250, 1, 1 }, new object[] { c.SourceType, c.ChannelNumber, c.Frequency, c.AudioInput, c.BroadcastSource });
            // Analogue channels carry no PIDs.
            Assert.Empty(c.PIDs);
            Assert.Null(Channel.GetChannelByPreferenceNumber(9));
        }

        [Fact]
        public void SavedChangesAndTheEnabledFlagComeBack()
        {
            Channel c = Digital("Sat News", 1701);
            Channel other = Digital("Sat Radio", 1702);
            c.PreferredName = "Sat News HD";
            c.PreferredNumber = 10;
            c.ServiceType = 25;
            c.Enabled = false;
            c.Save();

            Channel loaded = Channel.GetChannelByOID(c.ID);

            Assert.Equal(new object[] { "Sat News HD", 10, 25, false }, new object[] { loaded.PreferredName, loaded.PreferredNumber, loaded.ServiceType, loaded.Enabled });
            // The list is expected in preferred-number order: Sat Radio kept number 2, while Sat
            // News HD now has 10.
            Assert.Equal(new[] { "Sat Radio", "Sat News HD" }, Channel.GetAllChannels().Select(x => x.PreferredName));
            // Passing true leaves out disabled channels.
            Assert.Equal(new[] { other.ID }, Channel.GetAllChannels(true).Select(x => x.ID));
        }

        [Fact]
        public void SuiteListsHoldTheirOwnChannelsAndNeedSuiteOneEnabled()
        {
            Channel a = Digital("Sat News", 1701);
            Channel b = Digital("Sat Radio", 1702);
            ChannelSuite suite = ChannelSuite.GetSuiteByName("Favourites", true);
            suite.Channels.Add(a);
            suite.Channels.Add(b);
            ChannelSuite.SaveSuites(new[] { suite }.ToList(), false);
            b.Enabled = false;
            // b is disabled after joining the suite, so it must stay a member but drop out of the
            // enabled-only list.
            b.Save();

            // Members come back in the order they were added.
            Assert.Equal(new[] { a.ID, b.ID }, Channel.GetAllChannels(false, suite).Select(x => x.ID));
            Assert.Equal(new[] { a.ID }, Channel.GetAllChannels(true, suite).Select(x => x.ID));
            // A suite id of -1 is expected to give both channels, the disabled one included.
            Assert.Equal(2, Channel.GetAllChannels(false, new ChannelSuite { ID = -1 }).Count);
        }

        [Fact]
        public void DeleteRemovesTheChannelAndItsRows()
        {
            Channel keep = Digital("Sat News", 1701);
            Channel gone = Digital("Sat Radio", 1702);
            // Board 1 is never created; the mapping row alone is what Delete must remove.
            gone.CreateMapping(new Board { BoardID = 1 });

            gone.Delete();
            // Deleting a channel that was never saved (ID 0) must not remove anything.
            new Channel().Delete();

            Assert.Equal(new[] { keep.ID }, Channel.GetAllChannels().Select(x => x.ID));
            // Only keep's two PIDs should remain.
            Assert.Equal(2L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaServicePids")));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaBoardChannels")));
        }

        [Fact]
        public void DeleteListRemovesEveryListedChannel()
        {
            Channel a = Digital("Sat News", 1701);
            Channel b = Analog("Channel 3", 3);
            Channel keep = Analog("Channel 4", 4);

            // The unsaved channel in the list must neither stop the others from being deleted nor
            // remove anything else.
            Channel.DeleteList(new[] { a, b, new Channel() }.ToList());

            Assert.Equal(new[] { keep.ID }, Channel.GetAllChannels().Select(x => x.ID));
            // The one analogue service row left belongs to keep, and with the only digital channel
            // gone no PID rows remain.
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaServiceAnalogue")));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaServicePids")));
        }

        [Fact]
        public void NewChannelWithImpliedMappingIsLinkedToItsBoard()
        {
            Board board = new Board { BoardID = 5 };
            Channel c = new Channel { PreferredName = "Film Plus", SourceType = "DVB-T", Frequency = 538000, SID = 8261, ImpliedMapping = board };

            // Save is expected to turn ImpliedMapping into a stored mapping for board 5 and then
            // clear the property.
            c.Save();

            Assert.True(board.HasChannelMapping(c));
            Assert.Null(c.ImpliedMapping);
        }

        [Fact]
        public void ComAccessorsGiveNumberAndName()
        {
            Channel c = new Channel { PreferredNumber = 7, PreferredName = "News" };

            Assert.Equal(7, c.GetPreferredNumber_C());
            // The _Alloc_C methods return BSTRs that the caller owns; Bstr reads each one and
            // frees it.
            Assert.Equal("7", Bstr(c.GetPreferredNumber_Alloc_C()));
            Assert.Equal("News", Bstr(c.GetPreferredName_Alloc_C()));
            // Number and name are joined as the number, a space, a dash, a space, then the name.
            Assert.Equal("7 - News", Bstr(c.GetPreferredNumberName_Alloc_C()));
        }

        /// <summary>
        /// Copies the BSTR into a managed string before freeing it, so the returned string stays
        /// valid afterwards.
        /// </summary>
        public static string Bstr(IntPtr p)
        {
            string s = Marshal.PtrToStringBSTR(p);
            Marshal.FreeBSTR(p);
            return s;
        }
    }
}
