namespace ZENLEVIO.DorneMex.Common.SqlServer
{
    /// <summary>
    /// The parts of a SQL Server connection string that IConnectStringManager builds from and
    /// parses into.
    /// </summary>
    public class ConnectStringBuildInfo
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public bool IntegratedSecurity { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public string ApplicationName { get; set; }
    }
}
