/*
 * Base type for one input source on a board, and the loader that builds a board's sources from its
 * device rows. GetBoardSources maps each row's device_type string to a subclass and fills the
 * shared fields. It then lets each source load its own extra settings through LoadSpecifics, which
 * subclasses such as the DVB-S source override. Rows with an unrecognized device_type are logged
 * and skipped.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Collections.Generic;

namespace TVServices.Core
{
	public class BoardSource
	{
		protected int boardID;
		/// <summary>
		/// Id of the device row; the DVB-S source uses it as the key for its DiSEqC and LNB rows.
		/// </summary>
		protected int deviceSourceID;
		protected string friendlyName;
		/// <summary>
		/// The device_type text the source was loaded from; it stays null for sources created
		/// directly with new.
		/// </summary>
		protected string sourceType;
		protected int logicalNumber;

		public string SourceType
		{
			get { return sourceType; }
		}

		public int DeviceSourceID
		{
			get { return deviceSourceID; }
			set { deviceSourceID = value; }
		}

		/// <summary>
		/// Hook run after the shared fields are filled; the base does nothing.
		/// </summary>
		protected virtual void LoadSpecifics()
		{
		}

		/// <summary>
		/// Returns an empty list when the board has no device rows. If a row fails to read, the
		/// sources added before the failure are returned without their specifics loaded.
		/// </summary>
		public static List<BoardSource> GetBoardSources(Board board)
		{
			List<BoardSource> sources = new List<BoardSource>();
			DbConnection conn = null;
			try
			{
				DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
				conn = dbHelper.GetDatabaseConnection();

				DbCommand cmdTuners = conn.CreateCommand();
				cmdTuners.CommandText = "select * from hcwDevices where board_id=" + board.BoardID;
				DbDataReader reader = cmdTuners.ExecuteReader();
				while (reader.Read())
				{   // board source
					BoardSource src = null;
					string deviceType = reader.GetString(reader.GetOrdinal("device_type"));
                    // Matching is exact and case-sensitive, so a type such as "dvb-t", or one not
                    // listed, leaves src null and the row is skipped.
                    switch (deviceType)
                    {
                        case "Analog Tuner":
                            src = new BoardSourceAnalog();
                            break;
                        case "DVB-S":
                            src = new BoardSourceDVBS();
                            break;
                        case "DVB-T":
                            src = new BoardSourceDVBT();
                            break;
                        case "DVB-C":
                            src = new BoardSourceDVBC();
                            break;
                        case "ATSC":
                            src = new BoardSourceATSC();
                            break;
                        case "ATSC-MH":
                            src = new BoardSourceATSCMH();
                            break;
                        case "Clear QAM":
                            src = new BoardSourceQAM();
                            break;
                        case "DCR":
                            src = new BoardSourceDCR();
                            break;
                        case "DLNA":
                            src = new BoardSourceDLNA();
                            break;
                        case "FM":
                            src = new BoardSourceFMRadio();
                            break;
                    }
					Logger.Debug("Loading board source: " + deviceType);
                    if (src != null)
                    {
                        src.boardID = board.BoardID;
                        src.sourceType = deviceType;
                        src.deviceSourceID = reader.GetInt32(reader.GetOrdinal("id"));
                        src.friendlyName = reader.GetString(reader.GetOrdinal("friendly_name"));
                        src.logicalNumber = reader.GetInt32(reader.GetOrdinal("logical_device_no"));
                        sources.Add(src);
                    }
				}
				reader.Close();
				dbHelper.FreeDatabaseConnection(conn);
				// Cleared so the catch block doesn't close a connection already handed back to the
				// helper.
				conn = null;

				// This runs after the reader is closed and the connection freed, because each
				// LoadSpecifics opens its own connection. Any error is logged and leaves a partial
				// or empty list.
				foreach (BoardSource src in sources)
				{   // load source specific settings
					src.LoadSpecifics();
				}
			}
			catch (Exception exc)
			{
				// Closing the connection also closes an open reader.
				conn?.Close();
				Logger.Error("Unexpected error loading board sources: " + exc.ToString());
			}
			return sources;
		}
	}
}
