/*
 * Test base: each construction empties the board, device, source and recording tables and the
 * channels, then saves five channels, reloads each and keeps them for subclasses. Field reads
 * private state by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using TVServices.Core;
using WinTVPublic;
using Xunit;

namespace TVServices.Tests
{
    /// <summary>
    /// A fresh channel database with the boards that broadcast.xml lists and a few of its channels.
    /// </summary>
    public class PublicLayer
    {
        protected readonly ServiceFactory factory = ServiceFactory.GetInstance();
        protected readonly Channel newsOne, radioOne, satNews, channel3, offAir;

        public PublicLayer()
        {
            Db.Clear("hcwBoards", "hcwDevices", "hcwDeviceSources", "hcwSatelliteSources", "privitiaScheduledRecording", "privitiaRecurringRecording");
            ChannelTests.ClearChannels();
            new ServiceFactory();
            newsOne = Save(new Channel { PreferredName = "News One", SourceType = "DVB-T", Frequency = 498000, SID = 4164, ServiceType = 1 }, 101, 2, 102, 3, 103, 3, 105, 6);
            radioOne = Save(new Channel { PreferredName = "Radio One", SourceType = "DVB-T", Frequency = 498000, SID = 4228, ServiceType = 2 }, 201, 3);
            satNews = Save(new Channel { PreferredName = "Sat News", SourceType = "DVB-S", Frequency = 11034000, Polarization = 2, SID = 1701, ServiceType = 1 });
            channel3 = Save(new Channel { PreferredName = "Channel 3", SourceType = "Analog", ChannelNumber = 3 });
            offAir = Save(new Channel { PreferredName = "Nothing", SourceType = "DVB-T", Frequency = 666000, SID = 1 });
        }

        static Channel Save(Channel channel, params int[] pids)
        {
            // The params array is read as pairs, each pair becoming one Channel.PID in order. With
            // no pairs the channel gets none.
            for (int i = 0; i < pids.Length; i += 2)
            {
                channel.AddPID(new Channel.PID(pids[i], pids[i + 1]));
            }
            channel.Save();
            // Returns the channel reloaded by its ID, so tests see stored values rather than the
            // object they built.
            return Channel.GetChannelByOID(channel.ID);
        }

        public static object Field(object o, string name)
        {
            // Type.GetField does not return private fields declared on base types, so the loop
            // walks up from the runtime type. If no type declares the name, it throws
            // MissingFieldException.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }
    }
}
