// Stand-in servers for the project (see README): runs them until the process is stopped.
using System;
using System.Threading;

namespace Dornerel.Stubs.Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var host = new ServerHost())
            {
                Console.WriteLine($"back office: {BackOffice.Prefix}QueryService.aspx");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
