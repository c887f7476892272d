// Stand-in for SQL Server: starts the TDS listener (TdsServer) and runs until killed.
// Usage: SqlServer.exe [port] [catalogue]; defaults come from App.config.
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            int port = int.Parse(args.Length > 0 ? args[0] : settings["Port"] ?? "14330");
            string catalogue = args.Length > 1 ? Path.GetFullPath(args[1])
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["Catalogue"] ?? "catalog.json");
            var server = new TdsServer(catalogue, port);
            server.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
