/*
 * Adds a DiSEqC mode and a list of LNB settings to a DVB-S source and persists them keyed by
 * DeviceSourceID. LoadSpecifics, run by GetBoardSources, reads the mode from hcwDeviceSources and
 * replaces the LNB list from hcwSatelliteSources. SaveLNBs rewrites the mode row and inserts or
 * updates one satellite row per LNB. Frequencies are kept here as the stored values divided by
 * 1000, and DeviceSourceID must be set before either call, since it keys every query.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Collections.Generic;

namespace TVServices.Core
{
  public class BoardSourceDVBS : BoardSource
  {
    /// <summary>
    /// One LNB's settings; lnbID 0 marks an LNB not yet stored, which SaveLNBs inserts and then
    /// gives its new id.
    /// </summary>
    public class LNB
    {
        public int lnbID;
        public bool Enabled;
        public string FriendlyName = "LNB_1";
        public string SatelliteName = "0130 HOTBIRD 1,2,3,4,6 (13.0E)";
        public int LowOsc = 9750;
        public int HighOsc = 10600;
        public int LnbSwitch = 11700;
    }
    /// <summary>
    /// Stored as its int value, 0, 1 or 2, in the diseqc column.
    /// </summary>
    public enum DiseqcType
    {
      DISEQC_NONE = 0,
      DISEQC_SIMPLE = 1,
      DISEQC_10 = 2,
    }
    private DiseqcType diseqc = DiseqcType.DISEQC_NONE;
    /// <summary>
    /// LoadSpecifics replaces this list, so a reference taken from LNBs before a load no longer
    /// reflects the stored LNBs.
    /// </summary>
    private List<LNB> lnbs = new List<LNB>();
    public DiseqcType Diseqc
    {
      get { return diseqc; }
      set { diseqc = value; }
    }
    public List<LNB> LNBs
    {
      get { return lnbs; }
    }
    /// <summary>
    /// Statements run one by one without a transaction, so an error partway through leaves the
    /// earlier rows written; the error is logged.
    /// </summary>
    public void SaveLNBs()
    {
      DbConnection conn = null;
      try
      {
        DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
        conn = dbHelper.GetDatabaseConnection();
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "select max(id) from hcwSatelliteSources";
        object obj = cmd.ExecuteScalar();
        // New ids start at max(id) + 1 and count up, so with max 7 the first new LNB gets 8 and
        // the next gets 9; an empty table starts at 1.
        int lnbID = 1;
        if (!Convert.IsDBNull(obj))
        {
          lnbID = Convert.ToInt32(obj) + 1;
        }
        // The DiSEqC mode lives in hcwDeviceSources under this source's id, where LoadSpecifics
        // reads it.
        cmd.CommandText = "delete from hcwDeviceSources where id = ?";
        cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@id", System.Data.DbType.Int32));
        cmd.Parameters[0].Value = this.deviceSourceID;
        cmd.ExecuteNonQuery();
        cmd = conn.CreateCommand();
        cmd.CommandText = "insert into hcwDeviceSources (id, diseqc) values (?, ?)";
        cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@id", System.Data.DbType.Int32));
        cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@diseqc", System.Data.DbType.Int32));
        cmd.Parameters[0].Value = this.deviceSourceID;
        cmd.Parameters[1].Value = (int)diseqc;
        cmd.ExecuteNonQuery();
        int lnbNo = 1;
        foreach (LNB lnb in lnbs)
        {
          // The stored name comes from the LNB's position in the list (LNB_1, LNB_2, ...) and is
          // written only on insert; the update leaves friendly_name as it was, and
          // lnb.FriendlyName is not used.
          string friendlyName = "LNB_" + lnbNo;
          string enabled = "false";
          if (lnb.Enabled) { enabled = "true"; }
          DbCommand c = conn.CreateCommand();
          c.Parameters.Add(dbHelper.GetDatabaseParameter("@satellite", System.Data.DbType.String));
          c.Parameters[0].DbType = System.Data.DbType.String;
          c.Parameters[0].Value = lnb.SatelliteName ?? "";
          // An LNB with id 0 is inserted with active_source true and then takes the id it was
          // written under; any other LNB updates the row with its id.
          if (lnb.lnbID == 0)
          {
            // Frequencies are written times 1000, so 9750 is stored as 9750000; a value above
            // 2147483 overflows int before it reaches the query.
            c.CommandText = "insert into hcwSatelliteSources (id, friendly_name, device_source_id, low_osc, high_osc, lnb_switch, satellite, active_source, enabled_flag) values (" +
              lnbID + ", '" + friendlyName + "', " + this.deviceSourceID + ", " + lnb.LowOsc * 1000 + ", " + lnb.HighOsc * 1000 + ", " + lnb.LnbSwitch * 1000 + ", ?, true, " + enabled + ")";
            c.ExecuteNonQuery();
            lnb.lnbID = lnbID++;
          }
          else
          {
            c.CommandText = "update hcwSatelliteSources set low_osc=" + lnb.LowOsc * 1000 + ", high_osc=" + lnb.HighOsc * 1000 + ", lnb_switch=" + lnb.LnbSwitch * 1000 +
              ", satellite=?, enabled_flag=" + enabled + " where id = " + lnb.lnbID;
            c.ExecuteNonQuery();
          }
          c.Dispose();
          lnbNo++;
        }
        DatabaseHelper.GetInstance().FreeDatabaseConnection(conn);
      }
      catch (Exception exc)
      {
        conn?.Close();
        Logger.Error("Unexpected error saving LNBs: " + exc.ToString());
      }
    }
    /// <summary>
    /// Leaves diseqc unchanged when no hcwDeviceSources row exists or when the stored value is
    /// outside 0 to 2.
    /// </summary>
    protected override void LoadSpecifics()
    {
      DbConnection conn = null;
      try
      {
        DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
        conn = dbHelper.GetDatabaseConnection();

        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "select diseqc from hcwDeviceSources where id=" + this.deviceSourceID;
        object obj = cmd.ExecuteScalar();
        if (obj != null)
        {
          int diseqc = Convert.ToInt32(obj);
          if (diseqc == 0)
          {
            this.diseqc = DiseqcType.DISEQC_NONE;
          }
          else if (diseqc == 1)
          {
            this.diseqc = DiseqcType.DISEQC_SIMPLE;
          }
          else if (diseqc == 2)
          {
            this.diseqc = DiseqcType.DISEQC_10;
          }
        }

        // The list is replaced before reading, so an error partway through leaves only the LNBs
        // read so far.
        lnbs = new List<LNB>();
        DbCommand cmd2 = conn.CreateCommand();
        cmd2.CommandText = "select * from hcwSatelliteSources where device_source_id=" + this.deviceSourceID;
        DbDataReader reader = cmd2.ExecuteReader();
        while (reader.Read())
        {
          LNB lnb = new LNB();
          lnb.lnbID = reader.GetInt16(reader.GetOrdinal("id"));
          lnb.FriendlyName = reader.GetString(reader.GetOrdinal("friendly_name"));
          lnb.SatelliteName = reader.GetString(reader.GetOrdinal("satellite"));
          // Integer division truncates, so a stored 9750500 reads back as 9750.
          lnb.LowOsc = reader.GetInt32(reader.GetOrdinal("low_osc")) / 1000;
          lnb.HighOsc = reader.GetInt32(reader.GetOrdinal("high_osc")) / 1000;
          lnb.LnbSwitch = reader.GetInt32(reader.GetOrdinal("lnb_switch")) / 1000;
          lnb.Enabled = false;
          if (reader.GetBoolean(reader.GetOrdinal("enabled_flag"))) { lnb.Enabled = true; }
          lnbs.Add(lnb);
        }
        reader.Close();

        dbHelper.FreeDatabaseConnection(conn);
      }
      catch (Exception exc)
      {
        // Closing the connection also closes an open reader.
        conn?.Close();
        Logger.Error("Unexpected error loading DVB-S device specifics: " + exc.ToString());
      }
    }
  }
}
