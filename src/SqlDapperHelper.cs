/*
 * Runs stored procedures against the connection string named LoggingConnString. Each call opens a
 * fresh connection and disposes it before returning, so no connection is shared between calls.
 */
using Dapper;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DataAccessLayer_Logging
{
    public class SQLDapperHelper
    {
        public T QueryFirstOrDefault<T>(string sql, object parameters = null)
        {
            using (IDbConnection cnn = CreateConnection())
            {
                return cnn.QueryFirstOrDefault<T>(sql: sql, param: parameters, commandType: CommandType.StoredProcedure);
            }
        }
        public List<T> Query<T>(string sql, object parameters = null)
        {
           
            using (IDbConnection cnn = CreateConnection())
            {
                // ToList forces every row to be read while the connection is still open inside the
                // using block.
                return cnn.Query<T>(sql: sql, param: parameters,
                    commandType: CommandType.StoredProcedure).ToList();
            }
        }

        public int Execute(string sql, object parameters = null)
        {
            using (IDbConnection cnn = CreateConnection())
            {
                // Returns the affected-row count reported for the procedure.
                return cnn.Execute(sql: sql, param: parameters, commandType: CommandType.StoredProcedure);
            }
        }

        private IDbConnection CreateConnection()
        {
            // If LoggingConnString is missing from configuration, the indexer returns null and
            // ToString throws.
            var conxnString = ConfigurationManager.ConnectionStrings["LoggingConnString"].ToString();
            var conn = new SqlConnection(conxnString);
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
            conn.Open();
            return conn;
        }
    }
}
