/*
 * Plain holder for one client connection's GUID, IP, port and connection time, all strings.
 */
namespace Dornerel.API.Library.TableStructure
{
    public class ConnectInfo
    {
        public string GUID { get; set; }
        public string ClientIP { get; set; }
        public string ClientPort { get; set; }
        public string ConnectedTime { get; set; }
    }
}
