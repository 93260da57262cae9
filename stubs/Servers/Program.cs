// Stand-in servers for the project (see README): runs them until the process is stopped.
using System;
using System.Threading;

namespace Dornerel.Stubs.Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int sqlPort = args.Length > 1 && args[0] == "--sql-port" ? int.Parse(args[1]) : 1433;
            using (var host = new ServerHost(null, sqlPort))
            {
                Console.WriteLine($"back office: {BackOffice.Prefix}QueryService.aspx");
                Console.WriteLine($"SQL Server: Server=127.0.0.1,{sqlPort};Database=API;User ID=sa;Password=stand-in");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
