/*
 * Tests the settings singleton read from the TV_DATA_DIR folder, saving of changed values, the
 * country name, the log file and the upgrade of an older schema. It also checks which registry key
 * the database connection is found under. That last check runs in a separate AppDomain, so
 * DatabaseHelper's first use happens anew against a private registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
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
            // The data directory is TV_DATA_DIR with a trailing backslash.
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
                // A path missing from the file is kept in memory but not written by Save; an
                // existing path is written.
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
                // Restores the recording folder the other tests read.
                settings.SetSetting("/Settings/RecordingDirectory", recordings);
                settings.Save();
            }
        }

        [Fact]
        public void CountryNameComesFromTheUsersNation()
        {
            // A known nation number gives its name; an unknown one or an unset variable gives
            // "other". The variable is left unset.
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
            // FileShare.ReadWrite lets the file be read while the logger may still hold it open
            // for writing.
            using (FileStream fs = new FileStream(data + "/logs/log.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs))
            {
                log = reader.ReadToEnd();
            }
            // The GUID makes the marker unique, so Single finds exactly one line, and that line
            // must carry the [ERROR][ prefix.
            Assert.Contains("[ERROR][", log.Split('\n').Single(l => l.Contains(marker)));
        }

        [Fact]
        public void RequiredUpdatesAddWhatAnOlderDatabaseLacks()
        {
            ChannelTests.ClearChannels();
            // Two analogue rows with tuner_format 3 and 0 end up with use_blaster 1 and 0.
            Db.Scalar("insert into privitiaServiceAnalogue (id, parent_id, tuner_format) values (1, 1, 3), (2, 2, 0)");
            Db.Scalar("alter table privitiaServiceAnalogue drop column use_blaster, drop column audio_input");
            Db.Scalar("alter table privitiaChannels drop column epg_source");
            Db.Scalar("drop table privitiaRatingRegion, privitiaRatingDimension, privitiaRatingDimensionValues");

            // The check reports true on both runs, including on the already updated database. The
            // dropped rating tables come back empty, and channels get "default" as epg_source.
            Assert.True(DatabaseHelper.GetInstance().CheckForRequiredUpdates());
            Assert.True(DatabaseHelper.GetInstance().CheckForRequiredUpdates());

            Assert.Equal("1,0", Db.Scalar("select group_concat(use_blaster order by id) from privitiaServiceAnalogue"));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select sum(audio_input) from privitiaServiceAnalogue")));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from privitiaRatingDimensionValues")));
            Assert.Equal("default", ChannelTests.Digital("Sat News", 1701).EpgSource);
            Assert.Equal("default", Channel.GetAllChannels().Single().EpgSource);
        }

        [Fact]
        public void DatabaseKeyIsReadFromTheThirtyTwoBitViewAndMayBeMissing()
        {
            // With the key only under the Wow6432Node path the connection opens. With no key,
            // GetDatabaseConnection returns null.
            Assert.Equal("Open", ConnectInFreshProcessState(@"Software\Wow6432Node\ODBC\ODBC.ini\PRIVITIA_mdb"));
            Assert.Equal("none", ConnectInFreshProcessState(null));
        }

        /// <summary>Runs DatabaseHelper's first use in a new app domain whose registry holds the
        /// test database's key under the given path only, or no key at all.</summary>
        static string ConnectInFreshProcessState(string keyPath)
        {
            // The real key's values are copied so that the key written in the new domain holds the
            // same values.
            RegistryKey real = Registry.LocalMachine.OpenSubKey(@"Software\ODBC\ODBC.ini\PRIVITIA_mdb");
            string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string before = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            // Mono keeps its registry under MONO_REGISTRY_PATH. Pointing it at a new temporary
            // folder before the domain exists leaves only what Connect writes.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            AppDomain domain = AppDomain.CreateDomain("registry", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The key path, null meaning none, and each value cross into the domain through
                // SetData.
                domain.SetData("key", keyPath);
                foreach (string name in FreshDomain.ValueNames)
                {
                    domain.SetData(name, real.GetValue(name));
                }
                // Connect runs inside the domain, where DatabaseHelper's singleton is not yet
                // built, and leaves its answer under "result".
                domain.DoCallBack(FreshDomain.Connect);
                return (string)domain.GetData("result");
            }
            finally
            {
                // The domain is unloaded before the variable is restored and the temporary folder
                // deleted.
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", before);
                Directory.Delete(registry, true);
            }
        }

        /// <summary>Apart from the test class, whose static settings need the registry.</summary>
        static class FreshDomain
        {
            public static readonly string[] ValueNames = { "DBQ", "ProviderFactory", "ConnectionString" };

            public static void Connect()
            {
                AppDomain domain = AppDomain.CurrentDomain;
                // A null path writes no key, so the connection is looked for with the registry
                // empty.
                if (domain.GetData("key") != null)
                {
                    RegistryKey key = Registry.LocalMachine.CreateSubKey((string)domain.GetData("key"));
                    foreach (string name in ValueNames)
                    {
                        key.SetValue(name, domain.GetData(name));
                    }
                    key.Close();
                }
                System.Data.Common.DbConnection conn = DatabaseHelper.GetInstance().GetDatabaseConnection();
                // The result is "none" for no connection, otherwise the name of its State.
                domain.SetData("result", conn == null ? "none" : conn.State.ToString());
            }
        }
    }
}
