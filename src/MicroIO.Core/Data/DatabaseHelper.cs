/*
 * Runs one SQL text against the given connection string, opening a fresh connection for each call
 * and closing it before returning. ExecuteScalar and ExecuteNonQuery share Run, which differs only
 * in the command method it calls.
 */
using MicroIO.Core.Utils;
using System;
using System.Data.Common;

namespace MicroIO.Core.Data
{
    /// <summary>
    /// Runs SQL on a connection opened for each call from the configured DataProvider.
    /// </summary>
    public class DatabaseHelper
    {
        private readonly string connectionString;

        public DatabaseHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public object ExecuteScalar(string sql)
        {
            return Run(sql, command => command.ExecuteScalar());
        }

        public int ExecuteNonQuery(string sql)
        {
            return Run(sql, command => command.ExecuteNonQuery());
        }

        private T Run<T>(string sql, Func<DbCommand, T> execute)
        {
            // The provider is looked up on every call from the DataProvider appSetting; only an
            // absent key falls back to SqlClient, so an empty value is passed on as it is.
            DbProviderFactory factory = DbProviderFactories.GetFactory(ConfigUtils.GetValue("DataProvider", "System.Data.SqlClient"));
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // The delegate must finish its work here, while the connection is open,
                    // because both usings dispose it right after.
                    return execute(command);
                }
            }
        }
    }
}
