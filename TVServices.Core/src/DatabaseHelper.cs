/*
 * Provides one process-wide database access point: a single instance, built when the type is first
 * used, reads the ODBC data source entry from the registry for the database file, connection
 * string and provider factory name, then picks that factory from the installed ADO.NET providers.
 * Connections come from a lock-guarded stack, so GetDatabaseConnection reuses one handed back
 * through FreeDatabaseConnection and opens a new one only when the stack is empty. Parameters are
 * made by the same factory, so they match the chosen provider. CheckForRequiredUpdates brings
 * older database files up to the current schema by trying each change and ignoring failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;

using Microsoft.Win32;

namespace TVServices.Core
{
    public class DatabaseHelper
    {
        /// <summary>
        /// Created by the static initialiser, so the registry read and provider search run once,
        /// before the first GetInstance returns.
        /// </summary>
        private static DatabaseHelper singleton = new DatabaseHelper();
        /// <summary>
        /// Holds connections given back by callers; a popped connection is reused as it is, with no
        /// check that it is still open.
        /// </summary>
        private Stack connectionPool = new Stack();

        private DbProviderFactory dbProviderFactory;
        private String dbConnectionString;
        private String dbProviderFactoryString;
        private String dbIdentityQuery;
        private String databaseError;

        /// <summary>
        /// Registry values override the defaults one by one, so a key holding only DBQ keeps the
        /// default connection string, built around that file.
        /// </summary>
        private DatabaseHelper()
        {
            RegistryKey privitiaRegKey = Registry.LocalMachine.OpenSubKey(@"Software\ODBC\ODBC.ini\PRIVITIA_mdb", false);
            if (privitiaRegKey == null)
            {
                // Falls back to the 32-bit registry view when the key is not in the native one.
                privitiaRegKey = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\ODBC\ODBC.ini\PRIVITIA_mdb", false);
            }
            // If neither key exists, every value below takes its default.
            String dbFile = (String)privitiaRegKey?.GetValue("DBQ") ?? @"C:\Users\Public\WinTV\Channel Database\privitiaChanDB_5.mdb";

            // The same key may name another provider factory and its connection string; the Jet
            // ones stay the defaults.
            dbConnectionString = (String)privitiaRegKey?.GetValue("ConnectionString") ?? "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=\"" + dbFile + "\";User Id=admin;Password=";
            dbProviderFactoryString = (String)privitiaRegKey?.GetValue("ProviderFactory") ?? "System.Data.OleDb.OleDbFactory";
            privitiaRegKey?.Close();
            dbIdentityQuery = "select @@identity";

            try
            {
                System.Data.Common.DbProviderFactories.GetFactoryClasses();

                // Factories are matched on the full type name of their instance; the first match
                // wins and the search stops.
                foreach (DataRow dr in DbProviderFactories.GetFactoryClasses().Rows)
                {
                    try
                    {
                        DbProviderFactory dbpf = DbProviderFactories.GetFactory(dr);
                        Logger.Debug("Installed ADO.NET Provider: " + dbpf.GetType().FullName);
                        if (dbpf.GetType().FullName == dbProviderFactoryString)
                        {
                            dbProviderFactory = dbpf;
                            Logger.Debug("...using " + dbpf.GetType().FullName);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // A provider that cannot be loaded is skipped so the remaining ones can
                        // still be tried.
                        continue;
                    }
                }
                // With no factory found, every later connection request returns null and
                // GetDatabaseParameter throws.
                if (dbProviderFactory == null)
                {
                    Logger.Error("Unable to locate DB Provider Factory...about to crash");
                }
            }
            catch (Exception e)
            {
                // databaseError is set only here, when listing the factories itself fails; a
                // factory that is merely missing leaves it null.
                databaseError = e.Message;
                Logger.Debug("Unexpected error locating DBProviderFactory: " + e.ToString());
            }
        }

        public static DatabaseHelper GetInstance()
        {
            return singleton;
        }

        public string GetDatabaseError()
        {
            return this.databaseError;
        }

        /// <summary>
        /// Returns false only when no connection can be had, otherwise true whatever the migrations
        /// did. Each try block is one schema step whose first statement fails when the change is
        /// already present, which skips the backfill updates after it, so those run only on the run
        /// that adds the column.
        /// </summary>
        public bool CheckForRequiredUpdates()
        {
            DbConnection dbConnection = this.GetDatabaseConnection();
            if (dbConnection == null)
            {
                // couldn't connect to database...this is usually indicative of a problem elsewhere
                return false;
            }

            // add use_blaster to the privitiaServiceAnalogue table
            try
            {
                DbCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.CommandText = "ALTER TABLE privitiaServiceAnalogue ADD COLUMN use_blaster SMALLINT";
                dbCommand.ExecuteNonQuery();

                dbCommand = dbConnection.CreateCommand();
                // Rows with tuner_format 3 get 1, then every row still null gets 0.
                dbCommand.CommandText = "update privitiaServiceAnalogue set use_blaster=1 where tuner_format=3";
                dbCommand.ExecuteNonQuery();

                dbConnection.CreateCommand();
                dbCommand.CommandText = "update privitiaServiceAnalogue set use_blaster=0 where use_blaster is null";
                dbCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // this command will fail if the table already has the column so ignore...
            }

            // add column for selecting audio input (line/tuner) for analogue services
            try
            {
                DbCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.CommandText = "ALTER TABLE privitiaServiceAnalogue ADD COLUMN audio_input SMALLINT";
                dbCommand.ExecuteNonQuery();

                dbCommand = dbConnection.CreateCommand();
                dbCommand.CommandText = "update privitiaServiceAnalogue set audio_input=0";
                dbCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // this command will fail if the table already has the column so ignore...
            }

            // add the new tables to support ATSC ratings region dimensions
            try
            {
                // The three tables are created in order within one block, so if the first already
                // exists the other two are not tried.
                DbCommand ratingRegion = dbConnection.CreateCommand();
                ratingRegion.CommandText = "CREATE TABLE privitiaRatingRegion (rating_region SMALLINT NOT NULL, rating_region_name VARCHAR(200), version SMALLINT NOT NULL)";
                ratingRegion.ExecuteNonQuery();

                ratingRegion = dbConnection.CreateCommand();
                ratingRegion.CommandText = "CREATE TABLE privitiaRatingDimension (rating_region SMALLINT NOT NULL, rating_dimension SMALLINT NOT NULL, dimension_name VARCHAR(200), graduated_scale SMALLINT NOT NULL)";
                ratingRegion.ExecuteNonQuery();

                ratingRegion = dbConnection.CreateCommand();
                ratingRegion.CommandText = "CREATE TABLE privitiaRatingDimensionValues (rating_region SMALLINT NOT NULL, rating_dimension SMALLINT NOT NULL, rating_dimension_value SMALLINT NOT NULL, abbrev_rating_value VARCHAR(200), rating_value VARCHAR(200))";
                ratingRegion.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // this command will fail if the tables already exist so ignore...
            }

            // add epg_source to the privitiaChannels table
            try
            {
                DbCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.CommandText = "ALTER TABLE privitiaChannels ADD COLUMN epg_source VARCHAR(200)";
                dbCommand.ExecuteNonQuery();

                dbCommand = dbConnection.CreateCommand();
                dbCommand.CommandText = "update privitiaChannels set epg_source='default'";
                dbCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // this command will fail if the table already has the column so ignore...
            }


            // The connection is closed here instead of going back to the pool.
            dbConnection.Close();
            return true;
        }

        /*
         * Retrieves a reusable database connection
         */
        public DbConnection GetDatabaseConnection()
        {
            DbConnection dbConnection = null;

            // Locking the stack's SyncRoot, as FreeDatabaseConnection does, keeps the count check
            // and pop together across threads; a new connection is also opened while the lock is
            // held.
            lock (this.connectionPool.SyncRoot)
            {
                try
                {
                    if (this.connectionPool.Count > 0)
                    {
                        dbConnection = (DbConnection)this.connectionPool.Pop();
                    }
                    else
                    {
                        // Throws when no provider factory was found, and the catch below turns
                        // that into a null result.
                        dbConnection = dbProviderFactory.CreateConnection();
                        dbConnection.ConnectionString = dbConnectionString;
                        dbConnection.Open();                        
                    }
                }
                catch (Exception e)
                {
                    // A connection that could not be opened is not handed out.
                    dbConnection = null;
                    Logger.Error("Unexpected critical error getting database connection: " + e.ToString());
                }
            }

            return dbConnection;
        }

        /// <summary>
        /// A pushed connection is handed out again unchanged by a later GetDatabaseConnection, so
        /// it must still be open and the caller must not use it afterwards.
        /// </summary>
        public void FreeDatabaseConnection(DbConnection connection)
        {
            lock (this.connectionPool.SyncRoot)
            {
                this.connectionPool.Push(connection);
            }
        }

        /// <summary>
        /// Sets only name and type; callers set Value, and Size for strings, before executing.
        /// </summary>
        public DbParameter GetDatabaseParameter(String name, DbType type)
        {
            DbParameter dbParameter = this.dbProviderFactory.CreateParameter();
            dbParameter.ParameterName = name;
            dbParameter.DbType = type;

            return dbParameter;
        }

        /// <summary>
        /// Always the fixed identity select set in the constructor, whatever provider is in use.
        /// </summary>
        public String GetDatabaseIdentityQuery()
        {
            return dbIdentityQuery;
        }
    }
}
