/*
 * Carries a SQL Server command failure together with a copy of the command's type, text and
 * parameters, taken when the exception is built. GetExtraMessage later renders that copy as a
 * readable, roughly T-SQL-shaped line, so the original SqlCommand does not need to stay alive.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace ZENLEVIO.DorneMex.Common.Database {
    internal class DatabaseException : ApplicationException {
        [Serializable]
        private class SqlParameterSnapshot {
            public readonly string ParameterName;
            public readonly SqlDbType SqlDbType;
            public readonly object Value;

            /// <summary>
            /// Copies the name, type and value at construction, so later changes to the parameter's
            /// properties do not show up in the snapshot.
            /// </summary>
            public SqlParameterSnapshot(SqlParameter orig) {
                ParameterName = orig.ParameterName;
                SqlDbType = orig.SqlDbType;
                Value = orig.Value;
            }
        }

        [Serializable]
        private class SqlCommandSnapshot {
            public readonly CommandType CommandType;
            public readonly string CommandText;
            public readonly SqlParameterSnapshot[] Parameters;

            public SqlCommandSnapshot(SqlCommand orig) {
                CommandType = orig.CommandType;
                CommandText = orig.CommandText;
                // The array is sized to the parameter count and filled in collection order, so
                // rendered parameters keep their original order.
                var parameters = new SqlParameterSnapshot[orig.Parameters.Count];
                int i = 0;
                foreach (SqlParameter op in orig.Parameters) {
                    parameters[i++] = new SqlParameterSnapshot(op);
                }
                Parameters = parameters;
            }
        }

        private readonly SqlCommandSnapshot _failedCommand;

        private SqlCommandSnapshot FailedCommand {
            get { return _failedCommand; }
        }

        public DatabaseException(string message, SqlCommand failedCommand, Exception inner)
            : base(message, inner) {
            _failedCommand = new SqlCommandSnapshot(failedCommand);
        }

        private static string SmartFormat(object value, string format, IFormatProvider formatProvider) {
            if (value == null) return "";
            if (value is IFormattable) return ((IFormattable)value).ToString(format, formatProvider);
            return value.ToString();
        }

        public string GetExtraMessage() {
            if (FailedCommand == null) return null;
            bool first = true;
            StringBuilder sb = new StringBuilder();
            if (FailedCommand.CommandType == CommandType.StoredProcedure) {
                sb.Append("exec ");
            }
            sb.Append(FailedCommand.CommandText);
            foreach (SqlParameterSnapshot param in FailedCommand.Parameters) {
                if (first) {
                    sb.Append(' ');
                    first = false;
                } else {
                    sb.Append(", ");
                }
                object val = param.Value;
                if (val == null) {
                    val = "default";
                } else if (val == DBNull.Value) {
                    val = "null";
                } else if (val is string) {
                    val = ((string)val).Replace("'", "''");
                } else if (val is decimal) {
                    val = ((decimal)val).ToString("$#.##");
                } else if (val is bool) {
                    val = ((bool)val) ? "1" : "0";
                }
                sb.AppendFormat("{0} = /*{1}*/ {2}",
                    param.ParameterName,
                    param.SqlDbType,
                    val);
            }
            return sb.ToString();
        }
    }
}
