/*
 * Provides an abstract base that opens or creates a SQLite file and prepares it before use:
 * incremental auto-vacuum, an application id, WAL journaling and foreign keys, followed by schema
 * upgrades. Subclasses supply a script per version, and InitializeDatabase runs those scripts one
 * version at a time inside a single transaction, tracking progress in user_version. The
 * constructor creates the manager once; Manager hands it out until Dispose, and PerformMaintenance
 * reclaims free pages while holding the manager's lock.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace ZENLEVIO.DorneMex.Common.Sqlite
{
    public abstract class SqliteDatabase : IDisposable
    {
        /// <summary>
        /// Used only in log messages.
        /// </summary>
        private readonly string _connectionString;
        private readonly SQLiteDatabaseManager _manager;

        /// <summary>
        /// The first version whose script runs on a database whose user_version is still 0.
        /// </summary>
        protected const int MinimumDatabaseVersion = 1;
        private const long FccSqliteApplicationId = 0x14860024;

        public SqliteDatabase(string databaseFilePath, Action<string> log)
        {
            if (string.IsNullOrEmpty(databaseFilePath))
                throw new ArgumentNullException(nameof(databaseFilePath));
            Log = log ?? throw new ArgumentNullException(nameof(log));

            // Parsing through the builder yields the DataSource; names starting with ':' such as
            // :memory: and rooted paths are kept, while a relative name like orders.db is moved
            // into a fixed folder under the common application data directory.
            var builder = new SQLiteConnectionStringBuilder("Data Source=" + databaseFilePath);
            var dataSource = builder.DataSource;
            if (!string.IsNullOrEmpty(dataSource)
                && dataSource[0] != ':'
                && !Path.IsPathRooted(dataSource))
            {
                builder.DataSource = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Pellaren\Atlas\Databases",
                    dataSource);
            }
            _manager = InitializeDatabase(databaseFilePath, builder);
            _connectionString = builder.ToString();
        }

        public virtual void PerformMaintenance()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(SqliteDatabase));
            }
            lock (_manager.SyncRoot)
            {
                Log("Start maintenance: '" + _connectionString + "'");

                var pageCount = Convert.ToInt32(_manager.GetPragma(null, SqlitePragma.PageCount));
                var freelistCount = Convert.ToInt32(_manager.GetPragma(null, SqlitePragma.FreelistCount));

                // About one page in 75 is left free for reuse, e.g. 7500 pages with 300 free keeps
                // 100 and reclaims 200; with fewer than 75 pages the integer division keeps none.
                var spaceInPagesToLeave = pageCount / 75;
                var spaceInPagesToDefragment = freelistCount - spaceInPagesToLeave;
                if (spaceInPagesToDefragment > 0)
                {
                    _manager.CallPragma(null, SqlitePragma.Incremental, spaceInPagesToDefragment);
                }

                Log(string.Format("End maintenance '{0}': page_count={1}, free_count={2}", _connectionString, pageCount, freelistCount));
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
        #region Protected

        /// <summary>
        /// Returns the script that brings the schema to the given version; null or empty only
        /// advances user_version.
        /// </summary>
        protected abstract string GetSchemaScript(int previousVersion);
        protected abstract int CurrentDatabaseVersion { get; }

        protected virtual SQLiteDatabaseManager InitializeDatabase(string databaseFilePath, SQLiteConnectionStringBuilder connectionString)
        {
            Log($"Initializing SQLite database {connectionString}");

            // Checked before opening, because opening creates the file, which would make every
            // database look existing.
            var databaseExists = File.Exists(databaseFilePath);
            SQLiteConnection connection = new SQLiteConnection(connectionString.ToString()).OpenAndReturn();

            try
            {
                var manager = new SQLiteDatabaseManager(connection);

                // Setting auto_vacuum only takes effect on a new database or after a full vacuum;
                // it is what incremental maintenance relies on. It comes before application_id,
                // whose header write makes a new file no longer new.
                manager.SetPragma(null, SqlitePragma.AutoVacuum, "incremental");
                manager.SetPragma(null, SqlitePragma.ApplicationId, FccSqliteApplicationId);

                this.EnableWal(manager);
                // SQLite ignores foreign_keys changes inside a transaction, so this runs before
                // BeginTransaction.
                this.EnableForeignKeys(manager);

                using (var trans = manager.BeginTransaction())
                {
                    var oldUserVersion = manager.GetUserVersion(trans);
                    if (oldUserVersion < CurrentDatabaseVersion)
                    {
                        if (databaseExists)
                        {
                            // An existing file is copied to a timestamped name in the same folder,
                            // e.g. data.db to data-yyyyMMddHHmmss.db, before any upgrade script
                            // runs.
                            var fileDirectory = new FileInfo(databaseFilePath).Directory.FullName;
                            var dbFileShortName = Path.GetFileNameWithoutExtension(databaseFilePath);
                            if (!string.IsNullOrEmpty(fileDirectory) && !string.IsNullOrEmpty(dbFileShortName))
                            {
                                //Backup database
                                File.Copy(
                                    databaseFilePath,
                                    Path.Combine(fileDirectory, dbFileShortName + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".db"));
                            }
                        }

                        // Example: user_version 2 with CurrentDatabaseVersion 4 runs the scripts
                        // for 3 and then 4; re-reading user_version after each step lets a script
                        // that sets a higher version skip ahead.
                        var initialVersion = oldUserVersion == 0 ? MinimumDatabaseVersion : oldUserVersion + 1;
                        do
                        {
                            var schemaScript = GetSchemaScript(initialVersion);
                            if (!string.IsNullOrEmpty(schemaScript))
                            {
                                manager.ExecuteNonQuery(trans, schemaScript);
                            }

                            manager.SetUserVersion(trans, initialVersion);
                            oldUserVersion = manager.GetUserVersion(trans);
                            initialVersion = oldUserVersion + 1; //Increment database version to continue running compatibility scripts
                        } while (oldUserVersion < CurrentDatabaseVersion);

                        // Reached only after every step succeeds; an exception leaves the
                        // transaction uncommitted, so it is rolled back when disposed.
                        trans.Commit();
                    }
                }
                return manager;
            }
            catch
            {
                // On any failure the connection is closed and the exception rethrown, so no
                // half-initialized manager is returned.
                connection?.Close();
                connection = null;
                throw;
            }
        }

        protected virtual void EnableWal(SQLiteDatabaseManager manager)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(SqliteDatabase));
            }
            var mode = manager.GetPragma(null, SqlitePragma.JournalMode);
            // The mode is compared case-insensitively after conversion to text, and it is changed
            // only when it differs, so the log records only real changes.
            if (!"wal".Equals(Convert.ToString(mode), StringComparison.OrdinalIgnoreCase))
            {
                Log($"{_connectionString}: Changing database journal_mode from '{mode}' to 'wal'");
                manager.SetPragma(null, SqlitePragma.JournalMode, "wal");
            }
        }

        protected virtual void EnableForeignKeys(SQLiteDatabaseManager manager)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(SqliteDatabase));
            }
            manager.SetPragma(null, SqlitePragma.ForeignKeys, true);
        }

        /// <summary>
        /// A call with disposing false skips the manager but still marks the object disposed;
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    _manager.Dispose();
                }
                IsDisposed = true;
            }
        }

        #endregion
        #region Properties

        public SQLiteDatabaseManager Manager
        {
            get
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(nameof(SqliteDatabase));
                }
                return _manager;
            }
        }

        protected Action<string> Log { get; }
        protected bool IsDisposed { get; private set; }

        #endregion
    }
}
