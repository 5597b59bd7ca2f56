// Stand-in for the vendor's SQL wrapper library (not available here): runs the SQL on
// SQLite through Mono.Data.Sqlite. The program that hosts the providers sets ConnectionString.
using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;

namespace VALRELIO.Services.GSqlWraper
{
    public static class LiteDB
    {
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Runs the query with the given parameters (may be null) and fills a new T from each row.
        /// Runs on the given connection, or on a new one from ConnectionString when it is null.
        /// </summary>
        public static List<T> ExecuteAndGetInstanceList<T>(string sql, Action<IDataReader, T> fill, IDictionary<string, object> parameters, IDbConnection connection) where T : new()
        {
            IDbConnection conn = connection ?? new SqliteConnection(ConnectionString);
            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (IDbCommand command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    if (parameters != null)
                    {
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            IDbDataParameter p = command.CreateParameter();
                            p.ParameterName = parameter.Key;
                            p.Value = parameter.Value ?? DBNull.Value;
                            command.Parameters.Add(p);
                        }
                    }
                    List<T> result = new List<T>();
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            T item = new T();
                            fill(reader, item);
                            result.Add(item);
                        }
                    }
                    return result;
                }
            }
            finally
            {
                if (connection == null)
                {
                    conn.Dispose();
                }
            }
        }
    }
}
