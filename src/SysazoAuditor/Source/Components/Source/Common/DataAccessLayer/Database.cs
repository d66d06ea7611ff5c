/*
 * Opens a new connection for each call, runs the supplied work on it and disposes it. Query builds
 * on Run to map every row of a statement through a delegate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Errors;
using Npgsql;

namespace DataAccessLayer
{
    // Runs work on an open connection; every database error leaves as a SysazoCustomException wrapping it
    static class Database
    {
        public static T Run<T>(string connectionString, Func<NpgsqlConnection, T> work)
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
                {
                    connection.Open();
                    return work(connection);
                }
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException is wrapped. Other exceptions, including ones thrown by the
                // work delegate itself, propagate unchanged.
                throw new SysazoCustomException("Database operation failed", ex);
            }
        }

        /// <summary>
        /// Every row is read into the list before Run disposes the connection, so the result stays
        /// usable once the connection has closed.
        /// </summary>
        public static List<T> Query<T>(string connectionString, string sql, Func<IDataRecord, T> read)
        {
            return Run(connectionString, connection =>
            {
                List<T> rows = new List<T>();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(read(reader));
                }
                return rows;
            });
        }
    }
}
