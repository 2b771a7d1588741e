/*
 * Declares the contracts of the SQL Server layer: building, parsing and looking up connection
 * strings by name, objects that fill themselves from an IDataRecord, DataRow or SqlDataReader, a
 * provider of connection names, and an exception shape for database errors.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Reflection;

namespace ZENLEVIO.DorneMex.Common.SqlServer
{
    public interface IConnectStringManager
    {
        string ConnectionNamePrefix { get; set; }

        string BuildConnectionString(ConnectStringBuildInfo info);

        ConnectStringBuildInfo ParseConnectionString(string connectString);

        DbConnectionStringBuilder GetBuilder(string connString);

        DbConnectionStringBuilder GetBuilder();

        string GetConnectionString(string name);

        object SyncRoot { get; }
    }

    public interface IDataRecordLoadable
    {
        void Load(IDataRecord dr);
    }


    public interface IDataRowLoadable
    {
        void Load(DataRow dr);
    }

    public interface IConnectionNameSource
    {
        string GetConnectionName();
    }

    /// <summary>
    /// Its members match System.Exception's public properties, plus ErrorCode and the IDbCommand
    /// involved.
    /// </summary>
    public interface IDbException
    {
        IDictionary Data { get; }
        string HelpLink { get; }
        Exception InnerException { get; }
        string Message { get; }
        string Source { get; }
        string StackTrace { get; }
        MethodBase TargetSite { get; }
        int ErrorCode { get; }
        IDbCommand Command { get; }
    }

    public interface ISqlDataReaderLoadable
    {
        void Load(SqlDataReader dr);
    }
}
