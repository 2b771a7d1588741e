using System;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;

namespace ZENLEVIO.DorneMex.Common.SqlServer
{
    /// <summary>
    /// Looks connection strings up by name in the application's configuration. Global is the
    /// instance every DataAccessBase shares.
    /// </summary>
    public class ConnectStringManager : IConnectStringManager
    {
        public static readonly ConnectStringManager Global = new ConnectStringManager();

        private readonly object _syncRoot = new object();

        public string ConnectionNamePrefix { get; set; }

        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        public string BuildConnectionString(ConnectStringBuildInfo info)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = info.Server;
            if (!String.IsNullOrEmpty(info.Database))
                builder.InitialCatalog = info.Database;
            builder.IntegratedSecurity = info.IntegratedSecurity;
            if (!info.IntegratedSecurity)
            {
                builder.UserID = info.UserId;
                builder.Password = info.Password;
            }
            if (!String.IsNullOrEmpty(info.ApplicationName))
                builder.ApplicationName = info.ApplicationName;
            return builder.ConnectionString;
        }

        public ConnectStringBuildInfo ParseConnectionString(string connectString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(DecryptConnectionString(connectString));
            return new ConnectStringBuildInfo
            {
                Server = builder.DataSource,
                Database = builder.InitialCatalog,
                IntegratedSecurity = builder.IntegratedSecurity,
                UserId = builder.UserID,
                Password = builder.Password,
                ApplicationName = builder.ApplicationName
            };
        }

        public DbConnectionStringBuilder GetBuilder(string connString)
        {
            return new SqlConnectionStringBuilder(DecryptConnectionString(connString));
        }

        public DbConnectionStringBuilder GetBuilder()
        {
            return new SqlConnectionStringBuilder();
        }

        /// <summary>
        /// The name is tried with ConnectionNamePrefix first, then as given.
        /// </summary>
        public string GetConnectionString(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            ConnectionStringSettings settings = null;
            if (!String.IsNullOrEmpty(ConnectionNamePrefix))
                settings = ConfigurationManager.ConnectionStrings[ConnectionNamePrefix + name];
            if (settings == null)
                settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null)
                throw new ConfigurationErrorsException("Connection string '" + name + "' is not configured.");

            return DecryptConnectionString(settings.ConnectionString);
        }

        /// <summary>
        /// Connection strings are stored in plain text, so they pass through unchanged.
        /// </summary>
        public string DecryptConnectionString(string connString)
        {
            return connString;
        }
    }
}
