/*
 * Runs SQL Server commands for callers over one lazily opened SqlConnection. The connection string
 * is first resolved through the global ConnectStringManager, either looked up by name or decrypted
 * from a literal, and an Application Name is added when it is missing. Every Execute method builds
 * its command through CreateCommand, which opens the connection and enlists the command in the
 * current transaction. When a call fails with the one SqlException that ShouldRetryException
 * accepts, the method drops the connection and tries again once, but only while no transaction is
 * active. BeginTransaction tracks a single outer transaction, and that transaction's Committed and
 * RolledBack events clear it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;

namespace ZENLEVIO.DorneMex.Common.SqlServer
{
    /// <summary>
    /// Holds one connection at a time, so an instance should not run overlapping commands or
    /// readers on that connection.
    /// </summary>
    public class DataAccessBase : IDisposable, ICloneable
    {
        private bool disposed;
        /// <summary>
        /// Holds the fully resolved connection string, including any appended Application Name;
        /// OpenConnection uses it whenever Connection has been dropped.
        /// </summary>
        private string _connString;
        /// <summary>
        /// Non-null while a transaction is active: new commands enlist in it, and GetTryCount then
        /// allows only one try.
        /// </summary>
        private DataAccessTransaction _curtrans;

        /// <summary>
        /// Refers to the shared global manager; the field has the same name as its type.
        /// </summary>
        private readonly ConnectStringManager ConnectStringManager = ConnectStringManager.Global;

        /// <summary>
        /// Sets CommandTimeout, in seconds, on each command that CreateCommand builds.
        /// </summary>
        public int Timeout { get; set; } = 30;

        /// <summary>
        /// Set by both reader methods just before they execute; it is not cleared afterward, so it
        /// keeps the last reader command.
        /// </summary>
        public SqlCommand CurrentCommand { get; private set; }

        /// <summary>
        /// When false, a failed connection open is not retried.
        /// </summary>
        public bool AutoRetryConnect { get; set; } = true;

        /// <summary>
        /// Copies the settings and the already resolved connection string into a new instance made
        /// by the private constructor, so no name lookup or decryption runs again. The connection
        /// is cloned rather than shared, and the transaction is not copied, so the clone starts
        /// with no transaction.
        /// </summary>
        public object Clone()
        {
            DataAccessBase da = new DataAccessBase();
            if (Connection != null)
                da.Connection = (SqlConnection)((ICloneable)Connection).Clone();
            da._connString = _connString;
            da.Timeout = Timeout;
            da.AutoRetryConnect = AutoRetryConnect;
            return da;
        }

        /// <summary>
        /// Opens Connection if it is not already open, creating it from _connString when it is
        /// null. With AutoRetryConnect, tries starts at 2: the first failure leaves tries at 1, so
        /// the method logs, disposes the connection and loops; a second failure leaves 0 and
        /// rethrows. The ping runs "select 1" so that an unusable connection fails here and not in
        /// the caller's first command.
        /// </summary>
        private void OpenConnection(bool ping)
        {
            if (Connection != null && Connection.State == ConnectionState.Open)
                return;

            lock (this)
            {
                int tries = AutoRetryConnect ? 2 : 1;
                do
                {
                    tries--;

                    try
                    {
                        SqlConnection conn = Connection;
                        if (conn == null)
                            Connection = conn = new SqlConnection(_connString);
                        conn.Open();

                        if (ping)
                        {
                            using (SqlCommand cmd = new SqlCommand("select 1", conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }

                        return;
                    }
                    catch (Exception err)
                    {
                        if (tries <= 0)
                            throw;

                        LogEvent(EventLogEntryType.Warning, "Retrying database connection open after exception: {0}", err.ToString());

                        // Dropping the failed connection makes the next pass build a brand-new
                        // SqlConnection instead of reopening the failed object.
                        if (Connection != null)
                        {
                            Connection.Dispose();
                            Connection = null;
                        }
                    }
                } while (tries > 0);
            }

            // Should never get here...
            throw new ApplicationException("Retry logic malfunction!");
        }

        /// <summary>
        /// Returns the nested result when a transaction is already active; otherwise it opens the
        /// connection with a ping and starts the outer transaction. Subscribing to both end events
        /// is what lets _curtrans_Ended clear the field once the transaction commits or rolls back.
        /// </summary>
        public IDbTransaction BeginTransaction(IsolationLevel iso)
        {
            if (_curtrans != null)
                return _curtrans.NestTransaction();

            OpenConnection(true);
            _curtrans = new DataAccessTransaction(Connection.BeginTransaction(iso));
            _curtrans.Committed += _curtrans_Ended;
            _curtrans.RolledBack += _curtrans_Ended;
            return _curtrans;
        }

        /// <summary>
        /// Formats the message with String.Format, then passes it to the virtual overload.
        /// </summary>
        private void LogEvent(EventLogEntryType type, string format, params object[] args)
        {
            LogEvent(type, String.Format(format, args));
        }

        /// <summary>
        /// Does nothing in the base class, so retry warnings are discarded unless a subclass
        /// overrides this.
        /// </summary>
        protected virtual void LogEvent(EventLogEntryType type, string message)
        {
        }

        /// <summary>
        /// Clearing the field means the next BeginTransaction starts a fresh outer transaction and
        /// later calls may retry again.
        /// </summary>
        private void _curtrans_Ended(object sender, EventArgs e)
        {
            _curtrans = null;
        }

        /// <summary>
        /// Returns a parameter that receives a stored procedure's return code once the command has
        /// run; it must be in the argument list to be filled.
        /// </summary>
        public static SqlParameter MakeReturnCodeParameter()
        {
            return new SqlParameter("@_RC", SqlDbType.Int)
            {
                Direction = ParameterDirection.ReturnValue
            };
        }

        /// <summary>
        /// Creates a parameter that starts as DBNull. Variable types get SQL Server's largest
        /// non-max sizes: 8000 for VarChar and VarBinary, 4000 for NVarChar. Every other type keeps
        /// the default size.
        /// </summary>
        public static SqlParameter MakeOutputParameter(string paramName, SqlDbType dbType)
        {
            SqlParameter arg = new SqlParameter(paramName, dbType);
            arg.Direction = ParameterDirection.Output;
            arg.Value = DBNull.Value;
            if (dbType == SqlDbType.VarChar || dbType == SqlDbType.VarBinary)
                arg.Size = 8000;
            else if (dbType == SqlDbType.NVarChar)
                arg.Size = 4000;
            return arg;
        }

        /// <summary>
        /// Created on first open and set to null after a failed attempt or Dispose, so the next use
        /// builds a new one.
        /// </summary>
        public SqlConnection Connection { get; private set; }
        /// <summary>
        /// Used only by Clone, which fills the fields itself.
        /// </summary>
        private DataAccessBase()
        {
        }

        /// <summary>
        /// Treats the argument as a literal, possibly encrypted, connection string and not as a
        /// configured name.
        /// </summary>
        public static DataAccessBase FromConnectionString(string connString)
        { return new DataAccessBase(connString, false); }

        /// <summary>
        /// Asks the source for a connection name, then resolves it like the string-key constructor.
        /// </summary>
        public DataAccessBase(IConnectionNameSource connKeySource)
            : this(connKeySource.GetConnectionName())
        {
        }

        public DataAccessBase(string connStringKey)
            : this(connStringKey, true)
        {
        }

        /// <summary>
        /// Returns the main module's file name without its extension, so a process run from
        /// C:\apps\Worker.exe gives "Worker". Returns null when there is no main module.
        /// </summary>
        protected virtual string GetApplicationName()
        {
            Process p = Process.GetCurrentProcess();
            if (p.MainModule != null)
                return Path.GetFileNameWithoutExtension(p.MainModule.FileName);
            else
                return null;
        }

        /// <summary>
        /// When isName is true the argument is a configured name to look up; otherwise it is a
        /// connection string to decrypt. The Application Name check is a case-insensitive substring
        /// test. For example, "Server=s;Database=d" with the app name "Worker" becomes
        /// "Server=s;Database=d;Application Name=\"Worker\"". A null or whitespace-only name adds
        /// nothing.
        /// </summary>
        public DataAccessBase(string connString, bool isName)
        {
            if (connString == null)
                throw new ArgumentNullException("connString");


            if (isName)
                connString = ConnectStringManager.GetConnectionString(connString);
            else
                connString = ConnectStringManager.DecryptConnectionString(connString);

            if (connString.IndexOf("Application Name", StringComparison.OrdinalIgnoreCase) < 0)
            {
                string appname = GetApplicationName();
                if (appname != null)
                    appname = appname.Trim();

                if (!String.IsNullOrEmpty(appname))
                    connString = connString + ";Application Name=\"" + appname + "\"";
            }

            _connString = connString;
        }

        private void _conn_StateChange(object sender, StateChangeEventArgs e)
        {
            switch (e.CurrentState)
            {
                case ConnectionState.Broken:
                    break;
            }
        }
        /// <summary>
        /// Closes and drops the connection only when it is in the Open state; a connection in any
        /// other state is left in place.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            if (Connection != null && Connection.State == ConnectionState.Open)
            {
                Connection.Close();
                Connection = null;
            }
        }

        /// <summary>
        /// Opens without a ping, then builds the command on Connection. The caller's parameter
        /// objects are added directly, and a SqlParameter can belong to only one collection at a
        /// time, so the failure paths clear Parameters before a retry adds the same array again.
        /// </summary>
        private SqlCommand CreateCommand(CommandType cmdType, string commandText, SqlParameter[] args)
        {
            OpenConnection(false);

            SqlCommand command = Connection.CreateCommand();

            command.CommandType = cmdType;
            command.CommandText = commandText;
            command.CommandTimeout = this.Timeout;

            if (_curtrans != null)
                command.Transaction = this._curtrans.Inner;

            if (args != null && args.Length > 0)
                command.Parameters.AddRange(args);
            return command;
        }

        /// <summary>
        /// Inside a transaction a replacement connection would not carry the open transaction, so
        /// only one try is allowed; otherwise two.
        /// </summary>
        private int GetTryCount()
        {
            if (_curtrans != null)
                return 1;

            return 2;
        }

        /// <summary>
        /// Walks the InnerException chain to the first SqlException, which lets a DatabaseException
        /// wrapper still qualify. It returns true only for class 20 with number 10054; a null
        /// input, or a chain with no SqlException, gives false.
        /// </summary>
        private bool ShouldRetryException(Exception ex)
        {
            if (ex == null)
                return false;

            SqlException sqlErr = ex as SqlException;
            if (sqlErr == null)
                return ShouldRetryException(ex.InnerException);

            const byte IdempotentErrorClass = 20;

            if (sqlErr.Class == IdempotentErrorClass && sqlErr.Number == 10054)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the rows-affected count. With no transaction the first try leaves tries at 1; if
        /// that try fails with a retryable error, the method logs, drops the connection and runs
        /// again. Any other error, or a failure on the last try, is rethrown.
        /// </summary>
        public int ExecuteNonQuery(CommandType cmdType, string commandText, params SqlParameter[] args)
        {
            int tries = GetTryCount();
            do
            {
                tries--;
                try
                {
                    using (SqlCommand command = CreateCommand(cmdType, commandText, args))
                    {
                        try
                        {
                            return command.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // Wraps the error with the failing command, then clears its parameters
                            // so the array can be attached to a new command.
                            DatabaseException de = new DatabaseException("Database command failed!", command, ex);
                            command.Parameters.Clear();
                            throw de;
                        }
                    }
                }
                catch (Exception err)
                {
                    if (tries <= 0 || !ShouldRetryException(err))
                        throw;

                    LogEvent(EventLogEntryType.Warning, "Retrying database call after exception: {0}", err.ToString());

                    // Disposing and nulling the connection makes CreateCommand open a new one on
                    // the next pass.
                    if (Connection != null)
                    {
                        Connection.Dispose();
                        Connection = null;
                    }
                }
            } while (tries > 0);

            // Should never get here...
            throw new ApplicationException("Retry logic malfunction!");
        }

        /// <summary>
        /// The caller owns the returned reader, which stays tied to Connection. With
        /// CommandBehavior.CloseConnection, closing the reader closes Connection, and the next call
        /// reopens it because OpenConnection checks the connection's state.
        /// </summary>
        public SqlDataReader ExecuteDataReader(CommandType cmdType, string commandText, CommandBehavior behavior, params SqlParameter[] args)
        {
            int tries = GetTryCount();
            do
            {
                tries--;
                try
                {
                    using (SqlCommand command = CreateCommand(cmdType, commandText, args))
                    {
                        try
                        {
                            CurrentCommand = command;
                            return command.ExecuteReader(behavior);
                        }
                        catch (Exception ex)
                        {
                            DatabaseException de = new DatabaseException("Database command failed!", command, ex);
                            command.Parameters.Clear();
                            throw de;
                        }
                    }
                }
                catch (Exception err)
                {
                    if (tries <= 0 || !ShouldRetryException(err))
                        throw;

                    LogEvent(EventLogEntryType.Warning, "Retrying database call after exception: {0}", err.ToString());

                    if (Connection != null)
                    {
                        Connection.Dispose();
                        Connection = null;
                    }
                }
            } while (tries > 0);

            // Should never get here...
            throw new ApplicationException("Retry logic malfunction!");

        }

        /// <summary>
        /// Passes both the command and the reader to DataReaderInfo. Setting the locals to null
        /// after that stops the finally block from disposing them on success.
        /// </summary>
        public DataReaderInfo ExecuteDataReaderEx(CommandType cmdType, string commandText, CommandBehavior behavior, params SqlParameter[] args)
        {
            int tries = GetTryCount();
            do
            {
                tries--;
                SqlCommand command = null;
                SqlDataReader reader = null;
                try
                {
                    try
                    {
                        command = CreateCommand(cmdType, commandText, args);

                        CurrentCommand = command;
                        reader = command.ExecuteReader(behavior);

                        DataReaderInfo info = new DataReaderInfo(command, reader);
                        command = null;
                        reader = null;
                        return info;
                    }
                    catch (Exception ex)
                    {
                        // A null command means CreateCommand itself failed, for example while
                        // opening, so the original exception is rethrown without wrapping.
                        if (command != null)
                            throw new DatabaseException("Database command failed!", command, ex);
                        throw;
                    }
                    finally
                    {
                        // Runs only on failure: the reader is disposed, then the command is
                        // cancelled, its parameters released and the command disposed.
                        if (reader != null)
                            reader.Dispose();
                        if (command != null)
                        {
                            command.Cancel();
                            command.Parameters.Clear();
                            command.Dispose();
                        }
                    }
                }
                catch (Exception err)
                {
                    if (tries <= 0 || !ShouldRetryException(err))
                        throw;

                    LogEvent(EventLogEntryType.Warning, "Retrying database call after exception: {0}", err.ToString());

                    if (Connection != null)
                    {
                        Connection.Dispose();
                        Connection = null;
                    }
                }
            } while (tries > 0);

            // Should never get here...
            throw new ApplicationException("Retry logic malfunction!");

        }

        /// <summary>
        /// Same as the overload above with CommandBehavior.Default.
        /// </summary>
        public SqlDataReader ExecuteDataReader(CommandType cmdType, string commandText, params SqlParameter[] args)
        {
            return ExecuteDataReader(cmdType, commandText, CommandBehavior.Default, args);
        }

        /// <summary>
        /// Returns the first column of the first row as ADO.NET reports it, with the same single
        /// retry as the other methods.
        /// </summary>
        public Object ExecuteScalar(CommandType cmdType, string commandText, params SqlParameter[] args)
        {
            int tries = GetTryCount();
            do
            {
                tries--;
                try
                {
                    using (SqlCommand command = CreateCommand(cmdType, commandText, args))
                    {
                        try
                        {
                            return command.ExecuteScalar();
                        }
                        catch (Exception ex)
                        {
                            DatabaseException de = new DatabaseException("Database command failed!", command, ex);
                            command.Parameters.Clear();
                            throw de;
                        }
                    }
                }
                catch (Exception err)
                {
                    if (tries <= 0 || !ShouldRetryException(err))
                        throw;

                    LogEvent(EventLogEntryType.Warning, "Retrying database call after exception: {0}", err.ToString());
                    
                    if (Connection != null)
                    {
                        Connection.Dispose();
                        Connection = null;
                    }
                }
            } while (tries > 0);

            // Should never get here...
            throw new ApplicationException("Retry logic malfunction!");

        }

        /// <summary>
        /// Fills every result set, then names the tables after the command text unless cmdType is
        /// TableDirect. For "GetOrders" returning three result sets, the names are "GetOrders",
        /// "GetOrders1" and "GetOrders2".
        /// </summary>
        public DataSet ExecuteDataSet(CommandType cmdType, string commandText, params SqlParameter[] args)
        {
            int tries = GetTryCount();
            do
            {
                tries--;
                try
                {
                    using (SqlCommand command = CreateCommand(cmdType, commandText, args))
                    {
                        try
                        {
                            DataSet ds = new DataSet();
                            SqlDataAdapter da = new SqlDataAdapter(command);
                            da.Fill(ds);

                            if (ds.Tables.Count >= 0 && cmdType != CommandType.TableDirect)
                            {
                                for (int i = 0; i < ds.Tables.Count; i++)
                                    ds.Tables[i].TableName = i == 0 ? commandText : commandText + i;
                            }
                            return ds;
                        }
                        catch (Exception ex)
                        {
                            DatabaseException de = new DatabaseException("Database command failed!", command, ex);
                            command.Parameters.Clear();
                            throw de;
                        }
                    }
                }
                catch (Exception err)
                {
                    if (tries <= 0 || !ShouldRetryException(err))
                        throw;

                    LogEvent(EventLogEntryType.Warning, "Retrying database call after exception: {0}", err.ToString());

                    if (Connection != null)
                    {
                        Connection.Dispose();
                        Connection = null;
                    }
                }
            } while (tries > 0);

            // Should never get here...
            throw new ApplicationException("Retry logic malfunction!");
        }

        /// <summary>
        /// Fills a single table and names it after the command text unless cmdType is TableDirect.
        /// </summary>
        public DataTable ExecuteDataTable(CommandType cmdType, string commandText, params SqlParameter[] args)
        {
            int tries = GetTryCount();
            do
            {
                tries--;
                try
                {
                    using (SqlCommand command = CreateCommand(cmdType, commandText, args))
                    {
                        try
                        {
                            DataTable dt = new DataTable();
                            SqlDataAdapter da = new SqlDataAdapter(command);
                            da.Fill(dt);
                            if (cmdType != CommandType.TableDirect)
                                dt.TableName = commandText;
                            return dt;
                        }
                        catch (Exception ex)
                        {
                            DatabaseException de = new DatabaseException("Database command failed!", command, ex);
                            command.Parameters.Clear();
                            throw de;
                        }
                    }
                }
                catch (Exception err)
                {
                    if (tries <= 0 || !ShouldRetryException(err))
                        throw;

                    LogEvent(EventLogEntryType.Warning, "Retrying database call after exception: {0}", err.ToString());

                    if (Connection != null)
                    {
                        Connection.Dispose();
                        Connection = null;
                    }
                }
            } while (tries > 0);

            // Should never get here...
            throw new ApplicationException("Retry logic malfunction!");
        }

        /// <summary>
        /// Returns null when there are no rows; any rows after the first are ignored, and the row
        /// returned still belongs to its DataTable.
        /// </summary>
        public DataRow ExecuteDataRow(CommandType cmdType, string commandText, params SqlParameter[] args)
        {
            DataTable dt = ExecuteDataTable(cmdType, commandText, args);
            if (dt.Rows.Count == 0)
                return null;
            return dt.Rows[0];
        }
    }
}
