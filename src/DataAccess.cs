/*
 * Small ADO.NET helpers that all connect through the static connectionString, which callers must
 * set before using them. One helper runs a non-query on a new or given connection, and another
 * returns a data reader that owns its connection.
 */
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;

namespace TestCustomInstallerAction
{
    static class DataAccess
    {
        public static string connectionString;

        /// <summary>
        /// Opens a connection for this one command, and disposing it closes the connection again.
        /// </summary>
        public static void ExecuteNonQuery(string query, List<SqlParameter> sqlParams)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                ExecuteNonQuery(query, sqlParams, connection);
                
            }
        }

        /// <summary>
        /// The caller's connection must already be open. A SqlParameter can belong to only one
        /// command's collection at a time, so the list cannot be reused while that command is
        /// alive.
        /// </summary>
        public static void ExecuteNonQuery(string query, List<SqlParameter> sqlParams, SqlConnection sqlCon)
        {
            using (SqlCommand command = new SqlCommand(query, sqlCon))
            {
                foreach (SqlParameter pm in sqlParams)
                {
                    command.Parameters.Add(pm);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The caller must dispose the returned reader. CloseConnection ties the connection's
        /// lifetime to it, so the connection is not wrapped in a using.
        /// </summary>
        public static SqlDataReader ExecuteQueryAndReturnReader(string query)
        {
            SqlConnection Connection = new SqlConnection(connectionString);
            Connection.Open();
            SqlDataReader sqlReader;

            using (SqlCommand command = new SqlCommand(query, Connection))
            {
                try
                {
                    sqlReader = command.ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch
                {
                    // If the reader cannot be created, nothing owns the connection, so it is
                    // disposed here before the exception is rethrown.
                    Connection.Dispose();
                    throw;
                }
            }
            return sqlReader;
        }
    }

}
