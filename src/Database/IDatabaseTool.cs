/*
 * The contract for a yes-or-no check that a connection string can open a SQL Server connection.
 */
namespace Setup.Common.Database
{
    public interface IDatabaseTool
    {
        bool CanConnectToDatabase(string connectionString);
    }
}
