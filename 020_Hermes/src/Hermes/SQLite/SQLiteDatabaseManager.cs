using System;
using System.Data.SQLite;
using System.Data.Common;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;

namespace Hermes.SQLite {
    public sealed class SQLiteDatabaseManager : IDisposable {
        readonly SQLiteConnection dbconn;

        /// <summary>
        /// Returns the same object the Execute* methods lock on, so a caller holding SyncRoot
        /// across several calls keeps other threads' calls on this manager from interleaving.
        /// </summary>
        public object SyncRoot { get { return this; } }

        /// <summary>
        /// The manager takes ownership of the connection, and Dispose disposes it; a null
        /// connection is rejected at construction.
        /// </summary>
        public SQLiteDatabaseManager(SQLiteConnection sdb) {
            if (sdb == null) throw new ArgumentNullException("sdb");
            dbconn = sdb;
        }

        public SQLiteConnection Connection {
            get { return dbconn; }
        }

        public SQLiteTransaction BeginTransaction() {
            return Connection.BeginTransaction();
        }

        /// <summary>
        /// Used so ToSqlString can size its builder exactly; a null string counts as zero
        /// occurrences.
        /// </summary>
        static int CountChar(string s, char c) {
            if (s == null) { return 0; }
            int count = 0;
            for (int i = 0; i < s.Length; i++) {
                if (s[i] == c) { count++; }
            }
            return count;
        }

        /// <summary>
        /// Appends s as a single-quoted SQL literal with embedded quotes doubled. The Replace is
        /// limited to the span just appended, from pos1 onward, so quotes already in sb are
        /// untouched. Example: sb = x, s = it's gives x'it''s'. A null s appends the bare word
        /// null, unquoted.
        /// </summary>
        public static StringBuilder AppendSqlString(StringBuilder sb, string s) {
            if (s == null) return sb.Append("null");
            if (s.Length == 0) return sb.Append("''");
            // Sniped from .Net's ToStringWithQuotes and StringBuilder.Replace core logic
            sb.Append('\'');
            int pos1 = sb.Length;
            sb.Append(s);
            sb.Replace("'", "''", pos1, s.Length);
            sb.Append('\'');
            return sb;
        }

        /// <summary>
        /// Same quoting as AppendSqlString but returns a new string, and a string without quotes
        /// takes the plain concatenation path. The builder capacity is the exact result length: for
        /// a'b it is 3 + 2 + 1 = 6, matching 'a''b'.
        /// </summary>
        public static string ToSqlString(string s) {
            if (s == null) { return "null"; }
            if (s.Length == 0) { return "''"; }

            int quoteCount = CountChar(s, '\'');
            if (quoteCount == 0) { return ("'" + s + "'"); }

            // Sniped from .Net's ToStringWithQuotes and StringBuilder.Replace core logic
            StringBuilder builder = new StringBuilder(s.Length + 2 + quoteCount);
            builder.Append('\'');
            builder.Append(s);
            // Starts at index 1 to skip the opening quote and spans only the original s.Length
            // characters.
            builder.Replace("'", "''", 1, s.Length);
            builder.Append('\'');
            return builder.ToString();
        }

        void _SetPragma(SQLiteTransaction trans, string name, string formattedValue) {
            _CallOrSetPragma(trans, name, formattedValue, false);
        }

        void _CallPragma(SQLiteTransaction trans, string name, string formattedValue) {
            _CallOrSetPragma(trans, name, formattedValue, true);
        }

        void _CallOrSetPragma(SQLiteTransaction trans, string name, string formattedValue, bool call) {
            using (SQLiteCommand cmd = dbconn.CreateCommand()) {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                // 14 only seeds the capacity; the builder grows if the final text is longer.
                StringBuilder cmdText = new StringBuilder(name.Length + formattedValue.Length + 14);
                cmdText.Append("pragma ");
                AppendSqlString(cmdText, name);
                cmdText.Append(call ? "(" : " = ");
                cmdText.Append(formattedValue);
                if (call) { cmdText.Append(")"); }
                cmd.CommandText = cmdText.ToString();
                cmd.ExecuteNonQuery();
            }
        }

        public void SetPragma(SQLiteTransaction trans, string name, bool value) {
            // Booleans are sent as integer literals 1 and 0.
            _SetPragma(trans, name, value ? "1" : "0");
        }

        public void SetPragma(SQLiteTransaction trans, string name, long value) {
            _SetPragma(trans, name, value.ToString());
        }

