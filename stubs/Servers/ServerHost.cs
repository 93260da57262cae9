// Stand-in servers for the project: starts the back office, the SQL Server stand-in and the gateways on 127.0.0.1,
// from the console program or in-process from the tests.
using System;
using System.IO;

namespace Dornerel.Stubs.Servers
{
    public sealed class ServerHost : IDisposable
    {
        public Users Users { get; }
        public BackOffice BackOffice { get; }
        public TdsServer Sql { get; }
        public Gateway Gateway { get; }

        public ServerHost(string dataDir = null, int sqlPort = 1433)
        {
            dataDir ??= AppContext.BaseDirectory;
            Users = Users.Load(Path.Combine(dataDir, "users.json"));
            BackOffice = new BackOffice(Users);
            Sql = new TdsServer(sqlPort, Path.Combine(dataDir, "Schema.sql"), Path.Combine(dataDir, "seed.sql"));
            Gateway = new Gateway(BackOffice.Prefix + "QueryService.aspx", Users.GatewayOrderPort, Users.GatewayPushPort);
        }

        public void Dispose()
        {
            BackOffice.Dispose();
            Sql.Dispose();
            Gateway.Dispose();
        }
    }
}
