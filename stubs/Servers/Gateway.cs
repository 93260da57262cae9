// Stand-in for the order and push gateways, built on the library: logs in through the back office,
// registers accounts on push, checks, numbers and acknowledges orders, reports them on push, replays
// them on recovery and sends bulletins. No fills are invented.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Dornerel.API.Library.Helper;
using Dornerel.API.Library.IOCP;

namespace Dornerel.Stubs.Servers
{
    public sealed class Gateway : IDisposable
    {
        static readonly uint[] OrderTags = { 50, 1, 55, 54, 38, 44, 57, 10001, 40, 59, 20003 };

        sealed class Connection
        {
            public TcpClient Client;
            public bool IsPush;
            public string Id;
            public ICryptoTransform Encryptor = MsgHelper.CreateEncryptor(MsgHelper.DefaultKey);
            public ICryptoTransform Decryptor = MsgHelper.CreateDecryptor(MsgHelper.DefaultKey);
            public HashSet<string> Codes = new HashSet<string>();
        }

        readonly string serviceUrl;
        readonly List<TcpListener> listeners = new List<TcpListener>();
        readonly List<Connection> connections = new List<Connection>();
        readonly Dictionary<string, Dictionary<uint, string>> book = new Dictionary<string, Dictionary<uint, string>>();
        readonly Dictionary<string, List<string>> reports = new Dictionary<string, List<string>>();
        int orderBookNo;

        /// <summary>
        /// Every order message received, as parsed, for a look at what the client signed.
        /// </summary>
        public List<Dictionary<uint, string>> ReceivedOrders { get; } = new List<Dictionary<uint, string>>();

        public Gateway(string serviceUrl, int orderPort, int pushPort)
        {
            this.serviceUrl = serviceUrl;
            Listen(orderPort, false);
            Listen(pushPort, true);
        }

