/*
 * Tests how ChannelSuite finds, creates and saves suites and records channel membership, checked
 * through Channel.GetAllChannels. Every test starts from the reset in the constructor, so its
 * asserted IDs assume that only suite 1 exists at the start. Default suites then take IDs from 3
 * upward, and custom suites are saved with IDs from 100 upward.
 */
using System.Collections.Generic;
using System.Linq;
using TVServices.Core;
using Xunit;

namespace TVServices.Tests
{
    public class SuiteTests
    {
        public SuiteTests()
        {
            // xUnit builds a new instance for each test, so this reset runs before every test and
            // keeps the expected IDs fixed.
            ChannelTests.ClearChannels();
        }

        [Fact]
        public void SuitesAreFoundByNameAndIdAndCreatedWithTheNextId()
        {
            // Passing true creates the missing suite, which takes ID 3. The lookup with false then
            // returns that same suite.
            ChannelSuite created = ChannelSuite.GetSuiteByName("Sport", true);
            ChannelSuite again = ChannelSuite.GetSuiteByName("Sport", false);

            Assert.Equal(3, created.ID);
            Assert.Equal(3, again.ID);
            Assert.Equal("Sport", ChannelSuite.GetSuiteByID(3).Name);
            Assert.Null(ChannelSuite.GetSuiteByID(42));
            Assert.Null(ChannelSuite.GetSuiteByName("Kids", false));
            // Only the starting suite 1 and the new suite 3 exist.
            Assert.Equal(new[] { 1, 3 }, ChannelSuite.GetAllSuites().Select(s => s.ID).OrderBy(i => i));
        }

        [Fact]
        public void DefaultSuitesAreCreatedOnceEach()
        {
            List<ChannelSuite> suites = new List<ChannelSuite> { ChannelSuite.GetSuiteDigitalTV(), ChannelSuite.GetSuiteDigitalRadio(),
                ChannelSuite.GetSuiteAnalogTV(), ChannelSuite.GetSuiteFMRadio(), ChannelSuite.GetSuiteDigitalTV() };

            Assert.Equal(new[] { "Digital TV", "Digital Radio", "Analog TV", "FM Radio", "Digital TV" }, suites.Select(s => s.Name));
            // The fifth call returns ID 3 again, so a repeated default request reuses the first
            // suite instead of adding another.
            Assert.Equal(new[] { 3, 4, 5, 6, 3 }, suites.Select(s => s.ID));
            Assert.All(suites, s => Assert.Empty(s.Channels));
        }

        [Fact]
        public void ChannelIsSavedIntoASuiteWithItsEnabledFlag()
        {
            Channel a = ChannelTests.Digital("Sat News", 1701);
            Channel b = ChannelTests.Digital("Sat Radio", 1702);
            b.Enabled = false;
            ChannelSuite mine = new ChannelSuite { Name = "Mine", Channels = new List<Channel> { a, b } };
            ChannelSuite.SaveSuites(new List<ChannelSuite> { mine }, false);

            Assert.Equal(new[] { true, false }, Channel.GetAllChannels(false, mine).OrderBy(c => c.ID).Select(c => c.Enabled));

            mine.Channels = new List<Channel> { ChannelTests.Digital("Sat Film", 1703) };
            ChannelSuite more = new ChannelSuite { Name = "More", Channels = new List<Channel> { a } };
            Assert.True(ChannelSuite.SaveSuites(new List<ChannelSuite> { mine, more }, false));
            // The suites are numbered in list order: mine keeps 100 from its first save, and more
            // gets 101.
            Assert.Equal(new[] { 100, 101 }, new[] { mine.ID, more.ID });
            // A save without the complete-set flag adds members: a and b from the first save plus
            // Sat Film gives 3.
            Assert.Equal(3, Channel.GetAllChannels(false, mine).Count);
            // A suite whose Channels is null makes the save report false.
            Assert.False(ChannelSuite.SaveSuites(new List<ChannelSuite> { new ChannelSuite { Name = "No list" } }, false));
        }

        [Fact]
        public void CompleteSetReplacesCustomSuitesAndMembership()
        {
            Channel a = ChannelTests.Digital("Sat News", 1701);
            Channel b = ChannelTests.Digital("Sat Radio", 1702);
            ChannelSuite custom = new ChannelSuite { Name = "Mine", Channels = new List<Channel> { a, b } };
            ChannelSuite.SaveSuites(new List<ChannelSuite> { custom }, false);
            Assert.Equal(100, custom.ID);

            ChannelSuite replacement = new ChannelSuite { Name = "Yours", Channels = new List<Channel> { b } };
            // With the complete-set flag, Mine is dropped and Yours takes ID 100. Only b remains a
            // member, yet both channels still exist.
            ChannelSuite.SaveSuites(new List<ChannelSuite> { replacement, new ChannelSuite { ID = 1, Channels = null } }, true);

            Assert.Equal(new[] { "All Channels", "Yours" }, ChannelSuite.GetAllSuites().OrderBy(s => s.ID).Select(s => s.Name));
            Assert.Equal(new[] { b.ID }, Channel.GetAllChannels(false, ChannelSuite.GetSuiteByID(100)).Select(c => c.ID));
            Assert.Equal(2, Channel.GetAllChannels().Count);
        }
    }
}
