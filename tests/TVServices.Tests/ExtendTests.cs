using System;
using System.IO;
using System.Linq;
using System.Net;
using TVServices.Core;
using Xunit;

namespace TVServices.Tests
{
    public class ExtendTests : IDisposable
    {
        static readonly string channelFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "channels.xml");
        ExtendServer.Server server;

        void Serve(int port, string file)
        {
            server = new ExtendServer.Server(port, file);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        [Fact]
        public void RemoteSuiteListsTheServersChannels()
        {
            Serve(18089, channelFile);

            Channel c = Channel.GetAllChannels(false, new ChannelSuite { ID = ChannelSuite.EXTEND_SUITE, Name = "Extend" })[1];

            // The expected ID 100008 goes with channel_id=8 in the stream address checked below.
            Assert.Equal(new object[] { 100008, "Remote Radio", 2, 2, "Extend", true }, new object[] { c.ID, c.PreferredName, c.PreferredNumber, c.ServiceType, c.SourceType, c.Enabled });
            Assert.Equal("HTTP://127.0.0.1:18089/service/services?method=channel.stream&profile=NATIVE&channel_id=8&sid=0000", c.Provider);
            byte[] stream = new WebClient().DownloadData(c.Provider.Replace("HTTP://", "http://"));
            Assert.Equal(0x47, stream[188]);
        }

        [Fact]
        public void UnconfiguredSuiteNameIsTheHost()
        {
            Serve(18090, channelFile);

            // The suite name holds the server's host and port in brackets, and the three channels
            // of the file are expected back.
            Assert.Equal(new[] { "Remote News", "Remote Radio", "Remote Film" },
                Channel.GetAllChannels(false, new ChannelSuite { ID = -2, Name = "[127.0.0.1:18090]" }).Select(c => c.PreferredName));
        }

        [Fact]
        public void FailedAnswerGivesNoChannels()
        {
            Serve(18089, channelFile + ".missing");

            Assert.Empty(Channel.GetAllChannels(false, new ChannelSuite { ID = -2, Name = "Extend" }));
            Assert.Contains("stat=\"fail\"", new WebClient().DownloadString("http://127.0.0.1:18089/service/services?method=channel.stream&channel_id=7"));
        }
    }
}
