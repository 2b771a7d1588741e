/*
 * Builds, parses and looks up connection strings, returns connection-string builders, and holds a
 * name prefix and a SyncRoot object for callers to lock on.
 */
using System.Data.Common;
using ZENLEVIO.DorneMex.Common.SqlServer;

namespace ZENLEVIO.DorneMex.Common.Database
{
    interface IConnectStringManager
    {
        string ConnectionNamePrefix { get; set; }
        string BuildConnectionString(ConnectStringBuildInfo info);
        ConnectStringBuildInfo ParseConnectionString(string connectString);
        DbConnectionStringBuilder GetBuilder(string connString);
        DbConnectionStringBuilder GetBuilder();

        string GetConnectionString(string name);

        object SyncRoot { get; }
    }
}
