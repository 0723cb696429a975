using System;
using System.IO;
using System.Linq;
using System.Xml;
using TVServices.Core;
using Xunit;

namespace TVServices.Tests
{
    public class SettingsTests
    {
        static readonly SystemSettings settings = SystemSettings.GetInstance();
        static readonly string data = Environment.GetEnvironmentVariable("TV_DATA_DIR");

        [Fact]
        public void SettingsAreReadFromTheDataFolder()
        {
            Assert.Equal(data + "\\", settings.GetDataDirectory());
            Assert.Equal(data + "/Recordings", settings.GetSetting("/Settings/RecordingDirectory"));
            Assert.Equal("fallback", settings.GetSetting("/Settings/Missing", "fallback"));
            Assert.Equal("Extend", settings.GetSettingNode("/Settings/RemoteTVSources/Source").Attributes["name"].Value);
            Assert.Single(settings.GetSettings("/Settings/RemoteTVSources/Source").Cast<XmlNode>());
            Assert.True(File.Exists(settings.GetInstallDirectory() + "TVServices.Core.dll"));
        }

        [Fact]
        public void SetSettingIsSavedIntoTheFile()
        {
            string recordings = settings.GetSetting("/Settings/RecordingDirectory");
            try
            {
                settings.SetSetting("/Settings/RecordingDirectory", "/tmp/elsewhere");
                settings.SetSetting("/Settings/NotThere", "cached");
                settings.Save();

                XmlDocument file = new XmlDocument();
                file.Load(data + "/settings.xml");
                Assert.Equal("/tmp/elsewhere", file.SelectSingleNode("/Settings/RecordingDirectory").InnerText);
                Assert.Null(file.SelectSingleNode("/Settings/NotThere"));
                Assert.Equal("cached", settings.GetSetting("/Settings/NotThere"));
            }
            finally
            {
                settings.SetSetting("/Settings/RecordingDirectory", recordings);
                settings.Save();
            }
        }

        [Fact]
        public void CountryNameComesFromTheUsersNation()
        {
            Environment.SetEnvironmentVariable("USER_GEO_NATION", "242");
            Assert.Equal("United Kingdom", settings.GetCountryName());
            Environment.SetEnvironmentVariable("USER_GEO_NATION", "1");
            Assert.Equal("other", settings.GetCountryName());
            Environment.SetEnvironmentVariable("USER_GEO_NATION", null);
            Assert.Equal("other", settings.GetCountryName());
        }

        [Fact]
        public void LoggerWritesIntoTheLogFile()
        {
            string marker = "marker " + Guid.NewGuid();
            Logger.Error(marker);

            string log;
            using (FileStream fs = new FileStream(data + "/logs/log.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs))
            {
                log = reader.ReadToEnd();
            }
            Assert.Contains("[ERROR][", log.Split('\n').Single(l => l.Contains(marker)));
        }

        [Fact]
        public void RequiredUpdatesAddWhatAnOlderDatabaseLacks()
        {
            ChannelTests.ClearChannels();
            Db.Scalar("insert into privitiaServiceAnalogue (id, parent_id, tuner_format) values (1, 1, 3), (2, 2, 0)");
            Db.Scalar("alter table privitiaServiceAnalogue drop column use_blaster, drop column audio_input");
            Db.Scalar("alter table privitiaChannels drop column epg_source");
            Db.Scalar("drop table privitiaRatingRegion, privitiaRatingDimension, privitiaRatingDimensionValues");

            Assert.True(DatabaseHelper.GetInstance().CheckForRequiredUpdates());
            Assert.True(DatabaseHelper.GetInstance().CheckForRequiredUpdates());

            Assert.Equal("1,0", Db.Scalar("select group_concat(use_blaster order by id) from privitiaServiceAnalogue"));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select sum(audio_input) from privitiaServiceAnalogue")));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaRatingDimensionValues")));
            Assert.Equal("default", ChannelTests.Digital("Sat News", 1701).EpgSource);
            Assert.Equal("default", Channel.GetAllChannels().Single().EpgSource);
        }
    }
}
