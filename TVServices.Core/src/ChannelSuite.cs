/*
 * Loads, looks up, creates and saves channel suites in the suites table, with each suite's channel
 * membership in a separate membership table. Every lookup goes through GetAllSuites, which reads
 * only ids and names, so a loaded suite's Channels stays null until a caller fills it; the four
 * fixed-name helpers set an empty list instead. GetSuiteByName can add a single suite with an id
 * counted from the suites below 100, while SaveSuites writes a whole list, numbering new suites
 * from 100 up and writing their membership. Each method takes its own connection from
 * DatabaseHelper and catches and logs its own errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;

namespace TVServices.Core
{
    /// <summary>
    /// A named group of channels stored as a row in privitiaSuites, with its membership held in
    /// privitiaSuiteSet.
    /// </summary>
    public class ChannelSuite
    {
        /// <summary>
        /// The suite whose channels a remote server lists through ExtendClient. The other ids fall
        /// into bands, where 1 is skipped on save and 100 and up are custom groups.
        /// </summary>
        public const int EXTEND_SUITE = -2;
        /// <summary>
        /// -1 marks a suite that has never been saved; SaveSuites inserts such a suite as new and
        /// then writes the assigned id back here.
        /// </summary>
        private int id = -1;
        private String name = "";
        /// <summary>
        /// Null for suites built by GetAllSuites, which never loads membership; SaveSuites reads it
        /// for every suite except id 1, so it must be set before saving.
        /// </summary>
        private List<Channel> channels;

        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public List<Channel> Channels
        {
            get { return channels; }
            set { channels = value; }
        }
        

        /// <summary>
        /// Runs one query over the whole suites table and builds a suite per row from its id and
        /// name columns only. On an error the suites read so far are still returned, so an empty or
        /// short list can mean either few rows or a failure, which only the log tells apart.
        /// </summary>
        public static List<ChannelSuite> GetAllSuites()
        {
            List<ChannelSuite> suites = new List<ChannelSuite>();
            DbConnection dbConnection = null;

            try
            { 
                dbConnection = DatabaseHelper.GetInstance().GetDatabaseConnection();

                DbCommand dbCommand = dbConnection.CreateCommand();
                String sql = "select * from privitiaSuites";
                dbCommand.CommandText = sql;

                DbDataReader dbReader = dbCommand.ExecuteReader();

                while (dbReader.Read())
                {
                    ChannelSuite suite = new ChannelSuite();
                    suite.id = dbReader.GetInt32(dbReader.GetOrdinal("id"));
                    suite.name = dbReader.GetString(dbReader.GetOrdinal("name"));
                    suites.Add(suite);
                }

                // The connection goes back to the pool only on success; if the reader throws, the
                // connection is closed instead, which also closes the reader.
                dbReader.Close();
                DatabaseHelper.GetInstance().FreeDatabaseConnection(dbConnection);
            }
            catch (Exception ex)
            {
                dbConnection?.Close();
                Logger.Error("Unexpected error loading channels: "+ex.ToString());
            }

            return suites;
        }

        /// <summary>
        /// Scans all suites for an exact, case-sensitive name match. When none matches and
        /// createIfNotFound is true, a new suite with an empty channel list is inserted at once,
        /// with its name also stored as its description, and returned with its new id; null comes
        /// back when nothing matches and nothing is created, or when the insert fails.
        /// </summary>
        public static ChannelSuite GetSuiteByName(String name, bool createIfNotFound)
        {
            ChannelSuite suite = null;
            // The new id starts at 2 and grows by one for each non-matching suite with an id below
            // 100, negatives included; for example stored suites -2, 2, 3 and 101 with no match
            // give 2 + 3 = 5.
            int nextSuiteId = 2;

            List<ChannelSuite> suites = ChannelSuite.GetAllSuites();
            foreach (ChannelSuite s in suites)
            {
                if (s.name == name)
                {
                    suite = s;
                    break;
                }
                else
                {
                    if (s.ID < 100)
                    {
                        nextSuiteId++;
                    }
                }
            }

            if (suite == null)
            {
                if (createIfNotFound)
                {
                    suite = new ChannelSuite();
                    suite.name = name;
                    suite.channels = new List<Channel>();

                    int autoID = nextSuiteId;
                    try
                    {
                        DatabaseHelper helper = DatabaseHelper.GetInstance();
                        DbConnection dbConnection = helper.GetDatabaseConnection();

                        DbCommand dbInsertCommand = dbConnection.CreateCommand();
                        dbInsertCommand.CommandText = "insert into privitiaSuites (id, name, last_channel_number, description) values (?,?,?,?)";
                        dbInsertCommand.Parameters.Add(helper.GetDatabaseParameter("@id", DbType.Int32));
                        dbInsertCommand.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                        dbInsertCommand.Parameters.Add(helper.GetDatabaseParameter("@last_channel_number", DbType.Int32));
                        dbInsertCommand.Parameters.Add(helper.GetDatabaseParameter("@description", DbType.String));

                        dbInsertCommand.Parameters[0].Value = autoID;
                        dbInsertCommand.Parameters[0].DbType = DbType.Int32;

                        dbInsertCommand.Parameters[1].Value = suite.name;
                        dbInsertCommand.Parameters[1].Size = suite.name.Length;
                        dbInsertCommand.Parameters[1].DbType = DbType.String;

                        // The channel count stored as last_channel_number is always 0 here, since
                        // the list was just created empty.
                        dbInsertCommand.Parameters[2].Value = suite.channels.Count;
                        dbInsertCommand.Parameters[2].DbType = DbType.Int32;

                        dbInsertCommand.Parameters[3].Value = suite.name;
                        dbInsertCommand.Parameters[3].Size = suite.name.Length;
                        dbInsertCommand.Parameters[3].DbType = DbType.String;

                        dbInsertCommand.ExecuteNonQuery();

                        suite.ID = autoID;

                        // The connection is closed and disposed rather than given back to the pool
                        // with FreeDatabaseConnection.
                        dbConnection.Close();
                        dbConnection.Dispose();

                        // temp hack to allow time for the background loop to wake up and notice this...
                        System.Threading.Thread.Sleep(2000);
                    }
                    catch (Exception ex)
                    {
                        // A failed insert returns null even though the suite object was already
                        // built, so a caller sees no suite at all.
                        suite = null;
                        Logger.Error("Unexpected error creating channel suite: " + ex.ToString());
                    }
                }
            }
            return suite;
        }


        /// <summary>
        /// Reloads the whole table on each call and returns the first suite with the given id, or
        /// null; as with every loaded suite, its Channels is null.
        /// </summary>
        public static ChannelSuite GetSuiteByID(int suiteID)
        {
            ChannelSuite suite = null;

            List<ChannelSuite> suites = ChannelSuite.GetAllSuites();
            foreach (ChannelSuite s in suites)
            {
                if (s.ID == suiteID)
                {
                    suite = s;
                    break;
                }
            }
            return suite;
        }

        /// <summary>
        /// Finds or creates the suite with this fixed name, then replaces its Channels with an
        /// empty list so a caller can add channels and pass it to SaveSuites. A call that has to
        /// create the suite also waits two seconds.
        /// </summary>
        public static ChannelSuite GetSuiteDigitalTV()
        {
            ChannelSuite suite = GetSuiteByName("Digital TV", true);
            suite.channels = new List<Channel>();

            return suite;
        }

        /// <summary>
        /// Works as GetSuiteDigitalTV, for the fixed digital radio name.
        /// </summary>
        public static ChannelSuite GetSuiteDigitalRadio()
        {
            ChannelSuite suite = GetSuiteByName("Digital Radio", true);
            suite.channels = new List<Channel>();

            return suite;
        }

        /// <summary>
        /// Works as GetSuiteDigitalTV, for the fixed analog TV name.
        /// </summary>
        public static ChannelSuite GetSuiteAnalogTV()
        {
            ChannelSuite suite = GetSuiteByName("Analog TV", true);
            suite.channels = new List<Channel>();

            return suite;
        }

        /// <summary>
        /// Works as GetSuiteDigitalTV, for the fixed FM radio name.
        /// </summary>
        public static ChannelSuite GetSuiteFMRadio()
        {
            ChannelSuite suite = GetSuiteByName("FM Radio", true);
            suite.channels = new List<Channel>();
            return suite;
        }


        /// <summary>
        /// When completeSet is true, custom suites (id 100 and up) are deleted first and each saved
        /// suite's membership is cleared before it is rewritten. Returns false when the save
        /// failed, which is logged.
        /// </summary>
        public static bool SaveSuites(List<ChannelSuite> suites, bool completeSet)
        {
            // Custom suites are deleted before the connection below is taken; if that deletion
            // fails it is only logged and the save carries on.
            if (completeSet)
            {
                DeleteCustomSuites();
            }
            DbConnection dbConnection = null;
            try
            {
                DatabaseHelper helper = DatabaseHelper.GetInstance();
                dbConnection = helper.GetDatabaseConnection();

                // New custom suites take the ids from 100, or after the highest one still saved,
                // in list order; on a complete save every custom suite is new, so their ids are
                // not stable between saves.
                int autoID = 100;
                DbCommand maxCommand = dbConnection.CreateCommand();
                maxCommand.CommandText = "select max(id) from privitiaSuites";
                // ExecuteScalar gives DBNull when the table is empty, leaving the start at 100.
                // With a highest stored id of 104 the first new suite gets 105; with a highest id
                // of 7, or after the custom suites were deleted, it gets 100.
                object maxID = maxCommand.ExecuteScalar();
                if (!Convert.IsDBNull(maxID))
                {
                    autoID = Math.Max(autoID, Convert.ToInt32(maxID) + 1);
                }
                foreach (ChannelSuite suite in suites)
                {
                    // A suite with id 1 is skipped completely: neither its row nor its membership
                    // is written.
                    if (suite.ID != 1)
                    {
                        // this is a new suite - insert into privitiaSuites
                        if (suite.ID == -1 || (completeSet && suite.ID >= 100))
                        {
                            DbCommand dbInsertCommand = dbConnection.CreateCommand();
                            dbInsertCommand.CommandText = "insert into privitiaSuites (id, name, last_channel_number, description) values (?,?,?,?)";
                            dbInsertCommand.Parameters.Add(helper.GetDatabaseParameter("@id", DbType.Int32));
                            dbInsertCommand.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                            dbInsertCommand.Parameters.Add(helper.GetDatabaseParameter("@last_channel_number", DbType.Int32));
                            dbInsertCommand.Parameters.Add(helper.GetDatabaseParameter("@description", DbType.String));

                            dbInsertCommand.Parameters[0].Value = autoID;
                            dbInsertCommand.Parameters[0].DbType = DbType.Int32;

                            dbInsertCommand.Parameters[1].Value = suite.name;
                            dbInsertCommand.Parameters[1].Size = suite.name.Length;
                            dbInsertCommand.Parameters[1].DbType = DbType.String;

                            dbInsertCommand.Parameters[2].Value = suite.channels.Count;
                            dbInsertCommand.Parameters[2].DbType = DbType.Int32;

                            dbInsertCommand.Parameters[3].Value = suite.name;
                            dbInsertCommand.Parameters[3].Size = suite.name.Length;
                            dbInsertCommand.Parameters[3].DbType = DbType.String;

                            dbInsertCommand.ExecuteNonQuery();

                            // The caller's suite object takes the new id, so the membership rows
                            // below and the caller's own list both use it.
                            suite.ID = autoID;
                            autoID++;
                        }
                        // if bulk updates clear down all existing channels in this suite
                        if (completeSet)
                        {
                            DbCommand deleteOldSuites = dbConnection.CreateCommand();
                            // Without completeSet nothing is deleted, so the rows inserted below
                            // are added to whatever membership the suite already has.
                            deleteOldSuites.CommandText = "delete from privitiaSuiteSet where suite_id=" + suite.ID;
                            deleteOldSuites.ExecuteNonQuery();
                        }
                        // now save the channels for this suite
                        DbCommand dbChanSuiteCommand = dbConnection.CreateCommand();
                        dbChanSuiteCommand.CommandText = "insert into privitiaSuiteSet (suite_id, channel_id, enabled_flag) values (?, ?, ?)";
                        dbChanSuiteCommand.Parameters.Add(helper.GetDatabaseParameter("@suite_id", DbType.Int32));
                        dbChanSuiteCommand.Parameters.Add(helper.GetDatabaseParameter("@channel_id", DbType.Int32));
                        dbChanSuiteCommand.Parameters.Add(helper.GetDatabaseParameter("@enabled_flag", DbType.Boolean));
                        // The command is prepared once per suite and reused for each of its
                        // channels, with only the parameter values changing per row.
                        dbChanSuiteCommand.Prepare();

                        foreach (Channel channel in suite.channels)
                        {
                            dbChanSuiteCommand.Parameters[0].Value = suite.ID;
                            dbChanSuiteCommand.Parameters[0].DbType = DbType.Int32;

                            dbChanSuiteCommand.Parameters[1].Value = channel.ID;
                            dbChanSuiteCommand.Parameters[1].DbType = DbType.Int32;

                            // The enabled flag is stored in each membership row, taken from the
                            // Channel object at save time.
                            dbChanSuiteCommand.Parameters[2].Value = channel.Enabled;
                            dbChanSuiteCommand.Parameters[2].DbType = DbType.Boolean;
                            
                            dbChanSuiteCommand.ExecuteNonQuery();
                        }
                    }
                }
                // On success the connection is closed and disposed, not returned to the pool.
                dbConnection.Close();
                dbConnection.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                // No transaction is used, so suites and rows inserted before the failure stay in
                // the database, and suites already renumbered keep their new ids in memory.
                dbConnection?.Close();
                Logger.Error("Unexpected error saving channel suite: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Removes every suite with an id above 99 and all membership rows of such suites, using
        /// its own connection; errors are logged and swallowed, so the caller cannot tell a failed
        /// delete from a finished one.
        /// </summary>
        private static void DeleteCustomSuites()
        {
            try
            {

                DatabaseHelper helper = DatabaseHelper.GetInstance();
                DbConnection dbConnection = helper.GetDatabaseConnection();

                DbCommand dbCommand = dbConnection.CreateCommand();
                // Suites are deleted before their membership rows, so a failure between the two
                // commands leaves membership rows with no suite.
                dbCommand.CommandText = "delete from privitiaSuites where id > 99";
                dbCommand.ExecuteNonQuery();

                DbCommand dbSuitesCommand = dbConnection.CreateCommand();
                dbSuitesCommand.CommandText = "delete from privitiaSuiteSet where suite_id > 99";
                dbSuitesCommand.ExecuteNonQuery();
            
                dbConnection.Close();
                dbConnection.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error deleting custom: " + ex.ToString());
            }
        }
    }
}
