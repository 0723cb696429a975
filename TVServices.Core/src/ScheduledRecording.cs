/*
 * Maps single recording occurrences to rows of privitiaScheduledRecording and keeps those rows in
 * step with recorded files on disk. Save and Delete follow the same insert-or-update and
 * delete-by-id pattern as RecurringRecording, and Delete also removes the recorded file of a
 * completed row. Every query goes through GetAllScheduledRecordings, which orders by START_TIME.
 * For completed rows whose file is missing, it switches the name between .ts and .mpg and saves
 * the row after the reader is closed. GetReadyRecordings adds rows for qualifying loose files
 * found in the recording directory and then reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TVServices.Core
{
    /// <summary>
    /// One recording occurrence, stored as a row of privitiaScheduledRecording. Once completed, Name
    /// holds the path of the recorded file. RecurrenceParentID links the row to a
    /// RecurringRecording; 0 is used for rows with no parent.
    /// </summary>
    public class ScheduledRecording
    {
        /// <summary>
        /// Status values are compared by order, not only by equality. Below STATUS_COMPLETED means
        /// pending or recording, and STATUS_RECORDING or above covers recording, completed and
        /// failed.
        /// </summary>
        public const int STATUS_PENDING = 0;
        public const int STATUS_RECORDING = 1;
        public const int STATUS_COMPLETED = 2;
        public const int STATUS_FAILED = 3;

        private int id = 0;
        private int channel;
        /// <summary>
        /// The name, reason and conversion start as empty strings rather than null, so a new object
        /// binds empty text to its string parameters.
        /// </summary>
        private string recordingName = "";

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
            set {
                this.recordingName = value;
            }
        }

        private int status;
        private string reason = "";
        private int prePadding;
        private int postPadding;
        private String conversion = "";
        private DateTime startTime;
        private DateTime endTime;
        /// <summary>
        /// Loose files added by GetReadyRecordings get 0 here; RecurringRecording.Delete uses this
        /// column to find unfinished children.
        /// </summary>
        private int recurrenceParentID;
        private int quality;
        private int atCompletion;

        public int Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        public string Reason
        {
            get { return this.reason; }
            set { this.reason = value; }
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

        public int RecurrenceParentID
        {
            get
            {
                return this.recurrenceParentID;
            }
            set
            {
                this.recurrenceParentID = value;
            }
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
        /// Joins id, start time, end time, channel and status with commas, with times in the
        /// current culture's default format; for id 9, channel 3 and status 2 it reads
        /// "REC:9,&lt;start&gt;,&lt;end&gt;,3,2". It shares the REC: prefix with
        /// RecurringRecording.Hash, and a change of status alone changes the string.
        /// </summary>
        public string Hash()
        {

            return
                "REC:" + this.id.ToString() + "," +
                this.startTime.ToString() + "," +
                this.endTime.ToString() + "," +
                this.channel + "," +
                this.status;

        }

        /// <summary>
        /// Deletes the recorded file first, but only for completed rows whose Name points at an
        /// existing file, then deletes the database row by id. The two steps have separate try
        /// blocks: a file that cannot be deleted is silently ignored and the row is still removed,
        /// while a database error is logged.
        /// </summary>
        public void Delete()
        {
            try
            {
                if (this.status == ScheduledRecording.STATUS_COMPLETED)
                {
                    if (System.IO.File.Exists(this.Name))
                    {
                        System.IO.File.Delete(this.Name);
                    }
                }
            }
            catch (Exception) { }
            try
            {

                DatabaseHelper db = DatabaseHelper.GetInstance();

                System.Data.Common.DbConnection con = db.GetDatabaseConnection();

                // create delete recording schedule command
                System.Data.Common.DbCommand dbDeleteCommand = con.CreateCommand();
                // Only this row is removed; the parent RecurringRecording, if any, is untouched.
                dbDeleteCommand.CommandText = "delete from privitiaScheduledRecording where ID=" + this.id;

                dbDeleteCommand.ExecuteNonQuery();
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
                    // The five ? markers, in order, are name, reason, start time, end time and
                    // conversion; recurrenceParentID, quality and atCompletion are written as
                    // numbers in the text.
                    dbCmd.CommandText = "insert into privitiaScheduledRecording " +
                        "(CHANNEL, RECORDING_NAME, STATUS, REASON, PRE_PADDING, POST_PADDING, START_TIME" +
                        ", END_TIME, CONVERSION, RECURRENCE_PARENT_ID" +
                        ", QUALITY, AT_COMPLETION" +
                        ") values (" +
                        channel + ", ?, " + status + ", ?, " + prePadding + ", " + postPadding + ", ?, ?, ?, " + recurrenceParentID +
                        ", " + quality +
                        ", " + atCompletion + ")";
                    // Added in the exact order of the placeholders, since the unnamed markers are
                    // filled by position.
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@RECORDING_NAME", System.Data.DbType.String));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@REASON", System.Data.DbType.String));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@START_TIME", System.Data.DbType.DateTime));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@END_TIME", System.Data.DbType.DateTime));
                    dbCmd.Parameters.Add(db.GetDatabaseParameter("@CONVERSION", System.Data.DbType.String));

                    dbCmd.Parameters[0].Value = recordingName;
                    dbCmd.Parameters[0].DbType = System.Data.DbType.String;

                    dbCmd.Parameters[1].Value = reason;
                    dbCmd.Parameters[1].DbType = System.Data.DbType.String;

                    // Start and end are rebuilt from their parts, which drops fractions of a
                    // second and the Kind. A UTC 19:00:05.4 is stored as 19:00:05 and later read
                    // back as UTC by the loader.
                    dbCmd.Parameters[2].Value = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, startTime.Second);
                    dbCmd.Parameters[2].DbType = System.Data.DbType.DateTime;

                    dbCmd.Parameters[3].Value = new DateTime(endTime.Year, endTime.Month, endTime.Day, endTime.Hour, endTime.Minute, endTime.Second);
                    dbCmd.Parameters[3].DbType = System.Data.DbType.DateTime;

                    dbCmd.Parameters[4].Value = conversion;
                    dbCmd.Parameters[4].DbType = System.Data.DbType.String;

                    dbCmd.ExecuteNonQuery();

                    dbLastIDCmd = con.CreateCommand();
                    dbLastIDCmd.CommandText = "select @@identity";
                    queryResult = dbLastIDCmd.ExecuteScalar();

                    this.id = Convert.ToInt32(queryResult);
                }
                else
                {  // update
                    dbUpdateCmd = con.CreateCommand();
                    // Overwrites every column of the row whose ID equals id, using the same five
                    // markers in the same order as the insert.
                    dbUpdateCmd.CommandText = "update privitiaScheduledRecording set " +
                        "CHANNEL=" + channel +
                        ", RECORDING_NAME=?, STATUS=" + status +
                        ", REASON=?, PRE_PADDING=" + prePadding +
                        ", POST_PADDING=" + postPadding +
                        ", START_TIME=?, END_TIME=?, CONVERSION=?, RECURRENCE_PARENT_ID=" + recurrenceParentID +
                        ", QUALITY=" + quality +
                        ", AT_COMPLETION=" + atCompletion +
                        " where ID = " + id;

                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@RECORDING_NAME", System.Data.DbType.String));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@REASON", System.Data.DbType.String));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@START_TIME", System.Data.DbType.DateTime));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@END_TIME", System.Data.DbType.DateTime));
                    dbUpdateCmd.Parameters.Add(db.GetDatabaseParameter("@CONVERSION", System.Data.DbType.String));

                    dbUpdateCmd.Parameters[0].Value = recordingName;
                    dbUpdateCmd.Parameters[0].DbType = System.Data.DbType.String;

                    dbUpdateCmd.Parameters[1].Value = reason;
                    dbUpdateCmd.Parameters[1].DbType = System.Data.DbType.String;

                    dbUpdateCmd.Parameters[2].Value = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, startTime.Second);
                    dbUpdateCmd.Parameters[2].DbType = System.Data.DbType.DateTime;

                    dbUpdateCmd.Parameters[3].Value = new DateTime(endTime.Year, endTime.Month, endTime.Day, endTime.Hour, endTime.Minute, endTime.Second);
                    dbUpdateCmd.Parameters[3].DbType = System.Data.DbType.DateTime;

                    dbUpdateCmd.Parameters[4].Value = conversion;
                    dbUpdateCmd.Parameters[4].DbType = System.Data.DbType.String;

                    dbUpdateCmd.ExecuteNonQuery();
                }

                DatabaseHelper.GetInstance().FreeDatabaseConnection(con);
            }
            catch (Exception ex)
            {
                con?.Close();
                Logger.Error("Unexpected error saving ScheduledRecording: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns pending and in-progress rows (status 0 or 1), oldest START_TIME first.
        /// </summary>
        public static List<ScheduledRecording> GetPendingRecordings()
        {
            return ScheduledRecording.GetAllScheduledRecordings("where status < " + STATUS_COMPLETED);

        }

        /// <summary>
        /// Returns recording, completed and failed rows newest first. Before that, it registers any
        /// qualifying .ts or .mpg file in the recording directory that no row names yet. New files
        /// are saved as completed rows and the whole list is loaded again, so the result contains
        /// them with their new ids. If the directory scan fails, the error is logged and the list
        /// loaded before the scan is returned.
        /// </summary>
        public static List<ScheduledRecording> GetReadyRecordings()
        {
            List<ScheduledRecording> ret = ScheduledRecording.GetAllScheduledRecordings("where status >= " + STATUS_RECORDING, true);

            List<string> files = new List<string>();
            foreach (ScheduledRecording sr in ret)
            {
                // Known names are lowercased so the directory check below ignores letter case. The
                // match is still on the full path text, so a stored name only matches when written
                // in the same form that Directory.GetFiles returns.
                files.Add(sr.Name.ToLower());
            }

            // search the file system for any loose mpg or .ts files and add them too
            try
            {
                List<ScheduledRecording> newrecords = new List<ScheduledRecording>();
                List<String> filenames = new List<string>();
                // Directory.GetFiles returns paths built from the setting value, so each file name
                // here carries the recording directory prefix.
                filenames.AddRange(System.IO.Directory.GetFiles(SystemSettings.GetInstance().GetSetting("/Settings/RecordingDirectory"),"*.ts"));
                filenames.AddRange(System.IO.Directory.GetFiles(SystemSettings.GetInstance().GetSetting("/Settings/RecordingDirectory"), "*.mpg"));
                foreach (String filename in filenames)
                {
                    if (!files.Contains(filename.ToLower())) 
                    {
                        // Recorded straight away so a path is considered only once, whether or not
                        // it passes the checks below.
                        files.Add(filename.ToLower());
                        // Files whose names begin with livetv- or iphone-, in any letter case, are
                        // skipped.
                        if ((!System.IO.Path.GetFileName(filename).ToLower().StartsWith("livetv-")) && (!System.IO.Path.GetFileName(filename).ToLower().StartsWith("iphone-")))
                        {
                            // can we actually open the file for read
                            // i.e. is it still being recorded to?
                            bool canAccess = false;
                            try {
                                // FileShare.None makes the open fail while any other handle holds
                                // the file, including a recorder still writing to it. The
                                // exception is swallowed and canAccess stays false, so the file is
                                // passed over on this call and no row is saved for it.
                                System.IO.FileStream fs = System.IO.File.Open(filename,
                                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
                                if (fs != null)
                                {
                                    canAccess = true;
                                    fs.Close();
                                }
                            }
                            catch (Exception) { }

                            System.IO.FileInfo fi = new System.IO.FileInfo(filename);
                            // Both tests must pass: a file of 1,000,000 bytes or less is skipped
                            // even when it can be opened.
                            if (canAccess && fi.Length > 1000000L) // ignore files smaller than 1 meg
                            {
                                ScheduledRecording r = new ScheduledRecording();
                                r.id = 0;
                                r.channel = 0;
                                r.recordingName = filename;
                                r.status = ScheduledRecording.STATUS_COMPLETED;
                                r.reason = "Extra file from directory";
                                // Start and end both take the file's UTC creation time, so such a
                                // row has zero length; channel and parent are both 0.
                                r.startTime = DateTime.SpecifyKind(fi.CreationTimeUtc, DateTimeKind.Utc);
                                r.endTime = DateTime.SpecifyKind(fi.CreationTimeUtc, DateTimeKind.Utc);
                                r.recurrenceParentID = 0;
                                newrecords.Add(r);
                            }
                        }
                    }
                }
                if (newrecords.Count > 0)
                {
                    foreach (ScheduledRecording sr in newrecords)
                    {
                        // Each new object has id 0, so Save inserts it.
                        sr.Save();
                    }
                    // Waits 2.5 seconds after the inserts, then reloads with the same filter and
                    // order, replacing the earlier list.
                    System.Threading.Thread.Sleep(2500);
                    // now reload the list
                    ret = ScheduledRecording.GetAllScheduledRecordings("where status >= " + STATUS_RECORDING, true);
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error loading 'ready' recordings: " + ex.ToString());
            }
            

            return ret;
        }

        /// <summary>
        /// Builds "where ID = n" from the integer and returns the first match, or null when none is
        /// found or loading failed.
        /// </summary>
        public static ScheduledRecording GetByID(int ID)
        {
            List<ScheduledRecording> srl = ScheduledRecording.GetAllScheduledRecordings("where ID = " + ID);
            if (srl.Count > 0)
            {
                return srl[0];
            }
            return null;
        }

        /// <summary>
        /// Orders by START_TIME ascending.
        /// </summary>
        private static List<ScheduledRecording> GetAllScheduledRecordings(string clause)
        {
            return ScheduledRecording.GetAllScheduledRecordings(clause, false);
        }
        
        /// <summary>
        /// Rows are sorted by START_TIME, ascending unless descending is true. A completed row whose
        /// file is missing may have its Name switched to the other extension; those rows are saved
        /// after the reader is closed.
        /// </summary>
        private static List<ScheduledRecording> GetAllScheduledRecordings(string clause, bool descending)
        {
            List<ScheduledRecording> results = new List<ScheduledRecording>();
            System.Data.Common.DbConnection con = null;
            try
            {
                // Completed rows whose Name is changed during reading are collected here and saved
                // only after the reader is closed.
                List<ScheduledRecording> fiddleList = new List<ScheduledRecording>();
                con = DatabaseHelper.GetInstance().GetDatabaseConnection();

                System.Data.Common.DbCommand dbRecCmd = con.CreateCommand();
                String cmd = "select * from privitiaScheduledRecording";
                if (clause != null)
                {
                    cmd += " " + clause;
                }
                // Ordering is appended after the optional clause, so a clause must not contain its
                // own order by.
                cmd += " order by START_TIME";
                if (descending)
                {
                    cmd += " DESC";
                }
                dbRecCmd.CommandText = cmd;
                System.Data.Common.DbDataReader recReader = dbRecCmd.ExecuteReader();
                // optimise the fetch speed by only retriving the column ordinals once
                int idxid = recReader.GetOrdinal("ID");
                int idxchn = recReader.GetOrdinal("CHANNEL");
                int idxnm = recReader.GetOrdinal("RECORDING_NAME");
                int idxsts = recReader.GetOrdinal("STATUS");
                int idxrsn = recReader.GetOrdinal("REASON");
                int idxpre = recReader.GetOrdinal("PRE_PADDING");
                int idxpst = recReader.GetOrdinal("POST_PADDING");
                int idxcnv = recReader.GetOrdinal("CONVERSION");
                int idxstt = recReader.GetOrdinal("START_TIME");
                int idxend = recReader.GetOrdinal("END_TIME");
                int idxrep = recReader.GetOrdinal("RECURRENCE_PARENT_ID");
                int idxqua = recReader.GetOrdinal("QUALITY");
                int idxact = recReader.GetOrdinal("AT_COMPLETION");
                while (recReader.Read())
                {
                    ScheduledRecording ri = new ScheduledRecording();
                    ri.id = recReader.GetInt32(idxid);
                    ri.channel = recReader.GetInt32(idxchn);
                    ri.recordingName = recReader.GetString(idxnm);
                    ri.status = recReader.GetInt32(idxsts);
                    ri.reason = recReader.GetString(idxrsn);
                    
                    ri.prePadding = recReader.GetInt32(idxpre);
                    ri.postPadding = recReader.GetInt32(idxpst);

                    ri.conversion = recReader.GetString(idxcnv);
                    // Times are labelled UTC without shifting the stored clock value.
                    ri.startTime = DateTime.SpecifyKind(recReader.GetDateTime(idxstt), DateTimeKind.Utc);
                    ri.endTime = DateTime.SpecifyKind(recReader.GetDateTime(idxend), DateTimeKind.Utc);

                    ri.recurrenceParentID = recReader.GetInt32(idxrep);

                    ri.quality = recReader.GetInt32(idxqua);
                    ri.atCompletion = recReader.GetInt32(idxact);

                    // For a completed row the recorded file is looked up on disk. When it is
                    // missing, names with .ts and .mpg swapped are tried, and file errors here are
                    // ignored so the row is still returned.
                    if (ri.Status == ScheduledRecording.STATUS_COMPLETED)
                    {
                        try
                        {
                            if (!System.IO.File.Exists(ri.Name))
                            {
                                // Each ext is replaced by each ext2, and replacing an extension by
                                // itself just retests the same name. Trace for a missing
                                // "show.mpg" when "show.ts" exists: the .ts passes leave the name
                                // unchanged, then .mpg to .mpg fails, and .mpg to .ts finds
                                // "show.ts", which becomes the Name.
                                String[] exts = { ".ts", ".mpg" };
                                String[] exts2 = { ".mpg", ".ts" };
                                foreach (String ext in exts)
                                {
                                    foreach (String ext2 in exts2)
                                    {
                                        // String.Replace swaps every occurrence of the extension
                                        // text anywhere in the path, not only at the end.
                                        String filename = ri.Name.Replace(ext, ext2);
                                        if (System.IO.File.Exists(filename))
                                        {
                                            ri.Name = filename;
                                            fiddleList.Add(ri);
                                            // Leaves only the inner loop; the outer loop continues
                                            // and tests again using the updated Name.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                    }

                    results.Add(ri);

                }
                // The reader is closed and the connection handed back before any Save, since Save
                // opens its own connection; the comment below gives the reason.
                recReader.Close();
                DatabaseHelper.GetInstance().FreeDatabaseConnection(con);
                // Cleared so the catch block does not close a connection already returned to
                // DatabaseHelper.
                con = null;
                // do the fiddle - can't do this above as the recv library uses the
                // same database as tvservice, and it deadlocks
                foreach (ScheduledRecording sr in fiddleList)
                {
                    // Each saved row has a non-zero id, so Save updates RECORDING_NAME in place;
                    // results already holds the same objects with the new name.
                    sr.Save();
                }
                 
            }
            catch (Exception ex)
            {
                // Closing the connection also closes an open reader.
                con?.Close();
                // Rows read before the failure are still returned.
                Logger.Error("Unexpected error loading ScheduledRecording list: " + ex.ToString());
            }

            return results;
        }

    }
}
