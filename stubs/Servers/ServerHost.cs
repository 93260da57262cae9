// Stand-in servers for the project: starts the back office (and the other stand-ins) on 127.0.0.1,
// from the console program or in-process from the tests.
using System;
using System.IO;

namespace Dornerel.Stubs.Servers
{
    public sealed class ServerHost : IDisposable
    {
        public Users Users { get; }
        public BackOffice BackOffice { get; }

        public ServerHost(string dataDir = null)
        {
            dataDir ??= AppContext.BaseDirectory;
            Users = Users.Load(Path.Combine(dataDir, "users.json"));
            BackOffice = new BackOffice(Users);
        }

        public void Dispose()
        {
            BackOffice.Dispose();
        }
    }
}
