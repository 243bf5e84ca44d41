// Stands in for the NetCoreServer NuGet package, which is not served here: a small TCP server on
// real sockets with only the members that SerialTcpServer calls.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NetCoreServer
{
    public class TcpServer : IDisposable
    {
        private readonly IPEndPoint endpoint;
        private Socket listener;

        /// <summary>
        /// A session is held here from its accept until it disconnects.
        /// </summary>
        public ConcurrentDictionary<Guid, TcpSession> Sessions { get; } = new();

        public TcpServer(IPAddress address, int port)
        {
            endpoint = new IPEndPoint(address, port);
        }

        /// <summary>
        /// Throws the SocketException of a failed bind, such as the port already in use.
        /// </summary>
        public bool Start()
        {
            var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(endpoint);
                socket.Listen();
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            listener = socket;
            OnStarted();
            _ = AcceptAsync(socket);
            return true;
        }

        private async Task AcceptAsync(Socket socket)
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = await socket.AcceptAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException e)
                {
                    // Closing the listener in Stop ends a pending accept; that is no error.
                    if (listener == socket)
                    {
                        OnError(e.SocketErrorCode);
                    }
                    return;
                }
                var session = CreateSession();
                Sessions[session.Id] = session;
                session.Connect(client);
            }
        }

        public bool Stop()
        {
            var socket = listener;
            if (socket == null)
            {
                return false;
            }
            listener = null;
            socket.Dispose();
            foreach (var session in Sessions.Values)
            {
                session.Disconnect();
            }
            OnStopped();
            return true;
        }

        public void Dispose()
        {
            Stop();
        }

        protected virtual TcpSession CreateSession() { return new TcpSession(this); }
        protected virtual void OnStarted() { }
        protected virtual void OnStopped() { }
        protected virtual void OnError(SocketError error) { }
    }
}
