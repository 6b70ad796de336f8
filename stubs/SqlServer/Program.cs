/*
 * Starts the SQL Server stand-in on 127.0.0.1 until the process is ended.
 * Usage: mono SqlServer.exe PORT USER_NAME PASSWORD
 */
using System;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: SqlServer.exe PORT USER_NAME PASSWORD");
                return 1;
            }

            var server = new TdsServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine($"Listening on 127.0.0.1,{server.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
