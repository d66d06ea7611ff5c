using Npgsql;

namespace DataAccessLayer
{
    // The audit database is a PostgreSQL database; ServerName is its host
    public static class ConnectionStringBuilder
    {
        public static string BuildWithDatabase(DatabaseInfo info)
        {
            return Build(info, info.DatabaseName);
        }

        // the server's maintenance database, where the audit database is created
        public static string BuildWithoutDatabase(DatabaseInfo info)
        {
            return Build(info, "postgres");
        }

        static string Build(DatabaseInfo info, string database)
        {
            // NpgsqlConnectionStringBuilder quotes each value, so a password containing ';' or '='
            // stays intact.
            return new NpgsqlConnectionStringBuilder { Host = info.ServerName, Database = database, Username = info.UserName, Password = info.Password }.ConnectionString;
        }
    }
}
