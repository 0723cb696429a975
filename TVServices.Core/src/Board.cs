/*
 * Represents one tuner board as stored in the database, with its flags and a list of BoardSource
 * objects that decide which Supports* properties are true. Boards come from GetAllBoards, which
 * reads every board row, or from CreateNewBoard, which picks a source set from a device string and
 * inserts a board row plus one device row per source. Sources is filled from the database on first
 * access through BoardSource.GetBoardSources, so any Supports* or GetSourceByName call may query
 * the database. The _C methods return the same answers as 1/0 ints and a BSTR for non-.NET
 * callers. The database methods log their errors and do not throw them.
 */
using System;
using System.Data.Common;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TVServices.Core
{
	public class Board : IBoard
	{   // board settings
		/// <summary>
		/// Row id in hcwBoards; it also keys the device rows that GetBoardSources reads and the
		/// mapping rows that HasChannelMapping counts.
		/// </summary>
		private int boardID;
		private string friendlyName;
		private string description;
		private uint modelNo;
		private uint serialNo;
		private bool presentFlag;
		private bool removableFlag;
		private bool wizardShownFlag;
		/// <summary>
		/// Null until Sources is first read.
		/// </summary>
		private List<BoardSource> sources;

		#region properties
		public int BoardID
		{
			get { return boardID; }
			set { boardID = value; }
		}

		public string FriendlyName
		{
			get { return friendlyName; }
			set { friendlyName = value; }
		}

		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		public uint ModelNo
		{
			get { return modelNo; }
			set { modelNo = value; }
		}

		public uint SerialNo
		{
			get { return serialNo; }
			set { serialNo = value; }
		}
		public bool Present
		{
			get { return presentFlag; }
			set { presentFlag = value; }
		}

		public bool Removable
		{
			get { return removableFlag; }
			set { removableFlag = value; }
		}

		public bool WizardShown
		{
			get { return wizardShownFlag; }
			set { wizardShownFlag = value; }
		}

		/// <summary>
		/// True when any loaded source is a BoardSourceDVBT or derives from it, since the is test
		/// also matches subclasses; reading it loads Sources if not yet loaded. The other Supports*
		/// properties work the same way with their own source type.
		/// </summary>
		public bool SupportsDVBT
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceDVBT) { return true; }
				}
				return false;
			}
		}

		public bool SupportsDVBC
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceDVBC) { return true; }
				}
				return false;
			}
		}

		public bool SupportsDVBS
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceDVBS) { return true; }
				}
				return false;
			}
		}

		public bool SupportsATSC
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceATSC) { return true; }
				}
				return false;
			}
		}

		public bool SupportsATSCMH
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceATSCMH) { return true; }
				}
				return false;
			}
		}

		public bool SupportsQAM
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceQAM) { return true; }
				}
				return false;
			}
		}

		public bool SupportsDCR
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceDCR) { return true; }
				}
				return false;
			}
		}

		public bool SupportsDLNA
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceDLNA) { return true; }
				}
				return false;
			}
		}


		/// <summary>
		/// Tests the same BoardSourceAnalog type as SupportsAnalog, so the two always return the
		/// same value.
		/// </summary>
		public bool SupportsAnalogTuner
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceAnalog) { return true; }
				}
				return false;
			}
		}

    public bool SupportsFMRadio
    {
      get
      {
        // Unlike the other Supports* properties, this one writes a debug line on each call and on
        // each outcome.
        Logger.Debug("SupportsFMRadio called");
        foreach (BoardSource src in Sources)
        {
          if (src is BoardSourceFMRadio) { Logger.Debug("SupportsFMRadio found FM source"); return true; }
        }
        Logger.Debug("SupportsFMRadio did not find FM source");
        return false;
      }
    }
		public bool SupportsAnalog
		{
			get
			{
				foreach (BoardSource src in Sources)
				{
					if (src is BoardSourceAnalog) { return true; }
				}
				return false;
			}
		}

		/// <summary>
		/// Returns the first source whose SourceType equals name exactly (ordinal, case-sensitive),
		/// or null. SourceType is set only by BoardSource.GetBoardSources from the device_type
		/// column, e.g. "DVB-T" or "Clear QAM", so sources added in memory by CreateNewBoard never
		/// match.
		/// </summary>
		public BoardSource GetSourceByName(string name)
		{
			foreach (BoardSource src in Sources)
			{
				if (src.SourceType == name) { return src; }
			}
			return null;
		}
		/// <summary>
		/// Loads once: the first read queries device rows for the BoardID at that moment and caches
		/// the list, and later changes to BoardID don't reload it. A failed load yields an empty or
		/// partial list that stays cached.
		/// </summary>
		public List<BoardSource> Sources
		{
			get
			{
				if (sources == null)
				{
					sources = BoardSource.GetBoardSources(this);
				}
				return sources;
			}
		}

		/// <summary>
		/// Counts rows pairing this board with the channel; a count of 1 or more gives true. A NULL
		/// result or any query error gives false, with the error only logged.
		/// </summary>
		public bool HasChannelMapping(Channel channel)
		{
			bool result = false;
			try
			{
				DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
				DbConnection conn = dbHelper.GetDatabaseConnection();
				DbCommand cmd = conn.CreateCommand();
				cmd.CommandText = "select count(*) from privitiaBoardChannels where channel_id=" + channel.ID + " and board_id=" + BoardID;
				object obj = cmd.ExecuteScalar();
				int count = 0;
				if (!Convert.IsDBNull(obj))
				{
					count = Convert.ToInt32(obj);
				}
				cmd.Dispose();
				if (count > 0) { result = true; }
				DatabaseHelper.GetInstance().FreeDatabaseConnection(conn);
			}
			catch (Exception exc)
			{
				Logger.Debug("Unexpected error creating channel mapping: " + exc.ToString());
			}
			return result;
		}
		#endregion

		#region static methods
		/// <summary>
		/// Builds a board for a device string: each known string gets a fixed source list (e.g. one
		/// gets DVB-S, DVB-T and Analog), and a string that matches none adds no sources. The board
		/// row is then inserted with the next free id, and each source gets a device row whose
		/// generated id is stored in its DeviceSourceID. On a database error the board is still
		/// returned, holding whatever ids were set before the failure.
		/// </summary>
		public static Board CreateNewBoard(string device)
		{
			Board board = new Board();
			board.description = device;
			board.friendlyName = device;
            if (device == "HVR4000")
            {
                board.Sources.Add(new BoardSourceDVBS());
                board.Sources.Add(new BoardSourceDVBT());
                board.Sources.Add(new BoardSourceAnalog());
            }
            else if (device == "HVR1800")
			{
				board.Sources.Add(new BoardSourceATSC());
				board.Sources.Add(new BoardSourceQAM());
				board.Sources.Add(new BoardSourceAnalog());
			}
			else if (device == "Nova-T TD")
			{
				board.Sources.Add(new BoardSourceDVBT());
			}
			else if (device == "Nova-T")
			{
				board.Sources.Add(new BoardSourceDVBT());
			}
            else if (device == "HD-PVR")
            {
                board.Sources.Add(new BoardSourceAnalog());
            }
			try
			{
				DbConnection conn = DatabaseHelper.GetInstance().GetDatabaseConnection();
				DbCommand cmd = conn.CreateCommand();
				cmd.CommandText = "select max(id) from hcwBoards";
				object obj = cmd.ExecuteScalar();
				// The next id is max(id) + 1, so with ids 1 to 4 the board gets 5; an empty table
				// gives NULL and keeps the default 1.
				board.boardID = 1;
				if (!Convert.IsDBNull(obj))
				{
					board.boardID = Convert.ToInt32(obj) + 1;
				}
				DbCommand insert = conn.CreateCommand();
				// Only friendly_name goes in as a parameter. The row stores an empty description,
				// present_flag 1, removable_flag 0 and wizard_shown_flag 1, while the returned
				// object keeps device as its description and all its flags false.
				insert.CommandText = "insert into hcwBoards (id, friendly_name, description, model_no, serial_no, present_flag, removable_flag, wizard_shown_flag) values (" +
					board.boardID + ", ?, '', " + board.modelNo + ", " + board.serialNo + ", 1, 0, 1)";
				insert.Parameters.Add(DatabaseHelper.GetInstance().GetDatabaseParameter("@friendly_name", System.Data.DbType.String));
				insert.Parameters[0].DbType = System.Data.DbType.String;
				insert.Parameters[0].Value = board.friendlyName;
				insert.Parameters[0].Size = board.friendlyName.Length;
				insert.ExecuteNonQuery();
				// logical_device_no counts sources in list order from 0, so three sources get 0, 1
				// and 2.
				int cardNumber = 0;
				foreach (BoardSource src in board.sources)
				{
					// Only the six types below get a name, the one that GetBoardSources reads back.
					// Any other source keeps the empty string in all three columns.
					string sourceName = "";
					if (src is BoardSourceAnalog)
					{
						sourceName = "Analog Tuner";
					}
					else if (src is BoardSourceATSC)
					{
						sourceName = "ATSC";
					}
					else if (src is BoardSourceQAM)
					{
						sourceName = "Clear QAM";
					}
					else if (src is BoardSourceDCR)
					{
						sourceName = "DCR";
					}
					else if (src is BoardSourceDVBS)
					{
						sourceName = "DVB-S";
					}
					else if (src is BoardSourceDVBT)
					{
						sourceName = "DVB-T";
					}
					DbCommand cmd2 = conn.CreateCommand();
					// All three text columns derive from sourceName: for an ATSC source,
					// friendly_name and device_type are "ATSC" and source_name is "ATSC Source".
					cmd2.CommandText = "insert into hcwDevices (board_id, friendly_name, device_type, logical_device_no, source_name, enabled_flag) values (" +
						board.boardID + ", '" + sourceName + "', '" + sourceName + "', " + cardNumber + ", '" + sourceName + " Source', 1)";
					cmd2.ExecuteNonQuery();
					cmd = conn.CreateCommand();
					// @@identity returns the last identity value generated on this connection,
					// here the new device row's id; it becomes DeviceSourceID, the key for
					// source-specific rows such as the DVB-S settings.
					cmd.CommandText = "select @@identity";
					obj = cmd.ExecuteScalar();
					src.DeviceSourceID = Convert.ToInt32(obj);
					cardNumber++;
				}
				DatabaseHelper.GetInstance().FreeDatabaseConnection(conn);
			}
			catch (Exception exc)
			{
				Logger.Error("Unexpected error in Board.CreateNewBoard(): " + exc.ToString());
			}
			return board;
		}

		/// <summary>
		/// Writes only wizard_shown_flag, always as 1, whatever WizardShown holds; no other field
		/// of the board is saved.
		/// </summary>
		public void Save()
		{
			try
			{
				DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
				DbConnection conn = dbHelper.GetDatabaseConnection();
				DbCommand cmd = conn.CreateCommand();
				cmd.CommandText = "update hcwBoards set wizard_shown_flag=? where id=" + boardID;
				cmd.Parameters.Add(DatabaseHelper.GetInstance().GetDatabaseParameter("@wizard_shown_flag", System.Data.DbType.Byte));
				cmd.Parameters[0].DbType = System.Data.DbType.Byte;
				cmd.Parameters[0].Value = 1;
				cmd.ExecuteNonQuery();
				DatabaseHelper.GetInstance().FreeDatabaseConnection(conn);
			}
			catch (Exception exc)
			{
				Logger.Error("Unexpected error in Board.Save(): " + exc.ToString());
			}
		}

		/// <summary>
		/// Reads every board row without loading sources, which load later through Sources. On
		/// error, the boards read so far are returned.
		/// </summary>
		public static List<Board> GetAllBoards()
		{
			List<Board> boards = new List<Board>();
			DbConnection conn = null;
			try
			{
				DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
				conn = dbHelper.GetDatabaseConnection();
				DbCommand cmdBoards = conn.CreateCommand();
				cmdBoards.CommandText = "select * from hcwBoards";
				DbDataReader reader = cmdBoards.ExecuteReader();
				while (reader.Read())
				{   // board
					Board board = new Board();
					// id is read as a 16-bit integer and model_no and serial_no as 32-bit values
					// cast to uint, so the typed getters need column types that match.
					board.boardID = reader.GetInt16(reader.GetOrdinal("id"));
					board.friendlyName = reader.GetString(reader.GetOrdinal("friendly_name"));
					board.description = reader.GetString(reader.GetOrdinal("description"));
					board.modelNo = (uint)reader.GetInt32(reader.GetOrdinal("model_no"));
					board.serialNo = (uint)reader.GetInt32(reader.GetOrdinal("serial_no"));
					if (reader.GetByte(reader.GetOrdinal("present_flag")) > 0) { board.presentFlag = true; }
					if (reader.GetByte(reader.GetOrdinal("removable_flag")) > 0) { board.removableFlag = true; }
					// A NULL wizard_shown_flag counts as false; any nonzero byte in the three flag
					// columns counts as true.
					if (!reader.IsDBNull(reader.GetOrdinal("wizard_shown_flag")) && reader.GetByte(reader.GetOrdinal("wizard_shown_flag")) > 0) { board.wizardShownFlag = true; }
					boards.Add(board);
				}
				reader.Close();
				DatabaseHelper.GetInstance().FreeDatabaseConnection(conn);
			}
			catch (Exception exc)
			{
				// Closing the connection also closes an open reader.
				conn?.Close();
				Logger.Error("Unexpected error in Board.GetAllBoards(): " + exc.ToString());
			}
			return boards;
		}

		#endregion


		/// <summary>
		/// Allocates a BSTR copy of FriendlyName in unmanaged memory; the caller owns it and must
		/// free it with SysFreeString.
		/// </summary>
		public IntPtr GetFriendlyName_C()
		{
			return Marshal.StringToBSTR(this.FriendlyName);
		}

		/// <summary>
		/// Each _C method maps its bool to 1 for true and 0 for false, and the first one called may
		/// load Sources from the database.
		/// </summary>
		public int SupportsDVBT_C()
		{
			return SupportsDVBT ? 1 : 0;
		}

		public int SupportsDVBC_C()
		{
			return SupportsDVBC ? 1 : 0;
		}

		public int SupportsDVBS_C()
		{
			return SupportsDVBS ? 1 : 0;
		}

		public int SupportsATSC_C()
		{
			return SupportsATSC ? 1 : 0;
		}

		public int SupportsATSCMH_C()
		{
			return SupportsATSCMH ? 1 : 0;
		}

		public int SupportsQAM_C()
		{
			return SupportsQAM ? 1 : 0;
		}
        public int SupportsAnalogTuner_C()
        {
            return SupportsAnalogTuner ? 1 : 0;
        }
        public int SupportsFMRadio_C()
        {
            return SupportsFMRadio ? 1 : 0;
        }
		public int SupportsAnalog_C()
		{
			return SupportsAnalog ? 1 : 0;
		}

		public int SupportsDCR_C()
		{
			return SupportsDCR ? 1 : 0;
		}

		public int IsPresent_C()
		{
			return Present ? 1 : 0;
		}
	}
}
