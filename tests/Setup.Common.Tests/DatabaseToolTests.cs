/*
 * Starts a TDS server with one login, built with port 0 and read back through Port, and checks
 * that DatabaseTool.CanConnectToDatabase returns true only for that login's password. Pooling is
 * off in both strings, so every call opens its own connection and cannot reuse one. The server is
 * stopped in finally even when an assertion fails.
 */
using Setup.Common.Database;
using SqlServer;
using Xunit;

namespace Setup.Common.Tests
{
    public class DatabaseToolTests
    {
        [Fact]
        public void CanConnectToDatabaseIsTrueOnlyForTheRightLogin()
        {
            var server = new TdsServer(0, "setup", "S3cret!");
            server.Start();
            try
            {
                var tool = new DatabaseTool();

                Assert.True(tool.CanConnectToDatabase($"Server=127.0.0.1,{server.Port};User ID=setup;Password=S3cret!;Pooling=false"));
                Assert.False(tool.CanConnectToDatabase($"Server=127.0.0.1,{server.Port};User ID=setup;Password=wrong;Pooling=false"));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
