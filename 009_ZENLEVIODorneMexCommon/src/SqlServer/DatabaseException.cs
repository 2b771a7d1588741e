/*
 * Wraps a failed SQL Server command in an exception that reads the command's type, text and each
 * parameter's name, type and value once, in the constructor, into nested serializable snapshot
 * objects. GetExtraMessage later turns that snapshot into one readable exec-style line for
 * diagnostics, independent of what happens to the SqlCommand afterwards.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace ZENLEVIO.DorneMex.Common.SqlServer
{
    public class DatabaseException : ApplicationException
    {
        private SqlCommandSnapshot FailedCommand { get; }

        public DatabaseException(string message, SqlCommand failedCommand, Exception inner)
            : base(message, inner)
        {
            this.FailedCommand = new SqlCommandSnapshot(failedCommand);
        }

        private static string SmartFormat(object value, string format, IFormatProvider formatProvider)
        {
            if (value == null)
            {
                return "";
            }
            else if (value is IFormattable)
            {
                return ((IFormattable)value).ToString(format, formatProvider);
            }
            else
            {
                return value.ToString();
            }
        }

        public string GetExtraMessage()
        {
            if (this.FailedCommand == null)
            {
                return null;
            }

            var first = true;
            StringBuilder s = new StringBuilder();
            if (this.FailedCommand.CommandType == CommandType.StoredProcedure)
            {
                s.Append("exec ");
            }
            s.Append(this.FailedCommand.CommandText);
            foreach (SqlParameterSnapshot param in this.FailedCommand.Parameters)
            {
                if (first)
                {
                    s.Append(' ');
                    first = false;
                }
                else
                {
                    s.Append(", ");
                }
                // A null Value means the parameter was left unset and is shown as default, while
                // DBNull is shown as null; the order of the checks matters because DBNull is
                // neither null nor string.
                object value = param.Value;
                if (value == null)
                {
                    value = "default";
                }
                else if (value == DBNull.Value)
                {
                    value = "null";
                }
                else if (value is string)
                {
                    // Only embedded quotes are doubled; no surrounding quotes are added.
                    value = ((string)value).Replace("'", "''");
                }
                else if (value is decimal)
                {
                    // The custom format prefixes a literal dollar sign and keeps at most two
                    // decimals, e.g. 12.5m becomes "$12.5" where the culture uses a period
                    // separator.
                    value = ((decimal)value).ToString("$#.##");
                }
                else if (value is bool)
                {
                    value = (bool)value ? "1" : "0";
                }
                // The SqlDbType enum name goes inside a SQL block comment, so the line stays
                // readable as a statement while still showing the declared type.
                s.AppendFormat("{0} = /*{1}*/ {2}", param.ParameterName, param.SqlDbType, value);
            }
            return s.ToString();
        }

        [Serializable]
        private class SqlParameterSnapshot
        {
            public readonly string ParameterName;
            public readonly SqlDbType SqlDbType;
            public readonly object Value;

            public SqlParameterSnapshot(SqlParameter orig)
            {
                this.ParameterName = orig.ParameterName;
                this.SqlDbType = orig.SqlDbType;
                this.Value = orig.Value;
            }
        }

        [Serializable]
        private class SqlCommandSnapshot
        {
            public readonly CommandType CommandType;
            public readonly string CommandText;
            public readonly SqlParameterSnapshot[] Parameters;

            public SqlCommandSnapshot(SqlCommand orig)
            {
                this.CommandType = orig.CommandType;
                this.CommandText = orig.CommandText;
                // The array is sized from Parameters.Count and filled in collection order, so the
                // snapshot keeps the command's parameter order.
                var pars = new SqlParameterSnapshot[orig.Parameters.Count];
                Int32 i = 0;
                foreach (SqlParameter param in orig.Parameters)
                {
                    pars[i++] = new SqlParameterSnapshot(param);
                }
                this.Parameters = pars;
            }
        }

    }   // end of class DatabaseException
}
