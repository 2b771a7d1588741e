/*
 * Creates and holds the process-wide database handles, choosing SQL Server or SQLite
 * implementations from the "DatabaseType" setting, which defaults to "sqlite". Initialize must run
 * before any property is read, because every property stays null until then. It builds the FCC,
 * log, offline store-and-forward, OPI and PosiTouch handles in that order, so an unsupported type
 * throws from the first factory and leaves all of them unset. For SQLite, each file sits under one
 * configured root folder, and each wrapper's messages go to the given logger at Info level.
 * Dispose releases the same five handles and expects Initialize to have completed.
 */
using System;
using System.Configuration;
using OperaServiceLibrary.Offline;
using OperaServiceLibrary.OpiAdapter;
using OperaServiceLibrary.PosiTouch;
using WelsaLor.Logging;
using WelsaLor.Utilities;
using System.IO;
using ZENLEVIO.DorneMex.Common.Sqlite;

namespace OperaServiceLibrary.Data
{
    internal class Database
    {
		public const string FccSqlConnectionKey = "FCC";

        /// <summary>
        /// Read once when the type initializes. Each factory lowercases it before matching, so
        /// "SQLite" selects the same branch as "sqlite".
        /// </summary>
        private static readonly string _databaseType = ConfigurationManagerEx.GetStringSetting("DatabaseType", "sqlite");
        /// <summary>
        /// Environment variables in the setting are expanded. A missing setting becomes "", which
        /// makes Path.Combine return the bare file name, so the file resolves against the current
        /// directory.
        /// </summary>
        private static readonly string _sqliteDatabaseRootPath = Environment.ExpandEnvironmentVariables(ConfigurationManagerEx.GetStringSetting("SqliteDatabaseRootPath", "") ?? "");
		private static readonly string _sqlConnectionString = Environment.ExpandEnvironmentVariables(ConfigurationManager.ConnectionStrings[FccSqlConnectionKey]?.ConnectionString ?? "");

        public static IFccDatabase FccDatabase { get; private set; }

        public static ILogDatabase LogDatabase { get; private set; }

        public static PellaRen.StoreAndForwardComponent.SafDatabase<OfflineData, OfflineData> OfflineDatabase { get; private set; }

        public static IOpiDatabase OpiDatabase { get; private set; }

        public static IPosiTouchDatabase PosiTouchDatabase { get; private set; }

        /// <summary>
        /// Each handle is created from scratch, so calling this twice replaces the earlier handles
        /// without disposing them.
        /// </summary>
        public static void Initialize(Logger logger)
        {
            FccDatabase = CreateFccDatabase(logger);
            LogDatabase = CreateLogDatabase(logger);
            // Built whatever DatabaseType says, using the shared configuration and handler
            // singletons.
            OfflineDatabase = new PellaRen.StoreAndForwardComponent.SafDatabase<OperaServiceLibrary.Offline.OfflineData, OperaServiceLibrary.Offline.OfflineData>(SfcConfiguration.Instance, SfcHandler.Instance, logger);
            OpiDatabase = CreateOpiDatabase(logger);
            PosiTouchDatabase = CreatePosiTouchDatabase(logger);
        }

        public static void Dispose()
        {
            FccDatabase.Dispose();
            ((IDisposable)LogDatabase).Dispose();
            OfflineDatabase.Dispose();
            OpiDatabase.Dispose();
            PosiTouchDatabase.Dispose();
        }

        private static IFccDatabase CreateFccDatabase(Logger logger)
        {
            // The same three-way switch is repeated in each factory, so a new database type has to
            // be added to all four.
            switch (_databaseType.ToLower())
            {
                case "sqlserver":
                    return new FccSqlServer();
                case "sqlite":
                    // The SQL Server branch takes no arguments. The SQLite branch opens a
                    // file-backed database and hands its Manager to the FCC wrapper.
                    return new FccSqlite(new FccSqliteDatabase(
                        databaseFilePath: CreateDatabaseFilePath("Fcc.db"),
                        log: (message) => logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, message)).Manager);
                default:
                    throw new NotSupportedException("FccDatabase type " + _databaseType + " is not supported");
            }
        }

        private static ILogDatabase CreateLogDatabase(Logger logger)
        {
            switch (_databaseType.ToLower())
            {
                case "sqlserver":
                    return new LogSqlServer();
                case "sqlite":
                    return new LogSqlite(new LogSqliteDatabase(
                        databaseFilePath: CreateDatabaseFilePath("Log.db"),
                        log: (message) => logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, message)).Manager);
                default:
                    throw new NotSupportedException("LogDatabase type " + _databaseType + " is not supported");
            }
        }

        private static IOpiDatabase CreateOpiDatabase(Logger logger)
        {
            switch (_databaseType.ToLower())
            {
                case "sqlserver":
                    return new OpiSqlServer();
                case "sqlite":
                    return new OpiSqlite(new OpiSqliteDatabase(
                        databaseFilePath: CreateDatabaseFilePath("Opi.db"),
                        log: (message) => logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, message)).Manager);
                default:
                    throw new NotSupportedException("OpiDatabase type " + _databaseType + " is not supported");
            }
        }

        private static IPosiTouchDatabase CreatePosiTouchDatabase(Logger logger)
        {
            switch (_databaseType.ToLower())
            {
                case "sqlserver":
                    return new PosiTouchSqlServer();
                case "sqlite":
                    return new PosiTouchSqlite(new PosiTouchSqliteDatabase(
                        databaseFilePath: CreateDatabaseFilePath("PosiTouch.db"),
                        log: (message) => logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, message)).Manager);
                default:
                    throw new NotSupportedException("PosiTouchDatabase type " + _databaseType + " is not supported");
            }
        }

        /// <summary>
        /// For example, a root of "C:\Data" and "Opi.db" give "C:\Data\Opi.db".
        /// </summary>
        private static string CreateDatabaseFilePath(string fileName)
        {
            return Path.Combine(_sqliteDatabaseRootPath, fileName);
        }
    }
}
