using System;
using System.Collections.Generic;
using System.IO;
using ZENLEVIO.DorneMex.Common.Sqlite;
using Xunit;

namespace Enterprise.Tests.DorneMexCommon
{
    public sealed class SqliteDatabaseTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dmc-" + Guid.NewGuid().ToString("N"));

        // The base constructor builds the schema, so the version and the script log are static.
        private sealed class VersionedDatabase : SqliteDatabase
        {
            public static int Version;
            public static readonly List<int> ScriptsRun = new List<int>();

            public VersionedDatabase(string path) : base(path, _ => { }) { }

            protected override int CurrentDatabaseVersion => Version;

            protected override string GetSchemaScript(int previousVersion)
            {
                ScriptsRun.Add(previousVersion);
                switch (previousVersion)
                {
                    case 1: return "create table item (id integer primary key, name text);";
                    case 2: return null;
                    default: return "alter table item add column qty integer not null default(3);";
                }
            }
        }

        public SqliteDatabaseTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void NewFileGetsEveryScriptAndAnOlderFileIsBackedUpAndUpgraded()
        {
            var path = Path.Combine(_dir, "fcc.db");
            var run = VersionedDatabase.ScriptsRun;
            VersionedDatabase.Version = 2;
            using (var db = new VersionedDatabase(path))
            {
                db.Manager.ExecuteNonQuery(null, "insert into item (name) values ('a')");
                Assert.Equal(2, db.Manager.GetUserVersion(null));
                Assert.Equal(0x14860024L, Convert.ToInt64(db.Manager.GetPragma(null, SqlitePragma.ApplicationId)));
                // A new file is made with incremental auto_vacuum (2), which maintenance relies on.
                Assert.Equal(2L, Convert.ToInt64(db.Manager.GetPragma(null, SqlitePragma.AutoVacuum)));
            }
            Assert.Equal(new[] { 1, 2 }, run);
            Assert.Empty(Directory.GetFiles(_dir, "fcc-*.db"));

            run.Clear();
            VersionedDatabase.Version = 3;
            using (var db = new VersionedDatabase(path))
            {
                Assert.Equal(3L, db.Manager.ExecuteScalar(null, "select qty from item where name = 'a'"));
            }
            Assert.Equal(new[] { 3 }, run);
            Assert.Single(Directory.GetFiles(_dir, "fcc-*.db"));

            run.Clear();
            new VersionedDatabase(path).Dispose();
            Assert.Empty(run);
        }
    }
}
