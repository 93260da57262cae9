// Stand-in for the maker's Dornerel.SDK.IOCPHelper.AppClient (no registry serves it): a plain TCP client
// that connects, hands every read to HandleReceive and sends big5 text (the subclasses' assemblies
// register big5).
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dornerel.SDK.IOCPHelper
{
    public enum ConnectState
    {
        Disconnected,
        Connected,
        ConnectFail
    }

    public abstract class AppClient : IDisposable
    {
        readonly DnsEndPoint endPoint;
        readonly bool keepAlive;
        readonly object sendLock = new object();
        Socket socket;
        bool disposed;

        public Action OnConnect;
        public Action<string> OnConnectFail;
        public Action<string> OnReceiveMsg;
        public Action<string> OnReceiveFailMsg;
        public Action<string> OnSendMsg;
        public Action<string> OnSendFailMsg;

        public ConnectState ClientConnectState { get; private set; } = ConnectState.Disconnected;

        public bool NoDelay { get; set; }

        protected AppClient(DnsEndPoint endPoint, bool keepAlive)
        {
            this.endPoint = endPoint;
            this.keepAlive = keepAlive;
        }

        public abstract void HandleReceive(byte[] buffer);

        public void DoConnect()
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = NoDelay;
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive);
                if (!socket.ConnectAsync(endPoint.Host, endPoint.Port).Wait(TimeSpan.FromSeconds(5)))
                    throw new TimeoutException("connect timed out");
            }
            catch (Exception ex)
            {
                socket?.Dispose();
                ClientConnectState = ConnectState.ConnectFail;
                OnConnectFail?.Invoke(ex.GetBaseException().Message);
                return;
            }
            ClientConnectState = ConnectState.Connected;
            new Thread(ReadLoop) { IsBackground = true }.Start(socket);
            OnConnect?.Invoke();
        }

        void ReadLoop(object state)
        {
            var s = (Socket)state;
            var buffer = new byte[8192];
            string reason = "connection closed";
            try
            {
                int read;
                while ((read = s.Receive(buffer)) > 0)
                {
                    var bytes = new byte[read];
                    Array.Copy(buffer, bytes, read);
                    HandleReceive(bytes);
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
            if (disposed || s != socket) return;
            ClientConnectState = ConnectState.Disconnected;
            OnConnectFail?.Invoke(reason);
        }

        public void SendMessage(string message)
        {
            try
            {
                if (ClientConnectState != ConnectState.Connected)
                    throw new InvalidOperationException("not connected");
                var bytes = Encoding.GetEncoding("big5").GetBytes(message);
                lock (sendLock)
                    socket.Send(bytes);
            }
            catch (Exception)
            {
                OnSendFailMsg?.Invoke(message);
                return;
            }
            OnSendMsg?.Invoke(message);
        }

        public void Dispose()
        {
            disposed = true;
            ClientConnectState = ConnectState.Disconnected;
            socket?.Dispose();
        }
    }
}
