using System.Linq;
using TVServices.Core;
using Xunit;

namespace TVServices.Tests
{
    public class BoardTests
    {
        public BoardTests()
        {
            Db.Clear("hcwBoards", "hcwDevices", "hcwDeviceSources", "hcwSatelliteSources");
        }

        [Fact]
        public void CreatedBoardLoadsBackWithItsSources()
        {
            Board created = Board.CreateNewBoard("HVR4000");
            Board board = Board.GetAllBoards().Single(b => b.BoardID == created.BoardID);

            Assert.Equal("HVR4000", board.FriendlyName);
            Assert.True(board.Present);
            Assert.Equal(new[] { "DVB-S", "DVB-T", "Analog Tuner" }, board.Sources.Select(s => s.SourceType));
            Assert.Equal(1, board.SupportsDVBS_C());
            Assert.Equal(1, board.SupportsAnalogTuner_C());
            Assert.Equal(0, board.SupportsATSC_C());
        }
    }
}