        public void SetPragma(SQLiteTransaction trans, string name, string value) {
            // Wraps the value in double quotes and doubles any embedded double quote; null becomes
            // an empty quoted value. Example: ab"c becomes "ab""c".
            _SetPragma(trans, name, "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"");
        }

        public void CallPragma(SQLiteTransaction trans, string name, long value) {
            _CallPragma(trans, name, value.ToString());
        }

        public object GetPragma(SQLiteTransaction trans, string name) {
            using (SQLiteCommand cmd = dbconn.CreateCommand()) {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                StringBuilder cmdText = new StringBuilder(name.Length + 10);
                cmdText.Append("pragma ");
                AppendSqlString(cmdText, name);
                cmd.CommandText = cmdText.ToString();
                return cmd.ExecuteScalar();
            }
        }

        public void SetUserVersion(SQLiteTransaction trans, int value) {
            // The cast selects the long overload, which writes the value as a plain integer
            // literal.
            SetPragma(trans, "user_version", (long)value);
        }

        public int GetUserVersion(SQLiteTransaction trans) {
            return Convert.ToInt32(GetPragma(trans, "user_version"));
        }

        static readonly Regex write_regex = new Regex(@"\b(insert|update|delete)\b", RegexOptions.IgnoreCase);

        static bool NeedsWriteLock(string sql) {
            if (string.IsNullOrEmpty(sql)) { return false; }
            return write_regex.IsMatch(sql);
        }

        /// <summary>
        /// Each public Execute* method locks this manager and then delegates to its Do*
        /// counterpart, so concurrent callers sharing one connection are serialized.
        /// </summary>
        public object ExecuteScalar(SQLiteTransaction trans, string text, params SQLiteParameter[] args) {
            lock (this) {
                return DoExecuteScalar(trans, text, args);
            }
        }

        private object DoExecuteScalar(SQLiteTransaction trans, string text, params SQLiteParameter[] args) {
            using (SQLiteCommand cmd = dbconn.CreateCommand()) {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = text;
                // Parameters are added only when present; null or empty args run the text as
                // written.
                if (args != null && args.Length > 0) { cmd.Parameters.AddRange(args); }
                return cmd.ExecuteScalar();
            }
        }

        public int ExecuteNonQuery(SQLiteTransaction trans, string text, params SQLiteParameter[] args) {
            lock (this) {
                return DoExecuteNonQuery(trans, text, args);
            }
        }

        private int DoExecuteNonQuery(SQLiteTransaction trans, string text, params SQLiteParameter[] args) {
            using (SQLiteCommand cmd = dbconn.CreateCommand()) {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = text;
                if (args != null && args.Length > 0) { cmd.Parameters.AddRange(args); }
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads the whole result through the locked ExecuteDataTable and returns only the first
        /// row, or null when the query yields no rows.
        /// </summary>
        public DataRow ExecuteDataRow(SQLiteTransaction trans, string text, params SQLiteParameter[] args) {
            DataTable dt = ExecuteDataTable(trans, text, args);
            if (dt.Rows.Count > 0) { return dt.Rows[0]; }
            return null;
        }

        public DataTable ExecuteDataTable(SQLiteTransaction trans, string text, params SQLiteParameter[] args) {
            lock (this) {
                return DoExecuteDataTable(trans, text, args);
            }
        }

        private DataTable DoExecuteDataTable(SQLiteTransaction trans, string text, params SQLiteParameter[] args) {
            using (SQLiteCommand cmd = dbconn.CreateCommand()) {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = text;
                if (args != null && args.Length > 0) { cmd.Parameters.AddRange(args); }
                // The adapter fills this disconnected table, which stays usable after the adapter
                // and command are disposed.
                DataTable rt = new DataTable();
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd)) {
                    da.Fill(rt);
                }
                return rt;
            }
        }

        /// <summary>
        /// Disposes the underlying connection; the manager cannot run commands afterwards.
        /// </summary>
        public void Dispose() {
            dbconn.Dispose();
        }
    }

    public sealed class DatabaseManagerProvider {
        /// <summary>
        /// Idle lifetime, in Environment.TickCount milliseconds, that each released manager gets
        /// before the flush sweep may dispose it.
        /// </summary>
        const int StaleConnectionLifetimeMs = 600 * 1000; // 10 minutes

        delegate void PoolEntryDisposeCallback(PoolEntry pe);

        static readonly PoolEntryDisposeCallback DisposePoolEntryDelegate = DisposePoolEntry;
        static readonly TimerCallback PoolFlushTimerCallbackDelegate = PoolFlushTimerCallback;

        /// <summary>
        /// One pool per distinct connection string, created on first request by GetPool under
        /// lock(this).
        /// </summary>
        private readonly Dictionary<string, Pool> poolMap = new Dictionary<string, Pool>();

        sealed class Pool : IDatabaseManagerPool {
            readonly string _connectionString;
            public Timer FlushTimer;

            /// <summary>
            /// Idle managers in release order. Every entry expires a fixed lifetime after its
            /// release, so the list is also in expiry order with the oldest at index 0. Pop takes
            /// from the end, and the flush sweep removes from the front.
            /// </summary>
            public readonly List<PoolEntry> Entries = new List<PoolEntry>();

            public Pool(string connectionString) {
                _connectionString = connectionString;
            }

            /// <summary>
            /// Walks from the oldest entry and hands each expired one to cb for disposal, stopping
            /// at the first entry with time left, then removes the disposed prefix with one
            /// RemoveRange. It returns that entry's remaining milliseconds, or a value at or below
            /// zero when the pool is empty or every entry has expired. Example: TimeLeft values
            /// -20, 3000, 9000 dispose the first and return 3000.
            /// </summary>
            public int GetTimeBeforeFlushWakeup(PoolEntryDisposeCallback cb) {
                lock (this) {
                    int timeLeft = 0;
                    int i;
                    for (i = 0; i < Count; ++i) {
                        var ent = Entries[i];
                        timeLeft = ent.TimeLeft;
                        if (timeLeft > 0) {
                            break;
                        }
                        cb(ent);
                    }
                    if (i > 0) {
                        Entries.RemoveRange(0, i);
                    }
                    return timeLeft;
                }
            }

