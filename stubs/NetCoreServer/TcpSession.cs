// Stands in for the NetCoreServer NuGet package, which is not served here: one accepted
// connection of TcpServer, with only the members that SerialTcpServer calls.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetCoreServer
{
    public class TcpSession
    {
        private readonly TcpServer server;
        private Socket socket;
        private int disconnected;

        public Guid Id { get; } = Guid.NewGuid();

        public TcpSession(TcpServer server)
        {
            this.server = server;
        }

        internal void Connect(Socket socket)
        {
            this.socket = socket;
            OnConnected();
            _ = ReceiveAsync();
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[8192];
            while (Volatile.Read(ref disconnected) == 0)
            {
                int size;
                try
                {
                    size = await socket.ReceiveAsync(buffer, SocketFlags.None);
                }
                catch (SocketException e)
                {
                    if (Volatile.Read(ref disconnected) == 0)
                    {
                        OnError(e.SocketErrorCode);
                    }
                    size = 0;
                }
                catch (ObjectDisposedException)
                {
                    size = 0;
                }
                if (size == 0)
                {
                    Disconnect();
                    return;
                }
                OnReceived(buffer, 0, size);
            }
        }

        public long Send(byte[] buffer)
        {
            try
            {
                return socket.Send(buffer);
            }
            catch (SocketException e)
            {
                OnError(e.SocketErrorCode);
                Disconnect();
                return 0;
            }
            catch (ObjectDisposedException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Closes the connection once; OnDisconnected follows the removal from the server's
        /// Sessions.
        /// </summary>
        public bool Disconnect()
        {
            if (Interlocked.Exchange(ref disconnected, 1) == 1)
            {
                return false;
            }
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            socket.Dispose();
            server.Sessions.TryRemove(Id, out _);
            OnDisconnected();
            return true;
        }

        protected virtual void OnConnected() { }
        protected virtual void OnReceived(byte[] buffer, long offset, long size) { }
        protected virtual void OnDisconnected() { }
        protected virtual void OnError(SocketError error) { }
    }
}