        void Listen(int port, bool isPush)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listeners.Add(listener);
            new Thread(() =>
            {
                while (true)
                {
                    Connection connection;
                    try { connection = new Connection { Client = listener.AcceptTcpClient(), IsPush = isPush }; }
                    catch (Exception) { return; }
                    lock (connections) connections.Add(connection);
                    new Thread(() => Serve(connection)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(Connection connection)
        {
            var framer = new DornerelClient(new DnsEndPoint("127.0.0.1", 0));
            framer.OnReceiveMsg = frame => Handle(connection, MsgHelper.Decrypt(frame.Substring(19), connection.Decryptor));
            var buffer = new byte[8192];
            try
            {
                var stream = connection.Client.GetStream();
                for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
                    framer.HandleReceive(buffer.Take(read).ToArray());
            }
            catch (Exception) { }
            lock (connections) connections.Remove(connection);
            connection.Client.Dispose();
        }

        static void Send(Connection connection, string message)
        {
            lock (connection)
            {
                try
                {
                    var bytes = Encoding.GetEncoding("big5").GetBytes(MsgHelper.ComposeEncryptMessage(message, connection.Encryptor));
                    connection.Client.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (Exception) { }
            }
        }

        static string Frame(string tail)
        {
            return $"8=Dornerels|9={Encoding.GetEncoding("big5").GetByteCount(tail):00000}{tail}";
        }

        void Handle(Connection connection, string message)
        {
            var dic = MsgHelper.ParseMessageToDic(message);
            string type = MsgHelper.GetAttribute(dic, 35);
            if (type == "A")
            {
                string id = MsgHelper.GetAttribute(dic, 553);
                if (ServiceHelper.SYS_Login(serviceUrl, id, MsgHelper.GetAttribute(dic, 554), "S", out string msg) != "000")
                {
                    Send(connection, MsgHelper.ComposeServerRspMsg("A", msg, "1", ""));
                    return;
                }
                string key = Guid.NewGuid().ToString();
                lock (connection)
                {
                    Send(connection, MsgHelper.ComposeServerRspMsg("A", "登入成功", "0", key));
                    connection.Id = id;
                    connection.Encryptor = MsgHelper.CreateEncryptor(key);
                    connection.Decryptor = MsgHelper.CreateDecryptor(key);
                }
                return;
            }
            if (connection.Id == null || type == "0") return;
            if (connection.IsPush && type == "r")
            {
                lock (connections)
                    connection.Codes.UnionWith(MsgHelper.GetAttribute(dic, 20100).Split(',', StringSplitOptions.RemoveEmptyEntries));
                Send(connection, MsgHelper.ComposeServerRspMsg("r", "帳號註冊完成", "0", ""));
            }
            else if (connection.IsPush && type == "2" && MsgHelper.CheckRecoverMsg(dic))
            {
                string code = dic[50] + dic[1];
                List<string> replay;
                lock (reports) replay = reports.TryGetValue(code, out var list) && connection.Codes.Contains(code) ? list.ToList() : new List<string>();
                replay.ForEach(report => Send(connection, report));
                Send(connection, MsgHelper.ComposeRecoverMsg(replay.Count.ToString(), replay.Count.ToString()));
            }
            else if (!connection.IsPush && "ICDP".Contains(type) && type.Length == 1)
            {
                Order(connection, message, dic);
            }
        }

        void Order(Connection connection, string message, Dictionary<uint, string> dic)
        {
            string type = dic[35], guid = MsgHelper.GetAttribute(dic, 20103);
            lock (ReceivedOrders) ReceivedOrders.Add(dic);
            if (!MsgHelper.SOrderVerification(dic, out string error))
            {
                Send(connection, MsgHelper.ComposeServerRspMsg(type, error, "1", guid));
                return;
            }
            string netNo = NetNoHelper2.GetNetNo();
            var order = MsgHelper.ParseMessageToDic(MsgHelper.ReplaceMsg(message, netNo, ((IPEndPoint)connection.Client.Client.RemoteEndPoint).Address.ToString()));
            string execType, quantity;
            lock (book)
            {
                if (type == "I")
                {
                    order[37] = $"W{++orderBookNo:0000}";
                    order[41] = netNo;
                    book[order[37]] = order;
                    execType = "0";
                    quantity = order[38];
                }
                else
                {
                    if (!book.TryGetValue(dic[37], out var booked) || booked[41] != dic[41] || booked[20053] == "0")
                    {
                        Send(connection, MsgHelper.ComposeServerRspMsg(type, "查無可異動之委託", "1", guid));
                        return;
                    }
                    if (type == "P") booked[44] = dic[44];
                    int left = type == "D" ? 0 : type == "C" ? Math.Max(0, int.Parse(booked[20053]) - int.Parse(dic[38])) : int.Parse(booked[20053]);
                    quantity = left.ToString();
                    execType = type == "D" ? "4" : "5";
                    order = new Dictionary<uint, string>(booked) { [11] = netNo };
                }
                book[order[37]][20053] = quantity;
            }
            Send(connection, MsgHelper.ComposeSEQNOMsg(netNo, guid, ""));

            string report = Frame($"|35=8|52={DateTime.Now:yyyyMMdd-HH:mm:ss.fff}|60={DateTime.Now:yyyyMMdd-HHmmssfff}|11={netNo}|41={order[41]}|37={order[37]}"
                + string.Concat(OrderTags.Select(tag => $"|{tag}={MsgHelper.GetAttribute(order, tag)}"))
                + $"|150={execType}|10002={execType}|20053={quantity}");
            string code = order[50] + order[1];
            lock (reports)
            {
                if (!reports.ContainsKey(code)) reports[code] = new List<string>();
                reports[code].Add(report);
            }
            List<Connection> pushes;
            lock (connections) pushes = connections.Where(c => c.IsPush && c.Codes.Contains(code)).ToList();
            pushes.ForEach(push => Send(push, report));
        }

        /// <summary>
        /// Bulletin 35=C to every push connection.
        /// </summary>
        public void Bulletin(string subject, string text)
        {
            List<Connection> pushes;
            lock (connections) pushes = connections.Where(c => c.IsPush && c.Id != null).ToList();
            string bulletin = Frame($"|35=C|52={DateTime.Now:yyyyMMdd-HH:mm:ss.fff}|147={subject}|58={text}");
            pushes.ForEach(push => Send(push, bulletin));
        }

        public void Dispose()
        {
            listeners.ForEach(l => l.Stop());
            lock (connections) connections.ForEach(c => c.Client.Dispose());
        }
    }
}
