/*
 * Checks that boards made by Board.CreateNewBoard read back from the database with the sources
 * their model gives, that board ids increase, that Save sets the wizard flag, that channel
 * mappings stay per board, and that a DVB-S source's LNB list and DiSEqC mode survive a save and
 * reload. xUnit builds a new instance for each test, so the constructor empties the board, device,
 * source and mapping tables before each one. Every check goes through Reload, so it tests what was
 * stored rather than the object in memory.
 */
using System.Linq;
using TVServices.Core;
using Xunit;

namespace TVServices.Tests
{
    public class BoardTests
    {
        public BoardTests()
        {
            Db.Clear("hcwBoards", "hcwDevices", "hcwDeviceSources", "hcwSatelliteSources", "privitiaBoardChannels");
        }

        static Board Reload(Board board)
        {
            // Single throws unless exactly one stored board has this id, so a missing or
            // duplicated row fails the test here.
            return Board.GetAllBoards().Single(b => b.BoardID == board.BoardID);
        }

        [Fact]
        public void CreatedBoardLoadsBackWithItsSources()
        {
            Board board = Reload(Board.CreateNewBoard("HVR4000"));

            Assert.Equal("HVR4000", board.FriendlyName);
            Assert.Equal(1, board.IsPresent_C());
            Assert.Equal(new[] { "DVB-S", "DVB-T", "Analog Tuner" }, board.Sources.Select(s => s.SourceType));
            // The _C accessors report 1 or 0. For HVR4000 the expected set is DVB-S, DVB-T, analog
            // tuner and analog, with no ATSC or QAM.
            Assert.Equal(new[] { 1, 1, 0, 1, 1, 0 }, new[] { board.SupportsDVBS_C(), board.SupportsDVBT_C(), board.SupportsATSC_C(),
                board.SupportsAnalogTuner_C(), board.SupportsAnalog_C(), board.SupportsQAM_C() });
            Assert.IsType<BoardSourceDVBS>(board.GetSourceByName("DVB-S"));
            // Lookup by source name is expected to be case sensitive: the lower-case name finds
            // nothing.
            Assert.Null(board.GetSourceByName("dvb-s"));
        }

        [Fact]
        public void BoardIdsFollowTheLargestAndUnknownModelsHaveNoSources()
        {
            Board first = Board.CreateNewBoard("HVR1800");
            Board unknown = Board.CreateNewBoard("Unknown TV");

            // With the tables emptied, the first board holds the largest id, so the next one is
            // expected to be exactly one above it.
            Assert.Equal(first.BoardID + 1, unknown.BoardID);
            // A model name the code does not know still makes a board, but one with no sources.
            Assert.Empty(Reload(unknown).Sources);
            Assert.Equal(new[] { "ATSC", "Clear QAM", "Analog Tuner" }, Reload(first).Sources.Select(s => s.SourceType));
        }

        [Fact]
        public void SaveMarksTheWizardShown()
        {
            Board board = Board.CreateNewBoard("Nova-T");
            // Clears the flag directly in SQL, so the later true can only come from Save.
            Db.Scalar("update hcwBoards set wizard_shown_flag=null");
            Assert.False(Reload(board).WizardShown);

            board.Save();

            Assert.True(Reload(board).WizardShown);
        }

        [Fact]
        public void ChannelMappingIsPerBoard()
        {
            Board mapped = Board.CreateNewBoard("Nova-T");
            Board other = Board.CreateNewBoard("Nova-T TD");
            // Channel 77 is never saved; only its ID is needed to map it.
            Channel channel = new Channel { ID = 77 };

            channel.CreateMapping(mapped);
            // Mapping the same channel to the same board twice must still leave a single row, as
            // the count below checks.
            channel.CreateMapping(mapped);

            Assert.True(mapped.HasChannelMapping(channel));
            Assert.False(other.HasChannelMapping(channel));
            Assert.Equal(1L, System.Convert.ToInt64(Db.Scalar("select count(*) from privitiaBoardChannels")));
        }

        [Fact]
        public void LnbsAndDiseqcModeLoadBackWithTheSource()
        {
            Board board = Board.CreateNewBoard("HVR4000");
            BoardSourceDVBS source = (BoardSourceDVBS)Reload(board).GetSourceByName("DVB-S");
            source.LNBs.Add(new BoardSourceDVBS.LNB { Enabled = true, LowOsc = 9750, HighOsc = 10600, LnbSwitch = 11700 });
            source.LNBs.Add(new BoardSourceDVBS.LNB { SatelliteName = "0192 ASTRA 1 (19.2E)", LowOsc = 9750, HighOsc = 10600, LnbSwitch = 11700 });
            // The first SaveLNBs stores the second LNB disabled. Enabling it and saving again must
            // replace that, so every loaded LNB is expected to be enabled.
            source.Diseqc = BoardSourceDVBS.DiseqcType.DISEQC_SIMPLE;
            source.SaveLNBs();
            source.LNBs[1].Enabled = true;
            source.SaveLNBs();

            BoardSourceDVBS loaded = (BoardSourceDVBS)Reload(board).GetSourceByName("DVB-S");

            Assert.Equal(BoardSourceDVBS.DiseqcType.DISEQC_SIMPLE, loaded.Diseqc);
            // Neither LNB is given a name here, so LNB_1 and LNB_2 are expected to be assigned by
            // position.
            Assert.Equal(new[] { "LNB_1", "LNB_2" }, loaded.LNBs.Select(l => l.FriendlyName));
            Assert.Equal("0192 ASTRA 1 (19.2E)", loaded.LNBs[1].SatelliteName);
            Assert.True(loaded.LNBs.All(l => l.Enabled && l.LowOsc == 9750 && l.HighOsc == 10600 && l.LnbSwitch == 11700));
        }

        [Fact]
        public void LnbLeftAtItsDefaultsLoadsBackAtThem()
        {
            Board board = Board.CreateNewBoard("HVR4000");
            BoardSourceDVBS source = (BoardSourceDVBS)Reload(board).GetSourceByName("DVB-S");
            // Only Enabled is set. The oscillator and switch values left unset are expected to
            // load back as 9750, 10600 and 11700.
            source.LNBs.Add(new BoardSourceDVBS.LNB { Enabled = true });
            source.SaveLNBs();

            BoardSourceDVBS.LNB loaded = ((BoardSourceDVBS)Reload(board).GetSourceByName("DVB-S")).LNBs[0];

            Assert.Equal(new[] { 9750, 10600, 11700 }, new[] { loaded.LowOsc, loaded.HighOsc, loaded.LnbSwitch });
        }
    }
}
