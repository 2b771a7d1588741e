using System;
using System.Data;
using System.Data.SQLite;
using System.Text;

namespace ZENLEVIO.DorneMex.Common.Sqlite
{
    public sealed class SQLiteDatabaseManager : IDisposable
    {
        public SQLiteDatabaseManager(SQLiteConnection connection)
        {
            this.Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public SQLiteTransaction BeginTransaction()
        {
            return Connection.BeginTransaction();
        }

        /// <summary>
        /// Writes s as a single-quoted SQL literal with embedded quotes doubled, e.g. O'Neil
        /// becomes 'O''Neil', while null writes the bare null keyword.
        /// </summary>
        public static StringBuilder AppendSqlString(StringBuilder stringBuilder, string s)
        {
            if (s == null)
            {
                return stringBuilder.Append("null");
            }
            // Extraordinarily unlikely shortcut!
            if (s.Length == 0)
            {
                return stringBuilder.Append("''");
            }

            stringBuilder.Append('\'');
            // Remembers where s begins so the replacement below touches only the appended text and
            // leaves earlier builder content alone.
            int pos = stringBuilder.Length;
            stringBuilder.Append(s);
            // The range uses s.Length from before doubling, which covers exactly the copied text.
            stringBuilder.Replace("'", "''", pos, s.Length);
            stringBuilder.Append('\'');
            return stringBuilder;
        }

        public void SetPragma(SQLiteTransaction trans, string name, bool value)
        {
            CallOrSetPragma(trans, name, value ? "1" : "0", false);
        }

        public void SetPragma(SQLiteTransaction trans, string name, long value)
        {
            CallOrSetPragma(trans, name, value.ToString(), false);
        }

        public void SetPragma(SQLiteTransaction trans, string name, string value)
        {
            // String values are wrapped in double quotes with embedded double quotes doubled, e.g.
            // wal becomes "wal"; a null value yields an empty quoted string.
            CallOrSetPragma(trans, name, '\"' + value?.Replace("\"", "\"\"") + '\"', false);
        }

        public void CallPragma(SQLiteTransaction trans, string name, long value)
        {
            CallOrSetPragma(trans, name, value.ToString(), true);
        }

        public object GetPragma(SQLiteTransaction trans, string name)
        {
            using (var cmd = Connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                var sb = new StringBuilder(name.Length + 10);
                sb.Append("pragma ");
                AppendSqlString(sb, name);
                cmd.CommandText = sb.ToString();
                return cmd.ExecuteScalar();
            }
        }

        public void SetUserVersion(SQLiteTransaction trans, int value)
        {
            SetPragma(trans, SqlitePragma.UserVersion, value);
        }

        public int GetUserVersion(SQLiteTransaction trans)
        {
            // Convert handles whichever boxed integer type the provider returns for user_version.
            return Convert.ToInt32(GetPragma(trans, SqlitePragma.UserVersion));
        }

        public object ExecuteScalar(SQLiteTransaction trans, string text, params SQLiteParameter[] args)
        {
            lock (this)
            {
                return DoExecuteScalar(trans, text, args);
            }
        }

        public int ExecuteNonQuery(SQLiteTransaction trans, string text, params SQLiteParameter[] args)
        {
            lock (this)
            {
                return DoExecuteNonQuery(trans, text, args);
            }
        }

        public DataRow ExecuteDataRow(SQLiteTransaction trans, string text, params SQLiteParameter[] args)
        {
            var dt = ExecuteDataTable(trans, text, args);
            // Only the first row is returned; any further rows are ignored, and an empty result
            // gives null.
            if (dt.Rows.Count > 0)
                return dt.Rows[0];
            return null;
        }

        public DataTable ExecuteDataTable(SQLiteTransaction trans, string text, params SQLiteParameter[] args)
        {
            lock (this)
            {
                return DoExecuteDataTable(trans, text, args);
            }
        }

        public void Dispose()
        {
            this.Connection.Dispose();
        }

        #region Private:

        private void CallOrSetPragma(SQLiteTransaction trans, string name, string formattedValue, bool call)
        {
            using (var cmd = Connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                // The extra capacity covers the keyword, the quotes and the separator; the builder
                // simply grows if escaping makes the text longer.
                var sb = new StringBuilder(name.Length + formattedValue.Length + 14);
                sb.Append("pragma ");
                AppendSqlString(sb, name);
                sb.Append(call ? "(" : " = ");
                sb.Append(formattedValue);
                if (call)
                {
                    sb.Append(')');
                }
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
        }

        private object DoExecuteScalar(SQLiteTransaction trans, string text, SQLiteParameter[] args)
        {
            using (var cmd = this.Connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = text;
                // The caller's parameter objects are attached directly to this command; null or
                // empty arrays leave it unparameterized.
                if (args != null && args.Length > 0)
                {
                    cmd.Parameters.AddRange(args);
                }
                return cmd.ExecuteScalar();
            }
        }

        private int DoExecuteNonQuery(SQLiteTransaction trans, string text, SQLiteParameter[] args)
        {
            using (var cmd = this.Connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = text;
                if (args != null && args.Length > 0)
                {
                    cmd.Parameters.AddRange(args);
                }
                return cmd.ExecuteNonQuery();
            }
        }

        private DataTable DoExecuteDataTable(SQLiteTransaction trans, string text, SQLiteParameter[] args)
        {
            using (var cmd = this.Connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = text;
                if (args != null && args.Length > 0)
                {
                    cmd.Parameters.AddRange(args);
                }
                // Fill reads every row into the table before the command and adapter are disposed,
                // so the table stays usable afterwards.
                var dt = new DataTable();
                using (var adapter = new SQLiteDataAdapter(cmd))
                {
                    adapter.Fill(dt);
                }
                return dt;
            }
        }

        #endregion

        public SQLiteConnection Connection { get; }

        /// <summary>
        /// Returns the same object the execute methods lock on, so a caller can hold it across
        /// several calls, as PerformMaintenance does.
        /// </summary>
        public object SyncRoot => this;
    }   // end of Class SQLiteDatabaseManager
}
