/*
 * Reports whether the given connection string can open a connection: true after a successful Open,
 * and false for any exception, including a malformed string. The connection is disposed on
 * leaving.
 */
using System.Data.SqlClient;

namespace Setup.Common.Database
{
    public class DatabaseTool : IDatabaseTool
    {
        public bool CanConnectToDatabase(string connectionString)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
