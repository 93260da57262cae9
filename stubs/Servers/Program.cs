// Stand-in servers for the project (see README): runs them until the process is stopped; a console line
// subject|text goes out as a bulletin.
using System;
using System.Threading;

namespace Dornerel.Stubs.Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The gateway numbers orders with NetNoHelper2, which keeps NetNo.xml in the working directory.
            System.IO.Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            int sqlPort = args.Length > 1 && args[0] == "--sql-port" ? int.Parse(args[1]) : 1433;
            using (var host = new ServerHost(null, sqlPort))
            {
                Console.WriteLine($"back office: {BackOffice.Prefix}QueryService.aspx");
                Console.WriteLine($"SQL Server: Server=127.0.0.1,{sqlPort};Database=API;User ID=sa;Password=stand-in");
                Console.WriteLine($"gateways: order 127.0.0.1:{host.Users.GatewayOrderPort}, push 127.0.0.1:{host.Users.GatewayPushPort}");
                Console.WriteLine("type subject|text to send a bulletin");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var parts = line.Split('|', 2);
                    if (parts.Length == 2) host.Gateway.Bulletin(parts[0], parts[1]);
                }
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
