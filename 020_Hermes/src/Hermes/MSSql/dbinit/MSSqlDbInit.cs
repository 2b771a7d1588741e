/*
 * Creates or upgrades a SQL Server schema and its stored procedures from embedded script sets, and
 * can write an equivalent full creation script as text. The constructor opens a data-access object
 * and applies session options before any script runs. UpdateDatabase works inside one transaction:
 * it reads the version row, chooses blank-database or upgrade scripts, appends role-membership
 * scripts, then repeatedly runs scripts and re-reads the version until no upgrade step remains.
 * Procedure scripts are then rerun when forced or when the stored procedure version is behind.
 * GetSchemaStatus compares versions by packing schema and procedure numbers into one 64-bit value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Hermes.MSSql.dbinit.scripts;
using ZENLEVIO.DorneMex.Common.SqlServer;
using System.Linq;
using SQLScriptBatcher;

namespace Hermes.MSSql.dbinit
{
    public class MSSqlDbInit : IDisposable
    {

        /// <summary>
        /// One data-access object carries every query and script batch for this instance and is
        /// released in Dispose.
        /// </summary>
        private readonly DataAccessBase _da;

        /// <summary>
        /// Raised once per non-empty batch, just before that batch runs, with the script and the
        /// batch index.
        /// </summary>
        public event Action<InitProgressEventArgs> InitProgress;

        /// <summary>
        /// GetSchemaUpdateScripts treats a stored schemaVersion equal to this value as fully
        /// upgraded. The string forms must match the integers. ProcScripts stamps its own
        /// CurrentProcsVersion, so if that value differs from this one, GetSchemaStatus never
        /// reports CurrentVersion after an update.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        public const int CurrentProcsVersion = 3;
        public const string CurrentSchemaVersionStr = "1";
        public const string CurrentProcsVersionStr = "3";

        public MSSqlDbInit(string connectionString)
        {
            _da = new DataAccessBase(connectionString, false);
            _da.AutoRetryConnect = false;
            // Runs SetConnectionOptionsSql once at construction, before any script.
            SetupConnectionParameters();
        }

        public void Dispose()
        {
            _da.Dispose();
        }

        /// <summary>
        /// Appears only in the text written by WriteFullDatabaseCreateScript. ExecuteScripts sends
        /// each batch as its own command and never sends this separator.
        /// </summary>
        private const string BatchSeparator = "GO";
        /// <summary>
        /// With xact_abort on, a runtime error in a batch aborts the whole transaction opened by
        /// UpdateDatabase. The same text heads the generated create script.
        /// </summary>
        private const string SetConnectionOptionsSql =
# region Connection Options
                                                        "-- Set connection parameters\r\n" +
                                                        "set ansi_defaults on\r\n" +
                                                        "set arithabort on\r\n" +
                                                        "set xact_abort on\r\n" +
                                                        "\r\n" +
                                                        "set cursor_close_on_commit off\r\n" +
                                                        "set implicit_transactions off\r\n";
#endregion

        private void SetupConnectionParameters()
        {
            _da.ExecuteNonQuery(CommandType.Text, SetConnectionOptionsSql);
        }

        /// <summary>
        /// Runs scripts in enumeration order and the batches of each script in index order, one
        /// command per batch.
        /// </summary>
        private void ExecuteScripts(IEnumerable<SQLScriptBatcher.SqlScript> scripts)
        {
            foreach (var script in scripts) {
                for(int i = 0; i < script.BatchCount; ++i) {
                    // filter out empty batches
                    if (script.Batches[i].Length == 0) {
                        continue;
                    }

                    {
                        // Copying the event to a local before the null check keeps a handler
                        // removed between the check and the call from causing a null invocation.
                        var evt = InitProgress;
                        if (evt != null) {
                            evt(new InitProgressEventArgs(script, i));
                        }
                    }

                    // Replace all newlines with cr+lf
                    var replaceNewLines = script.Batches[i].Replace("\n", "\r\n");
                    _da.ExecuteNonQuery(CommandType.Text, replaceNewLines);
                }
            }
        }

        /// <summary>
        /// Writes the same sequence a blank database goes through: schema and role creation, then
        /// the SchemaVersion script, the V0 schema scripts, and the procedure scripts. Each script
        /// is headed by a comment with its name, and each batch is followed by the separator.
        /// Nothing is executed, and no role members are added.
        /// </summary>
        public static void WriteFullDatabaseCreateScript(TextWriter tw)
        {
            // we just need this concatenation
            var allScripts = new List<SQLScriptBatcher.SqlScript>();
            allScripts.Add(LiteralScript.Create("CreateSchema", "CREATE SCHEMA hermes"));
            allScripts.Add(LiteralScript.Create("CreateRole", "CREATE ROLE r_hermes"));
            allScripts.AddRange(scripts.schema.SchemaScripts.Instance.GetBlankDbScripts());
            allScripts.AddRange(scripts.schema.SchemaScripts.Instance.GetV0Scripts());
            allScripts.AddRange(scripts.procs.ProcScripts.Instance.GetScripts());
            tw.Write(SetConnectionOptionsSql);
            tw.WriteLine(BatchSeparator);
            foreach(var script in allScripts) {
                tw.WriteLine("-- {0}", script.Name);
                foreach(var batch in script.Batches) {
                    tw.Write(batch.Replace("\n", "\r\n"));
                    // we need a newline before 'go' so that the sql interprets it correctly
                    // (the statement must end with a newline or semicolong or comment)
                    if (batch.Length == 0 || batch[batch.Length - 1] != '\n') {
                        tw.WriteLine();
                    }
                    tw.WriteLine(BatchSeparator);
                }
            }
        }

        /// <summary>
        /// Example for a fresh database: GetSchemaInfo(true) returns null, so the blank-database
        /// scripts run. If the row then reads schemaVersion 0, the V0 scripts run and set
        /// schemaVersion 1 and procsVersion -1. The next read maps 1 to null, which ends the loop,
        /// and -1 &lt; 3 triggers the procedure scripts.
        /// </summary>
        public void UpdateDatabase(MSSqlDbInitOptions options)
        {
            using(var tx = _da.BeginTransaction(IsolationLevel.Unspecified))
            {

                // get the schema info
                var schemaInfo = GetSchemaInfo(true);

                IEnumerable<SQLScriptBatcher.SqlScript> scripts;
                
                // A null result means the SchemaVersion table does not exist yet.
                if (schemaInfo == null) {
                    // need to initialize a new database
                    scripts = GetBlankDbScripts();
                }
                else {
                    scripts = GetSchemaUpdateScripts(schemaInfo);
                }

                // Each name is bracket-quoted with any ']' doubled, so "a]b" becomes [a]]b]. A
                // null name becomes an empty identifier. When the schema is already current, these
                // scripts are the only ones the loop runs.
                if (options.AddHermesRoleMembers != null) {
                    var postScript = options.AddHermesRoleMembers.Select(username => LiteralScript.Create(
                            "AddApplicationUser_" + username,
                            "ALTER ROLE r_hermes ADD MEMBER [" + (username ?? "").Replace("]", "]]") + "]"));
                    scripts = scripts == null ? postScript : scripts.Concat(postScript);
                }


                // Each pass re-reads the version row, because the scripts just run have changed
                // it. This lets one call climb through several versions.
                while(scripts != null) {

                    ExecuteScripts(scripts);

                    schemaInfo = GetSchemaInfo(false);

                    scripts = GetSchemaUpdateScripts(schemaInfo);
                }

                // schemaInfo is non-null at this point. Either the loop re-read it, or the first
                // read found the table and the loop did not run.
                if (options.ForceUpdateProcs || schemaInfo.ProcsVersion < MSSqlDbInit.CurrentProcsVersion)
                {
                    ExecuteScripts(GetProcUpdateScripts());
                }

                // Throwing before Commit leaves the transaction uncommitted.
                if (options.ForceRollback)
                {
                    throw new Exception("Forcing rollback for testing purposes");
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Only the first row is read. If the query returns no row, every field is filled with the
        /// placeholder "ERROR".
        /// </summary>
        public DbServerInfo GetServerInfo()
        {
            using(var reader = _da.ExecuteDataReader(CommandType.Text, "select @@SERVERNAME as ServerName, @@SERVICENAME as ServiceName, @@VERSION as Version, DB_NAME() as DbName")) {
                while(reader.Read()) {
                    return new DbServerInfo {
                        ServerName = (string)reader["ServerName"],
                        ServiceName = (string)reader["ServiceName"],
                        ServerVersion = (string)reader["Version"],
                        Database = (string)reader["DbName"],
                    };
                }
            }
            return new DbServerInfo {
                Database = "ERROR",
                ServerName = "ERROR",
                ServerVersion = "ERROR",
                ServiceName = "ERROR",
            };
        }

        /// <summary>
        /// The schema version fills the high 32 bits and the procedure version the low 32 bits, so
        /// the schema version decides the comparison first. For example, schema 1 with procs 2
        /// packs below schema 1 with procs 3 (OldVersion), and schema 0 with any non-negative procs
        /// value packs below either.
        /// </summary>
        private static ulong MakeVersion(int schemaVersion, int procsVersion)
        {
            return (((ulong)schemaVersion) << 32) | ((uint)procsVersion);
        }
        public static SchemaStatus GetSchemaStatus(HermesSchemaInfo info)
        {
            if (info == null) {
                return SchemaStatus.NotInstalled;
            }

            var expectedVersion = MakeVersion(CurrentSchemaVersion, CurrentProcsVersion);
            var infoVersion = MakeVersion(info.SchemaVersion, info.ProcsVersion);
            if (infoVersion < expectedVersion) {
                return SchemaStatus.OldVersion;
            }
            else if (infoVersion > expectedVersion) {
                return SchemaStatus.FutureVersion;
            }
            else {
                return SchemaStatus.CurrentVersion;
            }
        }
        /// <summary>
        /// Passing true first checks that the table exists and returns null when it does not. Only
        /// the first row is used, and the stored times are tagged as UTC. If the table exists but
        /// holds no rows, an exception is thrown.
        /// </summary>
        public HermesSchemaInfo GetSchemaInfo(bool check_for_no_schema)
        {
            if (check_for_no_schema) {
                var tableFound = _da.ExecuteScalar(CommandType.Text, "select 1 from information_schema.tables where table_schema = 'hermes' and table_name = 'SchemaVersion'");
                if (tableFound == null) {
                    return null;
                }
            }
            using (var reader = _da.ExecuteDataReader(CommandType.Text, "select * from hermes.SchemaVersion")) {
                while (reader.Read()) {
                    return new HermesSchemaInfo()
                    {
                        SchemaVersion = (int)reader["schemaVersion"],
                        ProcsVersion = (int)reader["procsVersion"],
                        Created = DateTime.SpecifyKind((DateTime)reader["createDtUtc"], DateTimeKind.Utc),
                        Updated = DateTime.SpecifyKind((DateTime)reader["updateDtUtc"], DateTimeKind.Utc)
                    };
                }
            }

            throw new InvalidOperationException("SchemaVersion query returned no rows?");
        }
        
        private List<SqlScript> SmartReorder(IEnumerable<SqlScript> scripts)
        {
            var g = new SQLScriptBatcher.DirectedGraph<SqlScript>();
            var results = new List<SqlScript>();
            foreach (var s in scripts) {
                g.AddNode(s, s.GetTablesCreated(), s.GetTablesReferenced());
                results.Add(s);
            }
            var cycles = g.GetTarjan().GetCycles();
            if (cycles.Length != 0) {
                var sw = new StringWriter();
                sw.WriteLine("Detected {0} cycles", cycles.Length);
                for (int i = 0; i < cycles.Length; ++i) {
                    sw.WriteLine();
                    sw.WriteLine("Cycle {0}:", (i+1));
                    foreach (var s in cycles[i]) {
                        sw.WriteLine("\t{0}", s.ToString());
                    }
                }
                throw new Exception(sw.ToString());
            }
            var comparer = new SqlScriptDependencySorter(g);
            results.Sort(comparer);
            return results;
        }
        /// <summary>
        /// Schema and role creation come ahead of the SchemaVersion resource script in the returned
        /// list.
        /// </summary>
        private IList<SqlScript> GetBlankDbScripts()
        {
            var l = new List<SqlScript> {
                    LiteralScript.Create("CreateSchema", "CREATE SCHEMA hermes"),
                    LiteralScript.Create("CreateRole", "CREATE ROLE r_hermes"),
            };
            l.AddRange(scripts.schema.SchemaScripts.Instance.GetBlankDbScripts());
            return l;
        }
        /// <summary>
        /// Maps the stored schema version to the next upgrade step. Version 0 yields the V0
        /// scripts, which end by setting version 1. Version 1 yields null, which stops
        /// UpdateDatabase's loop. Any other value throws before Commit.
        /// </summary>
        private IEnumerable<SqlScript> GetSchemaUpdateScripts(HermesSchemaInfo schemaInfo)
        {
            switch(schemaInfo.SchemaVersion) {
                    case 0:
                    return scripts.schema.SchemaScripts.Instance.GetV0Scripts();
                    case MSSqlDbInit.CurrentSchemaVersion:
                    return null;
                    default:
                    throw new Exception(string.Format("Don't know how to upgrade schema version {0}", schemaInfo.SchemaVersion));
            }
        }
        /// <summary>
        /// Always returns the full procedure set followed by the version stamp, never a subset.
        /// </summary>
        private IEnumerable<SqlScript> GetProcUpdateScripts()
        {
            return scripts.procs.ProcScripts.Instance.GetScripts();
        }
    }
}
