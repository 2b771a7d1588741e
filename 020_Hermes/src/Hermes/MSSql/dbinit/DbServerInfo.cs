/*
 * Plain holder for a database server's name, service name, version and database.
 */
namespace Hermes.MSSql.dbinit
{
    public class DbServerInfo
    {
        public string ServerName;
        public string ServiceName;
        public string ServerVersion;
        public string Database;
    }
}
