/*
 * Wraps one SQL Server connection: Open, also reached through the string constructor, creates and
 * opens it, InsertInto runs parameterized INSERTs on it, and Close closes and disposes it, so Open
 * must come first.
 */
#region

using System.Data.SqlClient;

#endregion

namespace WelsaLor.Utilities {
    public class SqlClient {
        private SqlConnection conn;

        public SqlClient() {
        }

        public SqlClient(string connectionString) {
            Open(connectionString);
        }

        public void Open(string connectionString) {
            conn = new SqlConnection(connectionString);
            conn.Open();
        }

        public void InsertInto(string request, string columns, params object[] parms) {
            request = "INSERT INTO " + request + " " + columns + " VALUES (";
            for (var i = 0; i < parms.Length; i++) {
                // Three values give "VALUES (@0, @1, @2)", and each placeholder is bound below to
                // parms[i] by the same index.
                request += "@" + i + (i == parms.Length - 1 ? ")" : ", ");
            }
            var com = new SqlCommand(request, conn);
            for (var i = 0; i < parms.Length; i++) {
                com.Parameters.Add(new SqlParameter("@" + i, parms[i]));
            }
            com.ExecuteNonQuery();
        }

        public void Close() {
            conn.Close();
            conn.Dispose();
        }
    }
}