            public int Count {
                get { return Entries.Count; }
            }

            public void Push(PoolEntry pe) {
                Entries.Add(pe);
            }

            /// <summary>
            /// Returns the most recently released manager, or null when the pool is empty. The
            /// index is checked again inside the lock because another thread may empty the list
            /// between the outer Count check and acquiring the lock.
            /// </summary>
            public PoolEntry Pop() {
                if (Entries.Count > 0) {
                    lock (this) {
                        int i = Entries.Count - 1;
                        if (i >= 0) {
                            PoolEntry pe = Entries[i];
                            Entries.RemoveAt(i);
                            return pe;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Prefers a pooled manager. Otherwise it falls through and opens a new connection
            /// outside the pool lock, so a slow open does not block other users of the pool.
            /// </summary>
            public SQLiteDatabaseManager OpenConnection() {
                lock (this) {
                    if (Count > 0) {
                        PoolEntry pe = Pop();
                        if (pe != null) {
                            return pe.Manager;
                        }
                    }
                }
                return CreateNewConnection();
            }

            SQLiteDatabaseManager CreateNewConnection() {
                SQLiteConnection conn = new SQLiteConnection(_connectionString);
                // If Open throws, the exception reaches the caller and nothing has been added to
                // the pool.
                conn.Open();
                return new SQLiteDatabaseManager(conn);
            }

            public void StartFlushTimer() {
                if (FlushTimer == null) {
                    DatabaseManagerProvider.StartFlushTimer(this);
                }
            }

            /// <summary>
            /// Returns a manager to the pool with a fresh expiry and ensures a flush timer is
            /// running, with the push and the timer start done under the same pool lock.
            /// </summary>
            public void ObjectReleased(SQLiteDatabaseManager dm) {
                lock (this) {
                    Push(new PoolEntry(dm));
                    StartFlushTimer();
                }
            }
        }

        sealed class PoolEntry {
            public int ExpireTime;
            public readonly SQLiteDatabaseManager Manager;
            public PoolEntry() {
                // TickCount counts milliseconds since system start, so adding the lifetime gives
                // an expiry on that same clock.
                int tc = Environment.TickCount;
                tc += StaleConnectionLifetimeMs;
                ExpireTime = tc;
            }
            public PoolEntry(SQLiteDatabaseManager manager)
                : this() {
                Manager = manager;
            }

            public int TimeLeft {
                // Milliseconds until expiry; zero or negative means the entry is due for disposal.
                get { return ExpireTime - Environment.TickCount; }
            }
            public bool IsExpired { 
                get { return TimeLeft <= 0; }
            }
        }

        /// <summary>
        /// Returns the existing pool for this exact connection string or creates one, so strings
        /// that differ in any character get separate pools.
        /// </summary>
        public IDatabaseManagerPool GetPool(string connectionString) {
            Pool pool;
            lock (this) {
                if (!poolMap.TryGetValue(connectionString, out pool)) {
                    pool = poolMap[connectionString] = new Pool(connectionString);
                }
            }
            return pool;
        }

        public SQLiteDatabaseManager OpenConnection(string connectionString) {
            return GetPool(connectionString).OpenConnection();
        }

        static void DisposePoolEntry(PoolEntry pe) {
            ReallyDispose(pe.Manager);
        }

        static void ReallyDispose(SQLiteDatabaseManager dm) {
            // Closes the connection of a manager evicted from the pool.
            dm.Connection.Dispose();
        }

        /// <summary>
        /// Runs on a timer thread. It sweeps expired entries under the pool lock, then either
        /// re-arms the one-shot timer for the next expiry or disposes it and clears FlushTimer, so
        /// the next ObjectReleased starts a new timer.
        /// </summary>
        static void PoolFlushTimerCallback(object o) {
            var p = (Pool)o;
            lock (p) {
                int wakeup = p.GetTimeBeforeFlushWakeup(DisposePoolEntryDelegate);
                if (wakeup > 0) {
                    p.FlushTimer.Change(wakeup, Timeout.Infinite);
                } else {
                    p.FlushTimer.Dispose();
                    p.FlushTimer = null;
                }
            }
        }

        /// <summary>
        /// Sweeps first, then creates a one-shot timer (period Infinite) due when the oldest
        /// remaining entry expires. It is called right after a push, so at least that fresh entry
        /// has time left and the delay is positive.
        /// </summary>
        static void StartFlushTimer(Pool p) {
            if (p.FlushTimer == null) {
                int wakeup = p.GetTimeBeforeFlushWakeup(DisposePoolEntryDelegate);
                if (wakeup > 0) {
                    p.FlushTimer = new Timer(PoolFlushTimerCallbackDelegate, p, wakeup, Timeout.Infinite);
                }
            }
        }
    }
}
