/*
 * Base class for the repositories. It provides a named connection-string lookup, a helper that
 * closes a connection, a search-text cleaner and a conversion from the domain Point to
 * NpgsqlPoint. It holds no state, so subclasses share nothing through it.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using CloudantService.Domain.Model;

namespace CloudantService.Domain.Repository
{
    public abstract class NpgsqlBaseRepository
    {
        /// <summary>
        /// Throws for null. "WorkFlow" yields a pooled connection string with 5 to 20 connections
        /// and a 300-second idle lifetime, and any other name yields an empty string.
        /// </summary>
        public string GetConnectionString(string connectionString)
        {
            string fetchedConfigString = "";
            if (connectionString == null)
            {
                throw new Exception("ConnectionString not found");
            }

            if (connectionString.Equals("WorkFlow"))
            {
                fetchedConfigString = "User ID=lorveno;" +
                                      "Password=<password>;" +
                                      "Host=localhost;" +
                                      "Port=5432;" +
                                      "Database=lorveno;" +
                                      "Pooling=true;" +
                                      "Minimum Pool Size=5;" +
                                      "Maximum Pool Size=20;" +
                                      "Connection Idle Lifetime=300;";
            }

            return fetchedConfigString;
        }

        public void CloseResources(NpgsqlConnection conn)
        {
            // Release the connection resources.
            if (conn != null)
            {
                // Closing returns the connection to the pool.
                if (conn.State != System.Data.ConnectionState.Closed)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Trims the text and doubles each backslash, so " a\b " becomes "a\\b". Null is returned
        /// unchanged.
        /// </summary>
        public string ValidateSearch(string search)
        {
            if (search != null)
            {
                search = search.Trim();
                search = search.Replace("\\", "\\\\");
            }

            return search;
        }

        public NpgsqlPoint ParsePoint(Point point)
        {
            return new NpgsqlPoint(point.X, point.Y);
        }

    }
}
