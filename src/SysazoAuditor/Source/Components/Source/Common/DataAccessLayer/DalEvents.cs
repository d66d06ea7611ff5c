/*
 * Keeps audit events in the PostgreSQL database that a DatabaseInfo names, and CreateRepository
 * has to run before SaveData. CreateRepository first connects to the server's maintenance database
 * and creates the audit database if pg_database has no row for it. It then connects to that
 * database and creates the AuditEvents table if it is missing.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using ParserInterfaces;

namespace DataAccessLayer
{
    public class DalEvents : IDalEvents
    {
        DatabaseInfo databaseInfo;

        public DalEvents(DatabaseInfo info)
        {
            databaseInfo = info;
        }

        public void CreateRepository()
        {
            Database.Run(ConnectionStringBuilder.BuildWithoutDatabase(databaseInfo), connection =>
            {
                NpgsqlCommand exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", connection);
                exists.Parameters.AddWithValue("name", databaseInfo.DatabaseName);
                // ExecuteScalar yields null when no row matches. CREATE DATABASE takes no
                // parameters, so the name is spliced in as a quoted identifier with inner quotes
                // doubled: audit"db becomes "audit""db".
                if (exists.ExecuteScalar() == null)
                    new NpgsqlCommand($"CREATE DATABASE \"{databaseInfo.DatabaseName.Replace("\"", "\"\"")}\"", connection).ExecuteNonQuery();
                // Run needs a result; this 0 is discarded.
                return 0;
            });
            // A PostgreSQL connection is bound to one database, so a second connection is needed
            // to create the table inside the new database.
            Database.Run(ConnectionStringBuilder.BuildWithDatabase(databaseInfo), connection =>
                new NpgsqlCommand("CREATE TABLE IF NOT EXISTS AuditEvents (Id bigserial PRIMARY KEY, \"When\" timestamp NOT NULL, Who text, ObjectName text, ObjectType text, Operation text)", connection).ExecuteNonQuery());
        }

        /// <summary>
        /// Inserts each event with a parameterized INSERT inside one transaction. An empty batch
        /// commits nothing and still returns true, while a failure throws rather than returning
        /// false.
        /// </summary>
        public bool SaveData(IEnumerable<AuditEvent> events)
        {
            return Database.Run(ConnectionStringBuilder.BuildWithDatabase(databaseInfo), connection =>
            {
                using (NpgsqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (AuditEvent auditEvent in events)
                    {
                        NpgsqlCommand insert = new NpgsqlCommand("INSERT INTO AuditEvents (\"When\", Who, ObjectName, ObjectType, Operation) VALUES (@when, @who, @objectName, @objectType, @operation)", connection, transaction);
                        insert.Parameters.AddWithValue("when", auditEvent.When);
                        // Null strings go in as DBNull.Value so they are stored as SQL NULL.
                        insert.Parameters.AddWithValue("who", (object)auditEvent.Who ?? DBNull.Value);
                        insert.Parameters.AddWithValue("objectName", (object)auditEvent.ObjectName ?? DBNull.Value);
                        insert.Parameters.AddWithValue("objectType", (object)auditEvent.ObjectType ?? DBNull.Value);
                        insert.Parameters.AddWithValue("operation", (object)auditEvent.Operation ?? DBNull.Value);
                        insert.ExecuteNonQuery();
                    }
                    // Reached only after every insert succeeds. An exception before this point
                    // disposes the transaction uncommitted, which rolls the whole batch back.
                    transaction.Commit();
                }
                return true;
            });
        }
    }
}
