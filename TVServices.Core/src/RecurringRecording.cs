/*
 * Maps a repeating recording schedule to and from one row of the privitiaRecurringRecording table,
 * using connections taken from DatabaseHelper. Save inserts when the id is still 0 and otherwise
 * updates. After an insert it reads the new identity back on the same connection, so later calls
 * update that row. The loaders build objects straight from reader columns, labelling the series
 * dates as UTC and the daily start and end times as local. Delete first removes unfinished child
 * ScheduledRecording rows and then the schedule row, and DoFixup reloads every row, reinterprets
 * its daily times and saves each one back through Save.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TVServices.Core
{
    /// <summary>
    /// One repeating schedule, stored as a row of privitiaRecurringRecording. An id of 0 marks an
    /// object not yet stored; Save inserts it and then reads back the identity the database
    /// assigned.
    /// </summary>
    public class RecurringRecording
    {
        /// <summary>
        /// Save inserts whenever this is 0 and otherwise updates the row with this ID; Delete and
        /// Hash use the value as it stands.
        /// </summary>
        private int id = 0;
        private int channel;
        private string recordingName;

        public int ID
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public int Channel
        {
            get { return this.channel; }
            set { this.channel = value; }
        }

        public String Name
        {
            get { return this.recordingName; }
            set { this.recordingName = value; }
        }

        private int recurrenceType;
        /// <summary>
        /// The series start and end dates are labelled UTC when loaded; Save writes their clock
        /// values without any time-zone conversion.
        /// </summary>
        private DateTime recurringStartDate;
        private DateTime recurringEndDate;
        private int prePadding;
        private int postPadding;
        private int dayMask;
        private int maxRecordings;
        private string conversion;
        /// <summary>
        /// The daily start and end times are labelled local by GetAllRecurringRecordings, but
        /// DoFixup labels them UTC and then converts them to local; Save writes only their clock
        /// values, to the second.
        /// </summary>
        private DateTime startTime;
        private DateTime endTime;
        private int quality;
        private int atCompletion;

        public int RecurrenceType
        {
            get { return this.recurrenceType; }
            set { this.recurrenceType = value; }
        }

        public DateTime RecurringStartDate
        {
            get { return this.recurringStartDate; }
            set { this.recurringStartDate = value; }
        }

        public DateTime RecurringEndDate
        {
            get { return this.recurringEndDate; }
            set { this.recurringEndDate = value; }
        }

        public int PrePadding
        {
            get { return this.prePadding; }
            set { this.prePadding = value; }
        }
        public int PostPadding
        {
            get { return this.postPadding; }
            set { this.postPadding = value; }
        }

        public int DayMask
        {
            get { return this.dayMask; }
            set { this.dayMask = value; }
        }

        public int MaxRecordings
        {
            get { return this.maxRecordings; }
            set { this.maxRecordings = value; }
        }

        public string Conversion
        {
            get { return this.conversion; }
            set { this.conversion = value; }
        }

        public DateTime StartTime
        {
            get { return this.startTime; }
            set { this.startTime = value; }
        }

        public DateTime EndTime
        {
            get { return this.endTime; }
            set { this.endTime = value; }
        }

        public int Quality
        {
            get { return quality; }
            set { quality = value; }
        }

        public int AtCompletion
        {
            get { return atCompletion; }
            set { atCompletion = value; }
        }

        /// <summary>
        /// Builds an identity string from the id, day mask, channel and the four times, each
        /// DateTime in the current culture's default ToString format. For id 5, day mask 62 and
        /// channel 7 it starts "REC:5,62,7," and goes on with "start-end," and
        /// "seriesStart-seriesEnd,", so the result always ends with a comma. Name, padding, quality
        /// and the other settings are not included, so two objects that differ only in those give
        /// the same string.
        /// </summary>
        public string Hash()
        {
            return
                "REC:" + this.id.ToString() + "," +
                this.dayMask + "," +
                this.channel + "," +
                this.startTime.ToString() + "-" + this.endTime.ToString() + "," +
                this.recurringStartDate.ToString() + "-" + this.recurringEndDate.ToString() + "," +
                "";
        }

        /// <summary>
        /// Removes the schedule together with its unfinished occurrences using two statements on
        /// one pooled connection: the child rows first, then this row. Any failure is written to
        /// the log instead of thrown.
        /// </summary>
        public void Delete()
        {
            try
            {
                DatabaseHelper db = DatabaseHelper.GetInstance();

                System.Data.Common.DbConnection con = db.GetDatabaseConnection();

                // create delete recording schedule command
                System.Data.Common.DbCommand dbDeleteAssociatedRecordsCmd = con.CreateCommand();
                // Children are matched by RECURRENCE_PARENT_ID. The status test keeps every row at
                // STATUS_COMPLETED or above, so with the values 0 to 3 only pending (0) and
                // recording (1) rows are removed, and both completed and failed rows stay.
                dbDeleteAssociatedRecordsCmd.CommandText = "delete from privitiaScheduledRecording where RECURRENCE_PARENT_ID=" + this.id +
                    " and status < " + ScheduledRecording.STATUS_COMPLETED; // only delete those that haven't succeeded, we want to keep the rest as a record

                dbDeleteAssociatedRecordsCmd.ExecuteNonQuery();

                // A fresh command is used for the parent row on the same connection, which goes
                // back to DatabaseHelper only after both statements have run.
                dbDeleteAssociatedRecordsCmd = con.CreateCommand();
                dbDeleteAssociatedRecordsCmd.CommandText = "delete from privitiaRecurringRecording" +
                    " where ID=" + this.id;

                dbDeleteAssociatedRecordsCmd.ExecuteNonQuery();
                DatabaseHelper.GetInstance().FreeDatabaseConnection(con);

            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error saving ScheduledRecording: " + ex.ToString());
            }
        }

        public void Save()
        {
            System.Data.Common.DbConnection con = null;
            try
            {
                DatabaseHelper db = DatabaseHelper.GetInstance();

                con = db.GetDatabaseConnection();

                System.Data.Common.DbCommand dbCmd;
                System.Data.Common.DbCommand dbLastIDCmd;
                object queryResult;
                System.Data.Common.DbCommand dbUpdateCmd;

                // check to see if we are adding or updating
                if (this.id == 0)
                {
                    // add
                    dbCmd = con.CreateCommand();
                    // Integer fields are placed into the SQL text directly. The name, conversion
                    // and four DateTime values go through unnamed ? placeholders, in the order
                    // name, series start, series end, conversion, start time, end time.
                    dbCmd.CommandText = "insert into privitiaRecurringRecording " +
                                    "(CHANNEL, RECORDING_NAME, RECURRENCE_TYPE, RECURRING_START_DATE, RECURRING_END_DATE, DAY_MASK" +
                                        ", MAX_RECORDINGS, CONVERSION, START_TIME, END_TIME" +
                                        ", PRE_PADDING, POST_PADDING, QUALITY, AT_COMPLETION" +

                                        ") values (" +
                                        channel + ", ?, " +
                                        recurrenceType + ", ?, ?, " +
                                        dayMask + ", " +
                                        maxRecordings + ", ?, ?, ?, " +
                                        prePadding + ", " +
                                        postPadding + ", " +
                                        quality + ", " +
                                        atCompletion + ")";

                    // The ? markers carry no names, so values are matched by position. The six
                    // parameters must be added in exactly the placeholder order above, and
                    // Parameters[0] to [5] below rely on that same order.
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@RECORDING_NAME", System.Data.DbType.String));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@RECURRING_START_DATE", System.Data.DbType.DateTime));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@RECURRING_END_DATE", System.Data.DbType.DateTime));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@CONVERSION", System.Data.DbType.String));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@START_TIME", System.Data.DbType.DateTime));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@END_TIME", System.Data.DbType.DateTime));

                    dbCmd.Parameters[0].Value = recordingName;
                    dbCmd.Parameters[0].DbType = System.Data.DbType.String;

                    // Rebuilding the DateTime from its parts drops the fraction of a second and
                    // leaves the Kind unspecified, so 21:30:15.750 is written as 21:30:15 with no
                    // zone. The same truncation applies to all four times, here and in the update
                    // branch.
                    dbCmd.Parameters[1].Value = new DateTime(recurringStartDate.Year, recurringStartDate.Month, recurringStartDate.Day, recurringStartDate.Hour, recurringStartDate.Minute, recurringStartDate.Second);
                    dbCmd.Parameters[1].DbType = System.Data.DbType.DateTime;

                    dbCmd.Parameters[2].Value = new DateTime(recurringEndDate.Year, recurringEndDate.Month, recurringEndDate.Day, recurringEndDate.Hour, recurringEndDate.Minute, recurringEndDate.Second);
                    dbCmd.Parameters[2].DbType = System.Data.DbType.DateTime;

                    dbCmd.Parameters[3].Value = conversion;
                    dbCmd.Parameters[3].DbType = System.Data.DbType.String;

                    dbCmd.Parameters[4].Value = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, startTime.Second);
                    dbCmd.Parameters[4].DbType = System.Data.DbType.DateTime;

                    dbCmd.Parameters[5].Value = new DateTime(endTime.Year, endTime.Month, endTime.Day, endTime.Hour, endTime.Minute, endTime.Second);
                    dbCmd.Parameters[5].DbType = System.Data.DbType.DateTime;

                    dbCmd.ExecuteNonQuery();

                    dbLastIDCmd = con.CreateCommand();
                    // Runs on the same connection straight after the insert, so the value read is
                    // the identity generated by that insert.
                    dbLastIDCmd.CommandText = "select @@identity";
                    queryResult = dbLastIDCmd.ExecuteScalar();

                    // From here on the object counts as stored, and a second Save updates this row
                    // instead of inserting another.
                    this.id = Convert.ToInt32(queryResult);
                }
                else
                {  // update
                    dbUpdateCmd = con.CreateCommand();
                    // Uses the same split as the insert: integers go into the text, six ? markers
                    // take the name, series start, series end, conversion, start time and end
                    // time, and the row is chosen by the current id.
                    dbUpdateCmd.CommandText = "update privitiaRecurringRecording set " +
                                    "CHANNEL=" + channel +
                                    ", RECORDING_NAME=?, RECURRENCE_TYPE=" +
                                    recurrenceType + ", RECURRING_START_DATE=?, RECURRING_END_DATE=?, DAY_MASK=" +
                                    dayMask +
                                    ", MAX_RECORDINGS=" +
                                    maxRecordings +
                                    ", CONVERSION=?, START_TIME=?, END_TIME=?, PRE_PADDING=" + prePadding +
                                    ", POST_PADDING=" + postPadding +
                                    ", QUALITY=" + quality +
                                    ", AT_COMPLETION=" + atCompletion +
                                    "  where ID = " + id;

                    // Added in the placeholder order of the update text, which matches the
                    // insert's order.
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@RECORDING_NAME", System.Data.DbType.String));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@RECURRING_START_DATE", System.Data.DbType.DateTime));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@RECURRING_END_DATE", System.Data.DbType.DateTime));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@CONVERSION", System.Data.DbType.String));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@START_TIME", System.Data.DbType.DateTime));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@END_TIME", System.Data.DbType.DateTime));

                    dbUpdateCmd.Parameters[0].Value = recordingName;
                    dbUpdateCmd.Parameters[0].DbType = System.Data.DbType.String;

                    dbUpdateCmd.Parameters[1].Value = new DateTime(recurringStartDate.Year, recurringStartDate.Month, recurringStartDate.Day, recurringStartDate.Hour, recurringStartDate.Minute, recurringStartDate.Second);
                    dbUpdateCmd.Parameters[1].DbType = System.Data.DbType.DateTime;

                    dbUpdateCmd.Parameters[2].Value = new DateTime(recurringEndDate.Year, recurringEndDate.Month, recurringEndDate.Day, recurringEndDate.Hour, recurringEndDate.Minute, recurringEndDate.Second);
                    dbUpdateCmd.Parameters[2].DbType = System.Data.DbType.DateTime;

                    dbUpdateCmd.Parameters[3].Value = conversion;
                    dbUpdateCmd.Parameters[3].DbType = System.Data.DbType.String;

                    dbUpdateCmd.Parameters[4].Value = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, startTime.Second);
                    dbUpdateCmd.Parameters[4].DbType = System.Data.DbType.DateTime;

                    dbUpdateCmd.Parameters[5].Value = new DateTime(endTime.Year, endTime.Month, endTime.Day, endTime.Hour, endTime.Minute, endTime.Second);
                    dbUpdateCmd.Parameters[5].DbType = System.Data.DbType.DateTime;

                    dbUpdateCmd.ExecuteNonQuery();
                }

                DatabaseHelper.GetInstance().FreeDatabaseConnection(con);
            }
            catch (Exception ex)
            {
                // On failure the connection is closed directly instead of being handed back with
                // FreeDatabaseConnection; con is still null if getting the connection itself
                // threw.
                con?.Close();
                Logger.Error("Unexpected error saving RecurringRecording: " + ex.ToString());
            }
        }

        /// <summary>
        /// Loads every stored schedule by passing no filter to the private loader.
        /// </summary>
        public static List<RecurringRecording> GetAllRecurringRecordings()
        {
            return RecurringRecording.GetAllRecurringRecordings(null);
        }

        /// <summary>
        /// Builds the clause "where ID = n" from the integer, so for ID 12 the query is "select *
        /// from privitiaRecurringRecording where ID = 12". Returns the first row, or null when
        /// there is none or when loading failed and gave an empty list.
        /// </summary>
        public static RecurringRecording GetByID(int ID)
        {
            List<RecurringRecording> rl = RecurringRecording.GetAllRecurringRecordings("where ID = " + ID);
            if (rl.Count > 0)
            {
                return rl[0];
            }
            return null;
        }

        /// <summary>
        /// Reads the table, optionally narrowed by clause, and copies each row into a new object by
        /// column name. The list is returned even after an error, holding whatever rows were read
        /// before the failure.
        /// </summary>
        private static List<RecurringRecording> GetAllRecurringRecordings(string clause)
        {
            List<RecurringRecording> results = new List<RecurringRecording>();

            System.Data.Common.DbConnection con = null;
            try
            {

                con = DatabaseHelper.GetInstance().GetDatabaseConnection();

                System.Data.Common.DbCommand dbRecCmd = con.CreateCommand();
                String cmd = "select * from privitiaRecurringRecording";
                if (clause != null)
                {
                    // The clause is appended after a single space and must carry its own keyword,
                    // such as where; null selects the whole table.
                    cmd += " " + clause;
                }
                dbRecCmd.CommandText = cmd;
                System.Data.Common.DbDataReader recReader = dbRecCmd.ExecuteReader();
                while (recReader.Read())
                {
                    RecurringRecording recurringRecording = new RecurringRecording();

                    // GetOrdinal runs for each column on every row. A NULL in any of these columns
                    // makes the Get call throw, which ends the load at that row.
                    recurringRecording.id = recReader.GetInt32(recReader.GetOrdinal("ID"));
                    recurringRecording.channel = recReader.GetInt32(recReader.GetOrdinal("CHANNEL"));
                    recurringRecording.recordingName = recReader.GetString(recReader.GetOrdinal("RECORDING_NAME"));
                    recurringRecording.recurrenceType = recReader.GetInt32(recReader.GetOrdinal("RECURRENCE_TYPE"));
                    // Series dates are labelled UTC without changing their clock value.
                    recurringRecording.recurringStartDate = DateTime.SpecifyKind(recReader.GetDateTime(recReader.GetOrdinal("RECURRING_START_DATE")), DateTimeKind.Utc);
                    recurringRecording.recurringEndDate = DateTime.SpecifyKind(recReader.GetDateTime(recReader.GetOrdinal("RECURRING_END_DATE")), DateTimeKind.Utc);

                    recurringRecording.dayMask = recReader.GetInt32(recReader.GetOrdinal("DAY_MASK"));
                    recurringRecording.maxRecordings = recReader.GetInt32(recReader.GetOrdinal("MAX_RECORDINGS"));
                    recurringRecording.conversion = recReader.GetString(recReader.GetOrdinal("CONVERSION"));

                    recurringRecording.prePadding = recReader.GetInt32(recReader.GetOrdinal("PRE_PADDING"));
                    recurringRecording.postPadding = recReader.GetInt32(recReader.GetOrdinal("POST_PADDING"));

                    // Daily times are labelled Local here, again without shifting the value;
                    // DoFixup reads the same columns as UTC.
                    recurringRecording.startTime = DateTime.SpecifyKind(recReader.GetDateTime(recReader.GetOrdinal("START_TIME")), DateTimeKind.Local);
                    recurringRecording.endTime = DateTime.SpecifyKind(recReader.GetDateTime(recReader.GetOrdinal("END_TIME")), DateTimeKind.Local);

                    recurringRecording.quality = recReader.GetInt32(recReader.GetOrdinal("QUALITY"));
                    recurringRecording.atCompletion = recReader.GetInt32(recReader.GetOrdinal("AT_COMPLETION"));

                    results.Add(recurringRecording);

                }
                // The reader is closed before the connection is handed back to DatabaseHelper.
                recReader.Close();
                DatabaseHelper.GetInstance().FreeDatabaseConnection(con);
            }
            catch (Exception ex)
            {
                // Closing the connection also closes an open reader.
                con?.Close();
                Logger.Error("Unexpected error loading RecurringRecording list: " + ex.ToString());
            }

            return results;
        }

        /// <summary>
        /// Reloads every schedule, treats the stored daily start and end times as UTC and converts
        /// them to local time, then saves each object back so the table holds the converted values.
        /// The series dates are left as read, and the returned list holds the converted objects.
        /// </summary>
        public static List<RecurringRecording> DoFixup()
        {
            Logger.Debug("RecurringRecording.DoFixup()");
            List<RecurringRecording> results = new List<RecurringRecording>();

            // get entries from the db
            System.Data.Common.DbConnection con = null;
            try
            {

                con = DatabaseHelper.GetInstance().GetDatabaseConnection();

                System.Data.Common.DbCommand dbRecCmd = con.CreateCommand();
                String cmd = "select * from privitiaRecurringRecording";
                dbRecCmd.CommandText = cmd;
                System.Data.Common.DbDataReader recReader = dbRecCmd.ExecuteReader();
                while (recReader.Read())
                {
                    RecurringRecording recurringRecording = new RecurringRecording();

                    recurringRecording.id = recReader.GetInt32(recReader.GetOrdinal("ID"));
                    recurringRecording.channel = recReader.GetInt32(recReader.GetOrdinal("CHANNEL"));
                    recurringRecording.recordingName = recReader.GetString(recReader.GetOrdinal("RECORDING_NAME"));
                    recurringRecording.recurrenceType = recReader.GetInt32(recReader.GetOrdinal("RECURRENCE_TYPE"));
                    recurringRecording.recurringStartDate = DateTime.SpecifyKind(recReader.GetDateTime(recReader.GetOrdinal("RECURRING_START_DATE")), DateTimeKind.Utc);
                    recurringRecording.recurringEndDate = DateTime.SpecifyKind(recReader.GetDateTime(recReader.GetOrdinal("RECURRING_END_DATE")), DateTimeKind.Utc);

                    recurringRecording.dayMask = recReader.GetInt32(recReader.GetOrdinal("DAY_MASK"));
                    recurringRecording.maxRecordings = recReader.GetInt32(recReader.GetOrdinal("MAX_RECORDINGS"));
                    recurringRecording.conversion = recReader.GetString(recReader.GetOrdinal("CONVERSION"));

                    recurringRecording.prePadding = recReader.GetInt32(recReader.GetOrdinal("PRE_PADDING"));
                    recurringRecording.postPadding = recReader.GetInt32(recReader.GetOrdinal("POST_PADDING"));

                    // Unlike GetAllRecurringRecordings, the daily times are labelled UTC here, so
                    // ToLocalTime below shifts them.
                    recurringRecording.startTime = DateTime.SpecifyKind(recReader.GetDateTime(recReader.GetOrdinal("START_TIME")), DateTimeKind.Utc);
                    recurringRecording.endTime = DateTime.SpecifyKind(recReader.GetDateTime(recReader.GetOrdinal("END_TIME")), DateTimeKind.Utc);

                    recurringRecording.quality = recReader.GetInt32(recReader.GetOrdinal("QUALITY"));
                    recurringRecording.atCompletion = recReader.GetInt32(recReader.GetOrdinal("AT_COMPLETION"));

                    // fix up the startTime and endTime by converting from utc to local
                    // since these used to be stored as local time instead of utc time, we need
                    // to fix them to be correct.
                    recurringRecording.startTime = recurringRecording.startTime.ToLocalTime();
                    // ToLocalTime on a UTC value adds the machine's offset for that date. A stored
                    // 20:00 becomes 21:00 on a machine one hour ahead of UTC, and Save then writes
                    // 21:00. Each call of DoFixup applies the shift to whatever the table holds at
                    // that moment.
                    recurringRecording.endTime = recurringRecording.endTime.ToLocalTime();
                
                    results.Add(recurringRecording);

                }
                recReader.Close();
                DatabaseHelper.GetInstance().FreeDatabaseConnection(con);
            }
            catch (Exception ex)
            {
                // Closing the connection also closes an open reader.
                con?.Close();
                Logger.Error("Unexpected error loading RecurringRecording list: " + ex.ToString());
            }

            // save them again
            foreach (RecurringRecording rec in results)
            {
                Logger.Debug("Fixing recurring recording ID: " + rec.ID);
                // Runs outside the try block, so rows read before a load error are still saved.
                // Each object has a non-zero id and therefore goes through Save's update branch.
                rec.Save();
            }

            return results;
        }
    }
}
