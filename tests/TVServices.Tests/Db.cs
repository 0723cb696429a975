/*
 * Runs one-off SQL on a connection borrowed from DatabaseHelper and handed back afterwards, and
 * Clear issues one delete per named table. All test classes share this database, so the assembly
 * turns off parallel test runs.
 */
using System.Data.Common;
using TVServices.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TVServices.Tests
{
    /// <summary>Direct SQL on the test database, for setting up and checking what a job wrote.</summary>
    public static class Db
    {
        public static object Scalar(string sql)
        {
            DbConnection conn = DatabaseHelper.GetInstance().GetDatabaseConnection();
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            object result = cmd.ExecuteScalar();
            DatabaseHelper.GetInstance().FreeDatabaseConnection(conn);
            return result;
        }

        public static void Clear(params string[] tables)
        {
            foreach (string table in tables)
            {
                Scalar("delete from " + table);
            }
        }
    }
}
