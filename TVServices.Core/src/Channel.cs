/*
 * Stores one TV channel as rows in a group of privitia database tables and reads it back. A
 * Channel holds tuning and display fields in memory. Save either inserts a service row, a channel
 * row, a suite row, an optional board link and an analogue or digital detail row, or updates a few
 * columns of a channel that already exists. Delete and DeleteList remove a channel's rows, child
 * tables first. The static GetAllChannels overloads run one joined query filtered by suite and
 * enabled state, then a second pass over the analogue table fills the analogue-only fields. PIDs
 * are loaded lazily by service id, and the _C methods pass values to native callers, some as
 * BSTRs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TVServices.Core
{
    /// <summary>
    /// Fields live only in memory until Save or Delete runs. An id of 0 marks a channel that has no
    /// database row yet. serviceID links the channel to its privitiaServices row, and the detail,
    /// PID and channel rows all point at that row.
    /// </summary>
    public class Channel :IChannel
    {
        /// <summary>
        /// A packet id and stream type pair, stored in privitiaServicePids against the service id.
        /// </summary>
        public class PID
        {
            /// <summary>
            /// Packet id value. Save sends it to the database as a 16-bit parameter.
            /// </summary>
            public int pid;
            /// <summary>
            /// Stream type value, also sent as a 16-bit parameter.
            /// </summary>
            public int streamType;
            public PID(int pid, int streamType)
            {
                this.pid = pid;
                this.streamType = streamType;
            }
        }




        /// <summary>
        /// Database id of the privitiaChannels row. It stays 0 until Save inserts the row. Save,
        /// Save(Board), Delete and DeleteList all branch on whether it is 0.
        /// </summary>
        private int id = 0;
        /// <summary>
        /// Id of the privitiaServices row. PID, digital and analogue rows refer to it through
        /// parent_id, and channel rows through service_id. This is a different value from sid,
        /// which is the service id stored inside privitiaServiceDigital.
        /// </summary>
        private int serviceID = 0;
        private int sid = 0;
        private int tsid = 0;
        private int onid = 0;
        private int country = 0;
        private int broadcastSource = 0;
        private int tunerFormat = 0;
        private int videoFormat = 0;
        private string description;
        private string preferredName;
        private string sourceType;
        /// <summary>
        /// Written to privitiaServices.auxiliary_data as text and parsed back with the invariant
        /// culture, so a value that fails to parse comes back as 0.
        /// </summary>
        private int serviceType = 0;
        /// <summary>
        /// Zero on a new channel makes Save pick the next number after the current maximum.
        /// </summary>
        private int preferredNumber = 0;
        private int lcn = 0;
        private bool enabled = false;
        private bool encrypted = false;
        private bool useBlaster = false;
        private int frequency;
        private int offset;
        private int symbolRate;
        private int channelNumber = 0;
        private int polarization = 0;
        private int innerFEC = 0;
        private int lnbID = 0;
        private int pilot = 0;
        private int rollOff = 0;
        private int modulation = 0;
        private int audioInput = 0;
        Board impliedMapping = null;
        /// <summary>
        /// Keeps this value when GetAllChannels cannot read the epg_source column.
        /// </summary>
        private string epgSource = "default";
        /// <summary>
        /// Starts as an empty string because Save reads its Length when it inserts a digital
        /// service.
        /// </summary>
        private string provider = "";
        /// <summary>
        /// Null means not loaded yet. The PIDs getter and AddPID each create the list on first use.
        /// </summary>
        private List<PID> pids;

        /// <summary>
        /// Get the PIDs of this channel
        /// </summary>
        public List<PID> PIDs
        {
            get
            {
                // The list is loaded only once. After it exists, later reads return it unchanged,
                // even if it stayed empty because the query failed. If AddPID runs first, the list
                // is already non-null and the database is never read.
                if (pids == null)
                {
                    pids = new List<PID>();
                    try
                    {

                        DbConnection dbConnection = DatabaseHelper.GetInstance().GetDatabaseConnection();

                        DbCommand dbCommand = dbConnection.CreateCommand();

                        // Rows are keyed by the service row id, not the channel id, so a channel
                        // whose serviceID is still 0 gets no rows.
                        dbCommand.CommandText = "select * from privitiaServicePids where parent_id=" + this.serviceID;

                        DbDataReader existingRow = dbCommand.ExecuteReader();

                        while (existingRow.Read())
                        {
                            int pid = existingRow.GetInt32(existingRow.GetOrdinal("pid"));
                            int streamType = existingRow.GetInt32(existingRow.GetOrdinal("stream_type"));
                            pids.Add(new PID(pid, streamType));
                        }

                        existingRow.Close();

                        DatabaseHelper.GetInstance().FreeDatabaseConnection(dbConnection);

                    }
                    catch (Exception e)
                    {
                        // After a failure, the rows read so far stay in the list and are returned,
                        // and no reload is attempted on later reads.
                        Logger.Error("Unexpected error loading channel PIDs: " + e.ToString());
                    }
                }
                return pids;
            }
        }

        /// <summary>
        /// Add a pid to this channel.  If you do not add any pids, it will be
        /// assumed that the pids need to be determined automaticlly.
        /// </summary>
        /// <param name="pid"></param>
        public void AddPID(PID pid)
        {
            // Adding a PID does not load the stored ones first. For a saved channel, calling this
            // before reading PIDs makes the getter return only the added entries. For a new
            // channel, Save writes these entries as privitiaServicePids rows.
            if (pids == null)
            {
                pids = new List<PID>();
            }

            pids.Add(pid);
        }
        

        /// <summary>
        /// Get or set the id attribute for this channel
        /// </summary>
        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Get/set the implied mapping for this channel.  The channel, if saved, will
        /// automatically be marked as a tuning channel for the input, and when tuned
        /// will automatically tune the proper board
        /// </summary>
        public Board ImpliedMapping
        {
            // Save() uses this board only while id is 0. Save(Board) clears it after the board
            // link row has been inserted.
            get { return impliedMapping; }
            set { impliedMapping = value; }
        }

        /// <summary>
        /// Get or set the channel FEC (modulation type in some countries)
        /// </summary>
        public int FEC
        {
            // Stored in the fec column of privitiaServiceDigital and read back there as a 16-bit
            // value.
            get { return innerFEC; }
            set { innerFEC = value; }
        }

        /// <summary>
        /// Obtain or set the satelite LNB being used by this channel, if it 
        /// corresponds to a satelite source. 0 means no LNB, positive int is
        /// database id of the corresponding privitiaSatelliteSource entry
        /// </summary>
        public int LNBID
        {
            get { return lnbID; }
            set { lnbID = value; }
        }

        /// <summary>
        /// Get or set the audio input for this channel for analog channels
        /// </summary>
        public int AudioInput
        {
            // Read back only for channels without a digital row, from
            // privitiaServiceAnalogue.parent_id matching the service row id.
            get { return audioInput; }
            set { audioInput = value; }
        }

        /// <summary>
        /// Get or set teh service id
        /// </summary>
        public int SID
        {
            // Written to privitiaServiceDigital.service_id. This is not the same value as
            // serviceID, which is the row id of privitiaServices.
            get { return sid; }
            set { sid = value; }
        }

        /// <summary>
        /// Get or set the transport id
        /// </summary>
        public int TSID
        {
            get { return tsid; }
            set { tsid = value; }
        }

        /// <summary>
        /// get or set the original network id
        /// </summary>
        public int ONID
        {
            get { return onid; }
            set { onid = value; }
        }

        /// <summary>
        /// Get or set the preferred number
        /// </summary>
        public int PreferredNumber
        {
            // Zero before a new channel's first save makes Save choose max(preferred_number)+1.
            // GetAllChannels orders its results by this value.
            get { return preferredNumber; }
            set { preferredNumber = value; }
        }

        /// <summary>
        /// Get or set the lcn
        /// </summary>
        public int LCN
        {
            get { return lcn; }
            set { lcn = value; }
        }

        /// <summary>
        /// Get or set the service type
        /// </summary>
        public int ServiceType
        {
            get { return serviceType; }
            set { serviceType = value; }
        }

        /// <summary>
        /// Get or set the frequency
        /// </summary>
        public int Frequency
        {
            // Saved as freq_actual when the channel is inserted. For an existing channel, only FM
            // channels update it.
            get { return frequency; }
            set { frequency = value; }
        }

        /// <summary>
        /// Get or set the offset
        /// </summary>
        public int Offset
        {
            // Saved as freq_nominal both when the channel is inserted and on every update.
            get { return offset; }
            set { offset = value; }
        }

        /// <summary>
        /// Get or set the symbol rate
        /// </summary>
        public int SymbolRate
        {
            get { return symbolRate; }
            set { symbolRate = value; }
        }


        /// <summary>
        /// Get/set the polarization
        /// </summary>
        public int Polarization
        {
            // Written with a byte parameter and read back with GetByte.
            get { return polarization; }
            set { polarization = value; }
        }

        /// <summary>
        /// Get or set the modulaton
        /// </summary>
        public int Modulation
        {
            get { return modulation; }
            set { modulation = value; }
        }

        /// <summary>
        /// Get or set the pilot
        /// </summary>
        public int Pilot
        {
            get { return pilot; }
            set { pilot = value; }
        }

        /// <summary>
        /// Get or set the roll off
        /// </summary>
        public int RollOff
        {
            get { return rollOff; }
            set { rollOff = value; }
        }

        
        /// <summary>
        /// Get or set the channel number as broadcast
        /// </summary>
        public int ChannelNumber
        {
            // Saved to privitiaServices.channel and read back as a 16-bit value.
            get { return channelNumber; }
            set { channelNumber = value; }
        }

        

        

        /// <summary>
        /// Get or set the content provider
        /// </summary>
        public string Provider
        {
            // Must not be null when a new digital channel is saved, because its Length sets the
            // parameter size.
            get { return provider; }
            set { provider = value; }
        }

        /// <summary>
        /// Get or set the source type
        /// </summary>
        public string SourceType
        {
            // Decides how Save stores a new channel. Analog, S-Video, Composite, Component and
            // HDMI names go to privitiaServiceAnalogue, and every other name goes to
            // privitiaServiceDigital. GetAllChannels rebuilds this value from the stored friendly
            // name.
            get { return sourceType; }
            set { sourceType = value; }
        }

        /// <summary>
        /// Get or set the epg source
        /// </summary>
        public string EpgSource
        {
            // Written on insert and on update. Read back inside a try, so a failed read keeps the
            // default.
            get { return epgSource; }
            set { epgSource = value; }
        }

        /// <summary>
        /// Get or set the country
        /// </summary>
        public int Country
        {
            get { return country; }
            set { country = value; }
        }

        /// <summary>
        /// Get or set the broacast source
        /// </summary>
        public int BroadcastSource
        {
            get { return broadcastSource; }
            set { broadcastSource = value; }
        }

        /// <summary>
        /// get or set the tuner format
        /// </summary>
        public int TunerFormat
        {
            get { return tunerFormat; }
            set { tunerFormat = value; }
        }

        /// <summary>
        /// Get or set the video format
        /// </summary>
        public int VideoFormat
        {
            get { return videoFormat; }
            set { videoFormat = value; }
        }

        /// <summary>
        /// Get or set the preferred name of the channel
        /// </summary>
        public string PreferredName
        {
            get { return preferredName; }
            set { preferredName = value; }
        }

        /// <summary>
        /// Get or set the description
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Get or set whether the channel is enabled
        /// </summary>
        public bool Enabled
        {
            // Stored per suite in privitiaSuiteSet.enabled_flag. Save writes it only for suite 1
            // and only for existing channels, because a new channel's suite row is inserted
            // without the flag.
            get { return enabled; }
            set { enabled = value; }
        }

        /// <summary>
        /// Get/set whether the channel is encrypted or not
        /// </summary>
        public bool Encrypted
        {
            get { return encrypted; }
            set { encrypted = value; }
        }

        /// <summary>
        /// Should the channel be able to use an equipment blaster for tuning requests
        /// </summary>
        public bool UseBlaster
        {
            // When set, a new analogue channel stores its preferred number in video_format and 1
            // in use_blaster.
            get { return useBlaster; }
            set { useBlaster = value; }
        }


        /// <summary>
        /// Delete the current channel
        /// </summary>
        public void Delete()
        {
            // Removes the channel's rows with child tables first and the privitiaServices row
            // last. A channel with id 0 is skipped. Deletes keyed by service id reach every
            // channel that shares that service, while the board link and the first suite delete
            // match only this channel's id. Errors are logged, not thrown.
            try
            {
                if (id != 0)
                {
                    DbConnection dbConnection = DatabaseHelper.GetInstance().GetDatabaseConnection();

                    DbCommand dbCommand = dbConnection.CreateCommand();

                    dbCommand.CommandText = "delete from privitiaServicePids where parent_id = " + serviceID;
                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();
                    dbCommand.CommandText = "delete from privitiaSuiteSet where channel_id = " + id;
                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();
                    dbCommand.CommandText = "delete from privitiaServiceDigital where parent_id = " + serviceID;
                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();
                    dbCommand.CommandText = "delete from privitiaServiceAnalogue where parent_id = " + serviceID;
                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();
                    dbCommand.CommandText = "delete from privitiaBoardChannels where channel_id = " + id;
                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();
                    // Deletes every channel row that points at this service, not only this
                    // channel's row.
                    dbCommand.CommandText = "delete from privitiaChannels where service_id = " + serviceID;
                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();
                    // Run after the channels are gone, so it also clears the suite rows of the
                    // channels that shared this service, and of any channel that no longer exists.
                    dbCommand.CommandText = "delete from privitiaSuiteSet where channel_id not in (select id from privitiaChannels)";
                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();
                    dbCommand.CommandText = "delete from privitiaServices where id = " + serviceID;
                    dbCommand.ExecuteNonQuery();

                    DatabaseHelper.GetInstance().FreeDatabaseConnection(dbConnection);
                }

            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error deleting channel: " + e.ToString());
            }

        }


        /// <summary>
        /// Save changes made to a channel
        /// </summary>
        public void Save()
        {
            // A new channel with an implied board is saved and linked in one call. Any other
            // channel is saved without a board link. Once saved, id is nonzero, so later calls
            // take the update path even if impliedMapping is still set.
            if (id == 0 && impliedMapping != null)
            {
                Save(impliedMapping);
                return;
            }

            Save(null);
        }

        /// <summary>
        /// Links this channel to a board only if the pair is not already in privitiaBoardChannels,
        /// so calling it again adds no duplicate. The channel should already have its database id.
        /// </summary>
        public void CreateMapping(Board board)
        {
            // Counts and then inserts on the same connection. A null count is treated as 0. Insert
            // errors are logged at error level, and any other failure at debug level.
            try
            {
                DatabaseHelper db = DatabaseHelper.GetInstance();

                DbConnection dbConnection = db.GetDatabaseConnection();

                DbCommand dbCommand = dbConnection.CreateCommand();

                dbCommand.CommandText = "select count(*) from privitiaBoardChannels where channel_id=" + id + " and board_id=" + board.BoardID;

                object countResult = dbCommand.ExecuteScalar();
                int count = 0;
                if (!Convert.IsDBNull(countResult))
                {
                    count = Convert.ToInt32(countResult);
                }
                dbCommand.Dispose();

                if (count == 0)
                {
                    try
                    {
                        DbCommand insertMapping = dbConnection.CreateCommand();

                        insertMapping.CommandText = "insert into privitiaBoardChannels (board_id, channel_id) values (" + board.BoardID + ", " + id + ")";

                        insertMapping.ExecuteNonQuery();

                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unexpected error saving privitiaBoardChannels relationship: " + e.ToString());
                    }

                }

                DatabaseHelper.GetInstance().FreeDatabaseConnection(dbConnection);


            }
            catch (Exception e)
            {

                Logger.Debug("Unexpected error creating channel mapping: " + e.ToString());
            }
        }

 

        /// <summary>
        /// Save any changes made to the current object
        /// </summary>
        public void Save(Board board)
        {

            // Channels with an id above 100000 are never written. The call returns without
            // touching the database.
            if (id > 100000)
            {
                return;
            }

            // Recorded before id changes, so the catch block knows whether the rows it added must
            // be removed.
            bool newChannel = (id == 0);
            DbConnection dbConnection = null;
            try
            {
                DatabaseHelper db = DatabaseHelper.GetInstance();

                dbConnection = db.GetDatabaseConnection();

                DbCommand dbCommand;

                if (id == 0)
                {
                    /*
                     * We need to create a new channel
                     */

                    if (preferredNumber == 0)
                    {
                        // Uses the current maximum plus one. With an empty table the number is 1,
                        // or 0 for a Composite source. For example, a highest number of 12 gives
                        // 13 for every source type, Composite included.
                        dbCommand = dbConnection.CreateCommand();

                        dbCommand.CommandText = "select max(preferred_number) from privitiaChannels";

                        object next = dbCommand.ExecuteScalar();
                        preferredNumber = 1;

                        if (sourceType == "Composite")
                        {
                            preferredNumber = 0;
                        }

                        if (!Convert.IsDBNull(next))
                        {
                            preferredNumber = Convert.ToInt32(next) + 1;
                        }

                        dbCommand.Dispose();

                    }


                    dbCommand = dbConnection.CreateCommand();
                    // serviceType goes into the SQL text as a quoted literal. The other seven
                    // values go through the ? parameters, in the same order as they are added
                    // below.
                    dbCommand.CommandText = @"insert into privitiaServices (source_friendly_name, service_type, freq_actual, freq_nominal, country, channel, auxiliary_data, last_used) values (?, ?, ?, ?, ?, ?, '" + serviceType + "', ?)";

                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@source_friendly_name", DbType.String));
                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@service_type", DbType.String));
                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@freq_actual", DbType.Int32));
                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@freq_nominal", DbType.Int32));
                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@country", DbType.Int32));
                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@channel", DbType.Int32));
                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@last_used", DbType.DateTime));

                    DateTime now = DateTime.Now;

                    // The friendly name is the source type plus " Source", for example "DVB-T
                    // Source". GetAllChannels maps that name back to "DVB-T" by substring search.
                    dbCommand.Parameters[0].Value = sourceType + " Source";
                    dbCommand.Parameters[0].DbType = DbType.String;

                    dbCommand.Parameters[1].Value = sourceType ?? "";
                    dbCommand.Parameters[1].DbType = DbType.String;

                    dbCommand.Parameters[2].Value = frequency;
                    dbCommand.Parameters[2].DbType = DbType.Int32;

                    dbCommand.Parameters[3].Value = offset;
                    dbCommand.Parameters[3].DbType = DbType.Int32;

                    dbCommand.Parameters[4].Value = country;
                    dbCommand.Parameters[4].DbType = DbType.Int32;

                    dbCommand.Parameters[5].Value = channelNumber;
                    dbCommand.Parameters[5].DbType = DbType.Int32;

                    // Drops the fraction of a second, so the stored time has whole seconds only.
                    // The same truncation is repeated for every last_used value below.
                    dbCommand.Parameters[6].Value = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    dbCommand.Parameters[6].DbType = DbType.DateTime;

                    dbCommand.ExecuteNonQuery();

                    DbCommand identityCommand = dbConnection.CreateCommand();
                    // Returns the last identity generated on this connection. It must run straight
                    // after each insert, and it is reused below to get the channel row id.
                    identityCommand.CommandText = "select @@identity";

                    object newID = identityCommand.ExecuteScalar();

                    // From here on, serviceID is nonzero, so a failure makes the catch block
                    // remove the service row again.
                    serviceID = Convert.ToInt32(newID);

                    // This local hides the field. For every source except DLNA, the stored
                    // description is built from the source type and the name, for example "ATSC
                    // Source News".
                    string description = sourceType + " Source " + preferredName;

                    if (sourceType == "DLNA")
                    {
                        description = this.description;
                    }

                    DbCommand insertChannel = dbConnection.CreateCommand();
                    // Parameters are added as name, description, last_used, epg_source, but their
                    // values are set by index to follow the ? order in the SQL: name, description,
                    // epg_source, last_used.
                    insertChannel.CommandText = "insert into privitiaChannels (service_id, preferred_name, preferred_number, description, channel_type, epg_source, last_used) values (" + serviceID + @", ?, " + preferredNumber + @", ?, 'TV', ?, ?)";

                    insertChannel.Parameters.Add(db.GetDatabaseParameter("@preferred_name", DbType.String));
                    insertChannel.Parameters.Add(db.GetDatabaseParameter("@description", DbType.String));
                    insertChannel.Parameters.Add(db.GetDatabaseParameter("@last_used", DbType.DateTime));
                    insertChannel.Parameters.Add(db.GetDatabaseParameter("@epg_source", DbType.String));


                    insertChannel.Parameters[0].Value = preferredName;
                    insertChannel.Parameters[0].DbType = DbType.String;
                    //Issue217
                    insertChannel.Parameters[0].Size = preferredName.Length;

                    insertChannel.Parameters[1].Value = description;
                    insertChannel.Parameters[1].DbType = DbType.String;
                    //Issue217
                    insertChannel.Parameters[1].Size = description.Length;

                    insertChannel.Parameters[2].Value = epgSource;
                    insertChannel.Parameters[2].DbType = DbType.String;
                    //Issue217
                    insertChannel.Parameters[2].Size = epgSource == null ? 0 : epgSource.Length;

                    insertChannel.Parameters[3].Value = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    insertChannel.Parameters[3].DbType = DbType.DateTime;

                    insertChannel.ExecuteNonQuery();

                    newID = identityCommand.ExecuteScalar();

                    // The second identity read gives the channel row id. From here on the rollback
                    // in the catch block also reaches this row.
                    id = Convert.ToInt32(newID);

                    dbCommand = dbConnection.CreateCommand();
                    // A new channel joins suite 1 only, and no enabled_flag is given in this
                    // insert.
                    dbCommand.CommandText = "insert into privitiaSuiteSet (suite_id, channel_id) values (1, " + id + ")";
                    dbCommand.ExecuteNonQuery();

                    if (board != null)
                    {
                        try
                        {
                            DbCommand insertMapping = dbConnection.CreateCommand();

                            insertMapping.CommandText = "insert into privitiaBoardChannels (board_id, channel_id) values (" + board.BoardID + ", " + id + ")";

                            insertMapping.ExecuteNonQuery();
                            // Cleared once the link row exists, so the channel no longer carries
                            // the board.
                            impliedMapping = null;
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Unexpected error saving privitiaBoardChannels relationship: " + e.ToString());
                        }

                    }
                    // sourceType must not be null here, because StartsWith would throw and the
                    // catch block would remove the new rows. Analog needs an exact match, while
                    // the other names match by prefix, so "HDMI 2" counts as analogue.
                    if (sourceType == "Analog" ||
                        sourceType.StartsWith("S-Video") ||
                        sourceType.StartsWith("Composite") ||
                        sourceType.StartsWith("Component") ||
                        sourceType.StartsWith("HDMI"))
                    {
                        DbCommand analog;

                        analog = dbConnection.CreateCommand();
                        analog.CommandText = "select max(id) from privitiaServiceAnalogue";
                        object maxAnalogueID = analog.ExecuteScalar();
                        // The analogue row id is computed as max(id)+1, or 1 when the table is
                        // empty, rather than read back with @@identity.
                        int analogueID = 1;
                        if (!Convert.IsDBNull(maxAnalogueID))
                        {
                            analogueID = Convert.ToInt32(maxAnalogueID)+1;
                        }
                        identityCommand.Dispose();

                        // With a blaster, video_format holds the preferred number instead of the
                        // video format. For example, preferred number 5 stores 5 there.
                        int storedVideoFormat = videoFormat;
                        if (useBlaster)
                        {
                            storedVideoFormat = preferredNumber;
                        }
                        int blasterFlag = 0;
                        if (useBlaster)
                        {
                            blasterFlag = 1;
                        }

                        dbCommand = dbConnection.CreateCommand();
                        dbCommand.CommandText = "insert into privitiaServiceAnalogue (id, parent_id, broadcast_source, video_format, tuner_format, use_blaster, audio_input, last_used) values (" + analogueID + ", "+serviceID+", " + broadcastSource + ", " + storedVideoFormat + ", " + tunerFormat + ", " + blasterFlag + @", " + audioInput + ", ?)";
                        dbCommand.Parameters.Add(db.GetDatabaseParameter("@last_used", DbType.DateTime));
                        dbCommand.Parameters[0].Value = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                        dbCommand.Parameters[0].DbType = DbType.DateTime;
                        dbCommand.ExecuteNonQuery();
                    }
                    else if (sourceType != "Analog")
                    {
                        // Every source type not matched above, such as DLNA, FM or the DVB and
                        // ATSC types, gets a digital detail row and its PIDs.
                        dbCommand = dbConnection.CreateCommand();
                        // spectral_inversion is written as '0'. Provider, polarization and
                        // last_used go through the three ? parameters, and the other values are
                        // placed in the SQL text.
                        dbCommand.CommandText = "insert into privitiaServiceDigital (parent_id, service_id, transport_id, orig_network_id, satellite_source_id, spectral_inversion, provider, symbol_rate, signal_polarization, fec, modulation, roll_off, pilot, last_used) values (" + serviceID + ", " + SID + ", " + TSID + ", " + ONID + ", " + lnbID + @", '0', ?, " + symbolRate + @", ?, " + innerFEC + ", " + modulation + ", " + rollOff + ", " + pilot + ", ?)";

                        dbCommand.Parameters.Add(db.GetDatabaseParameter("@provider", DbType.String));
                        dbCommand.Parameters.Add(db.GetDatabaseParameter("@polarization", DbType.Byte));
                        dbCommand.Parameters.Add(db.GetDatabaseParameter("@last_used", DbType.DateTime));

                        dbCommand.Parameters[0].DbType = DbType.String;
                        dbCommand.Parameters[0].Value = provider;

                        //Issue217
                        dbCommand.Parameters[0].Size = provider.Length;

                        dbCommand.Parameters[1].Value = polarization;
                        dbCommand.Parameters[1].DbType = DbType.Byte;


                        dbCommand.Parameters[2].Value = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                        dbCommand.Parameters[2].DbType = DbType.DateTime;

                        dbCommand.ExecuteNonQuery();

                        dbCommand = dbConnection.CreateCommand();
                        dbCommand.CommandText = "insert into privitiaServicePids (parent_id, pid, stream_type) values (?,?,?)";

                        dbCommand.Parameters.Add(db.GetDatabaseParameter("@parent_id", DbType.Int16));
                        dbCommand.Parameters.Add(db.GetDatabaseParameter("@pid", DbType.Int16));
                        dbCommand.Parameters.Add(db.GetDatabaseParameter("@stream_type", DbType.Int16));

                        // Uses the field, not the PIDs property, so only entries added with AddPID
                        // are written and nothing is read from the database.
                        if (pids != null)
                        {
                            foreach (PID pid in pids)
                            {
                                // One command is reused for all PIDs. All three values are set
                                // again before each run and sent as 16-bit values.
                                dbCommand.Parameters[0].Value = serviceID;
                                dbCommand.Parameters[0].DbType = DbType.Int16;

                                dbCommand.Parameters[1].Value = pid.pid;
                                dbCommand.Parameters[1].DbType = DbType.Int16;

                                dbCommand.Parameters[2].Value = pid.streamType;
                                dbCommand.Parameters[2].DbType = DbType.Int16;

                                dbCommand.ExecuteNonQuery();

                            }
                        }

                    }
                }
                else
                {
                    dbCommand = dbConnection.CreateCommand();
                    // enabled.ToString() puts True or False into the SQL text. Only the suite 1
                    // row of this channel is updated.
                    dbCommand.CommandText = "update privitiaSuiteSet set enabled_flag=" + enabled.ToString() + " where suite_id = 1 and channel_id = " + id;

                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();

                    // On update, only the preferred number, name and epg source are written to the
                    // channel row.
                    dbCommand.CommandText = "update privitiaChannels set preferred_number=" + preferredNumber + ", preferred_name=?, epg_source=? where id = " + id;

                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@preferred_name", DbType.String));
                    dbCommand.Parameters.Add(db.GetDatabaseParameter("@epg_source", DbType.String));

                    dbCommand.Parameters[0].Value = preferredName;
                    dbCommand.Parameters[0].DbType = DbType.String;

                    dbCommand.Parameters[1].Value = epgSource;
                    dbCommand.Parameters[1].DbType = DbType.String;
                    dbCommand.ExecuteNonQuery();

                    dbCommand = dbConnection.CreateCommand();
                    // Only the service type and offset are written to the service row. Tuning
                    // fields such as SID, symbol rate, PIDs or the analogue settings are not
                    // updated for an existing channel.
                    dbCommand.CommandText = @"update privitiaServices set auxiliary_data='" + serviceType + @"', freq_nominal=" + offset + " where id = " + serviceID;
                    dbCommand.ExecuteNonQuery();

                    // FM channels also update freq_actual from frequency.
                    if (sourceType == "FM")
                    {
                        dbCommand = dbConnection.CreateCommand();
                        dbCommand.CommandText = @"update privitiaServices set freq_actual=" + frequency + " where id = " + serviceID;
                        dbCommand.ExecuteNonQuery();
                    }
                }

                DatabaseHelper.GetInstance().FreeDatabaseConnection(dbConnection);
            }
            catch (Exception e)
            {
                dbConnection?.Close();
                Logger.Error("Unexpected error saving channel: " + e.ToString());
                // A new channel that failed midway is taken out again and keeps id 0, so the
                // caller sees it unsaved. With no channel row yet, Delete finds only the service.
                if (newChannel && serviceID != 0)
                {
                    // Delete returns at once for id 0, so a channel that failed before its channel
                    // row was inserted is given -1 to pass that check.
                    if (id == 0)
                    {
                        id = -1;
                    }
                    Delete();
                    id = 0;
                    serviceID = 0;
                }
            }
        }






        /// <summary>
        /// Get channel by database object id
        /// </summary>
        public static Channel GetChannelByOID(int oid)
        {
            // Finds the channel only if it has a row in suite 1, because a null suite selects
            // suite 1. Disabled channels are included. Returns null when nothing matches or the
            // query fails.
            List<Channel> channels = GetAllChannels("c.id=" + oid + " ", false, null);

            if (channels.Count > 0)
            {
                return channels[0];
            }

            return null;
        }

 

        /// <summary>
        /// Get channel by preferred number
        /// </summary>
        public static Channel GetChannelByPreferenceNumber(int preferenceNumber)
        {
            // If several channels share the number, the first row of the sorted result is
            // returned.
            List<Channel> channels = GetAllChannels("c.preferred_number=" + preferenceNumber + " ", false, null);

            if (channels.Count > 0)
            {
                return channels[0];
            }

            return null;
        }




        /// <summary>
        /// Get all channels, without regard for which tuners can use it
        /// </summary>
        public static List<Channel> GetAllChannels()
        {
            // Covers suite 1, both enabled and disabled channels.
            return GetAllChannels(false);
        }

        /// <summary>
        /// Get All Channels Specifying EnabledOnly 
        /// </summary>
        /// <param name="enabledOnly"></param>
        /// <returns></returns>
        public static List<Channel> GetAllChannels(bool enabledOnly)
        {
            // A null suite means suite 1.
            return GetAllChannels(enabledOnly, null);
        }

        /// <summary>
        /// Get All Channels from referenced ChannelSuite (required for 
        /// Multi-Suite Implementation)
        /// </summary>
        /// <param name="channelSuite"></param>
        /// <param name="enabledOnly"></param>
        /// <returns></returns>
        public static List<Channel> GetAllChannels(bool enabledOnly, ChannelSuite channelSuite)
        {
            // An empty extra clause adds no condition.
            return GetAllChannels("", enabledOnly, channelSuite);
        }



        /// <summary>
        /// Get all channels with some classification, without regard for which tuners can use it
        /// </summary>
        private static List<Channel> GetAllChannels(String extraClause, bool enabledOnly, ChannelSuite channelSuite)
        {
            // Builds a WHERE clause from the suite, the enabled flag and an optional raw
            // condition. It reads all matching channels ordered by preferred number, then fills
            // the analogue fields with a second query on the same connection.
            List<Channel> channels = new List<Channel>();
            DbConnection dbConnection = null;
            try
            {
                // The extend suite is served entirely by ExtendClient, and this database is not
                // queried.
                if (channelSuite != null && channelSuite.ID == ChannelSuite.EXTEND_SUITE)
                {
                    return ExtendClient.GetAllChannels(channelSuite);
                }
                // Suite 1 is the default. A suite whose ID is -1 also stays on suite 1.
                String channelSuiteSelector = "suite_id = 1 ";

                if(channelSuite != null && channelSuite.ID != -1) {
                    channelSuiteSelector = "suite_id = " + channelSuite.ID + " ";
                }

                if (enabledOnly)
                {
                    channelSuiteSelector += " and enabled_flag = true ";
                }

                // For suites above 1, enabled-only also requires the channel to be enabled in
                // suite 1. For suite 3 with enabledOnly, the clause becomes suite_id = 3, and
                // enabled_flag = true, and the exists test on suite 1.
                if (channelSuite != null && channelSuite.ID > 1)
                {
                    if(enabledOnly) {
                        channelSuiteSelector += " and exists (select * from privitiaSuiteSet su2 where su2.suite_id = 1 and su2.channel_id = c.id and enabled_flag = true) ";
                    }

                }
                if (extraClause != "")
                {
                    // extraClause is raw SQL appended with "and", for example "c.id=5 " from
                    // GetChannelByOID.
                    channelSuiteSelector += " and " + extraClause + " ";
                }

                dbConnection = DatabaseHelper.GetInstance().GetDatabaseConnection();

                DbCommand dbCommand = dbConnection.CreateCommand();

                // The inner join to privitiaSuiteSet keeps only channels that have a row in the
                // chosen suite. The left joins keep channels that have no service or digital row.
                // A channel appears once for each matching suite row.
                String query = @"select c.*, d.*, s.*, su.enabled_flag from ((privitiaChannels c 
    inner join privitiaSuiteSet su on c.id = su.channel_id) 
    left join privitiaServices s on s.id = c.service_id) 
    left join privitiaServiceDigital d on d.parent_id = c.service_id where " + channelSuiteSelector + "order by preferred_number";

                dbCommand.CommandText = query;

                // Holds only channels without a digital row, keyed by service row id, for the
                // analogue pass below. A later channel with the same service id replaces an
                // earlier one.
                Dictionary<int, Channel> channelMap = new Dictionary<int, Channel>();

                DbDataReader existingRow = dbCommand.ExecuteReader();

                while (existingRow.Read())
                {
                    Channel c  = new Channel();


                    // Table-qualified names pick the channel's own id and service id out of the
                    // joined columns.
                    c.id = existingRow.GetInt32(existingRow.GetOrdinal("c.id"));
                    c.serviceID = existingRow.GetInt32(existingRow.GetOrdinal("c.service_ID"));

                    c.preferredName = existingRow.GetString(existingRow.GetOrdinal("preferred_name"));
                    try
                    {
                        // Provider is read inside a try, so a missing column or a read error
                        // leaves the empty default.
                        int ordinal = existingRow.GetOrdinal("provider");

                        if (!existingRow.IsDBNull(ordinal))
                        {
                            c.provider = existingRow.GetString(ordinal);
                        }
                    }
                    catch (Exception)
                    {

                    }

                    c.preferredNumber = existingRow.GetInt32(existingRow.GetOrdinal("preferred_number"));
                    // The enabled flag comes from the suite row matched by the join, so it
                    // reflects the chosen suite.
                    c.enabled = existingRow.GetBoolean(existingRow.GetOrdinal("enabled_flag"));
                    c.channelNumber = existingRow.GetInt16(existingRow.GetOrdinal("channel"));
                    
                    try
                    {
                        c.epgSource = existingRow.GetString(existingRow.GetOrdinal("epg_source"));
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // auxiliary_data holds the service type as text. A parse error or a null
                        // value leaves serviceType at 0.
                        c.serviceType = int.Parse(existingRow.GetString(existingRow.GetOrdinal("auxiliary_data")), CultureInfo.InvariantCulture.NumberFormat);
                    }
                    catch (Exception)
                    {
                        

                    }

                    // A non-null digital service id marks the channel as digital and loads all
                    // tuning columns. Frequencies are read as doubles and truncated toward zero,
                    // so 557.9 becomes 557.
                    if (!existingRow.IsDBNull(existingRow.GetOrdinal("d.service_ID")))
                    {
                        c.frequency = (int)existingRow.GetDouble(existingRow.GetOrdinal("freq_actual"));
                        c.offset = (int)existingRow.GetDouble(existingRow.GetOrdinal("freq_nominal"));
                        c.SID = existingRow.GetInt32(existingRow.GetOrdinal("d.service_ID"));
                        c.TSID = existingRow.GetInt32(existingRow.GetOrdinal("transport_id"));
                        c.ONID = existingRow.GetInt32(existingRow.GetOrdinal("orig_network_id"));
                        c.symbolRate = existingRow.GetInt32(existingRow.GetOrdinal("symbol_rate"));
                        c.polarization = existingRow.GetByte(existingRow.GetOrdinal("signal_polarization"));
                        c.lnbID = existingRow.GetInt32(existingRow.GetOrdinal("satellite_source_id"));
                        c.FEC = existingRow.GetInt16(existingRow.GetOrdinal("fec"));
                        c.modulation = existingRow.GetInt16(existingRow.GetOrdinal("modulation"));
                        c.rollOff = existingRow.GetInt32(existingRow.GetOrdinal("roll_off"));
                        c.pilot = existingRow.GetInt32(existingRow.GetOrdinal("pilot"));
                    }
                    else
                    {
                        // Non-digital channels get only the frequency here. Audio input and
                        // broadcast source come from the analogue pass below.
                        channelMap[c.serviceID] = c;
                        c.frequency = (int)existingRow.GetDouble(existingRow.GetOrdinal("freq_actual"));

                    }

                    // Maps the stored friendly name back to a source type by the first substring
                    // found, in this order. ATSC-MH is tested before ATSC because "ATSC-MH" also
                    // contains "ATSC". A name that matches none leaves sourceType null.
                    string sourceType = existingRow.GetString(existingRow.GetOrdinal("source_friendly_name"));

                    if (sourceType.Contains("Analog"))
                    {
                        c.sourceType = "Analog";
                    }
                    else if (sourceType.Contains("S-Video"))
                    {
                        c.sourceType = "S-Video";
                    }
                    else if (sourceType.Contains("Composite"))
                    {
                        c.sourceType = "Composite";
                    }
                    else if (sourceType.Contains("Component"))
                    {
                        c.sourceType = "Component";
                    }
                    else if (sourceType.Contains("HDMI"))
                    {
                        c.sourceType = "HDMI";
                    }
                    else if (sourceType.Contains("QAM"))
                    {
                        // Any name containing QAM becomes "Clear QAM", so a saved "Clear QAM
                        // Source" maps back unchanged.
                        c.sourceType = "Clear QAM";
                    }
                    else if (sourceType.Contains("DCR"))
                    {
                        c.sourceType = "DCR";
                    }
                    else if (sourceType.Contains("DVB-S"))
                    {
                        c.sourceType = "DVB-S";
                    }
                    else if (sourceType.Contains("DVB-C"))
                    {
                        c.sourceType = "DVB-C";
                    }
                    else if (sourceType.Contains("DVB-T"))
                    {
                        c.sourceType = "DVB-T";
                    }
                    else if (sourceType.Contains("ATSC-MH"))
                    {
                        c.sourceType = "ATSC-MH";
                    }
                    else if (sourceType.Contains("ATSC"))
                    {
                        c.sourceType = "ATSC";
                    }
                    else if (sourceType.Contains("FM"))
                    {
                        c.sourceType = "FM";
                    }
                    else if (sourceType.Contains("DLNA"))
                    {
                        c.sourceType = "DLNA";
                    }

                    channels.Add(c);
                }

                existingRow.Close();

                /*
                     * Now find the analogue services
                     */
                query = "select * from privitiaServiceAnalogue";

                // The whole analogue table is read and matched in memory against channelMap. Rows
                // whose parent is not in this result are ignored.
                dbCommand.CommandText = query;

                existingRow = dbCommand.ExecuteReader();

                while (existingRow.Read())
                {
                    // parent_id is read as a 16-bit value and must equal the service id key in
                    // channelMap.
                    int parentID = existingRow.GetInt16(existingRow.GetOrdinal("parent_id"));

                    if (channelMap.ContainsKey(parentID))
                    {
                        Channel c = channelMap[parentID];
                        c.AudioInput = existingRow.GetInt16(existingRow.GetOrdinal("audio_input"));
                        c.BroadcastSource = existingRow.GetInt16(existingRow.GetOrdinal("broadcast_source"));
                    }
                }

                existingRow.Close();


                DatabaseHelper.GetInstance().FreeDatabaseConnection(dbConnection);
            }
            catch (Exception e)
            {
                // Any failure is logged here, and the channels read so far are still returned, so
                // a caller can get a partial or empty list rather than an exception. The connection
                // is closed, which also closes an open reader.
                dbConnection?.Close();
                Console.WriteLine("Unexpected error loading channels: " + e.ToString());
                Logger.Error("Unexpected error loading channels: " + e.ToString());
            }
            return channels;
        }




        /// <summary>
        /// Delete the entire list off channels
        /// </summary>
        /// <param name="channels"></param>
        public static void DeleteList(List<Channel> channels)
        {
            try
            {
                // Prepares one command per table, runs them for each channel with a nonzero id,
                // then clears orphaned suite rows once after the loop. The first error is logged
                // and ends the whole call, so the remaining channels are left in place.
                DatabaseHelper db = DatabaseHelper.GetInstance();

                DbConnection dbConnection = DatabaseHelper.GetInstance().GetDatabaseConnection();

                DbCommand delPids = dbConnection.CreateCommand();
                delPids.CommandText = "delete from privitiaServicePids where parent_id = ?";
                delPids.Parameters.Add(db.GetDatabaseParameter("@service_id", DbType.Int32));
                delPids.Prepare();

                DbCommand delSuiteSet = dbConnection.CreateCommand();
                delSuiteSet.CommandText = "delete from privitiaSuiteSet where channel_id = ?";
                delSuiteSet.Parameters.Add(db.GetDatabaseParameter("@channel_id", DbType.Int32));
                delSuiteSet.Prepare();

                DbCommand delOrphanSuiteSets = dbConnection.CreateCommand();
                delOrphanSuiteSets.CommandText = "delete from privitiaSuiteSet where channel_id not in (select id from privitiaChannels)";
                delOrphanSuiteSets.Prepare();

                DbCommand delSrvDigital = dbConnection.CreateCommand();
                delSrvDigital.CommandText = "delete from privitiaServiceDigital where parent_id = ?";
                delSrvDigital.Parameters.Add(db.GetDatabaseParameter("@parent_id", DbType.Int32));
                delSrvDigital.Prepare();

                DbCommand delSrvAnalogue = dbConnection.CreateCommand();
                delSrvAnalogue.CommandText = "delete from privitiaServiceAnalogue where parent_id = ?";
                delSrvAnalogue.Parameters.Add(db.GetDatabaseParameter("@parent_id", DbType.Int32));
                delSrvAnalogue.Prepare();


                DbCommand delBoardChannels = dbConnection.CreateCommand();
                delBoardChannels.CommandText = "delete from privitiaBoardChannels where channel_id = ?";
                delBoardChannels.Parameters.Add(db.GetDatabaseParameter("@channel_id", DbType.Int32));
                delBoardChannels.Prepare();

                DbCommand delChannels = dbConnection.CreateCommand();
                delChannels.CommandText = "delete from privitiaChannels where service_id = ?";
                delChannels.Parameters.Add(db.GetDatabaseParameter("@service_id", DbType.Int32));
                delChannels.Prepare();

                DbCommand delService = dbConnection.CreateCommand();
                delService.CommandText = "delete from privitiaServices where id = ?";
                delService.Parameters.Add(db.GetDatabaseParameter("@service_id", DbType.Int32));
                delService.Prepare();

                // For each channel the order is PIDs, digital and analogue rows, suite rows, board
                // links, channels by service, then the service. Child rows go before the rows they
                // point at.
                foreach (Channel channel in channels)
                {
                    if (channel.ID != 0)
                    {
                        Logger.Debug("deleting: " + channel.preferredName);

                        delPids.Parameters[0].Value = channel.serviceID;
                        delPids.Parameters[0].DbType = DbType.Int32;
                        delPids.ExecuteNonQuery();

                        delSrvDigital.Parameters[0].Value = channel.serviceID;
                        delSrvDigital.Parameters[0].DbType = DbType.Int32;
                        delSrvDigital.ExecuteNonQuery();

                        delSrvAnalogue.Parameters[0].Value = channel.serviceID;
                        delSrvAnalogue.Parameters[0].DbType = DbType.Int32;
                        delSrvAnalogue.ExecuteNonQuery();


                        delSuiteSet.Parameters[0].Value = channel.ID;
                        delSuiteSet.Parameters[0].DbType = DbType.Int32;
                        delSuiteSet.ExecuteNonQuery();

                        delBoardChannels.Parameters[0].Value = channel.ID;
                        delBoardChannels.Parameters[0].DbType = DbType.Int32;
                        delBoardChannels.ExecuteNonQuery();

                        delChannels.Parameters[0].Value = channel.serviceID;
                        delChannels.Parameters[0].DbType = DbType.Int32;
                        delChannels.ExecuteNonQuery();


                        delService.Parameters[0].Value = channel.serviceID;
                        delService.Parameters[0].DbType = DbType.Int32;
                        delService.ExecuteNonQuery();

                    }
                }
                // Runs once after all channels are gone. It catches suite rows of channels that
                // shared a deleted service but were not in the list.
                delOrphanSuiteSets.ExecuteNonQuery();

                delPids.Dispose();
                delOrphanSuiteSets.Dispose();
                delSrvAnalogue.Dispose();
                delSrvDigital.Dispose();
                delChannels.Dispose();
                delService.Dispose();

                dbConnection.Close();
                dbConnection.Dispose();


            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error deleting channel: " + e.ToString());
            }
        }

        /// <summary>
        /// Returns the number as an int for native callers, with no allocation.
        /// </summary>
        public int GetPreferredNumber_C()
        {
            return this.PreferredNumber;
        }

        public IntPtr GetPreferredNumber_Alloc_C()
        {
            // Allocates an unmanaged BSTR holding the number as text. The caller owns it and must
            // free it, for example with SysFreeString.
            return Marshal.StringToBSTR(this.PreferredNumber.ToString());
        }

        public IntPtr GetPreferredName_Alloc_C()
        {
            // Same ownership rule as above. The caller frees the returned BSTR.
            return Marshal.StringToBSTR(this.PreferredName);
        }

        public IntPtr GetPreferredNumberName_Alloc_C()
        {
            // Joins number and name, so 7 and News give "7 - News". The caller frees the returned
            // BSTR.
            return Marshal.StringToBSTR(this.PreferredNumber + " - " + this.PreferredName);
        }
    }
}
