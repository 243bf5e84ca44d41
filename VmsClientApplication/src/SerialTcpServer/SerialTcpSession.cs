/*
 * Bridges one accepted NetCoreServer TCP session to three callbacks supplied by the listener:
 * connect, disconnect and received bytes. Each received chunk is copied into a new array using
 * only the given offset and size before it is passed on, so offset 4 and size 3 yield a 3-byte
 * array. Socket errors are only logged; loss of the connection reaches the caller through the
 * disconnect callback.
 */
using Serilog;
using System;
using System.Linq;
using System.Net.Sockets;

namespace VmsClient.Application.SerialTcpServer
{
    public class SerialTcpSession(NetCoreServer.TcpServer server, Action onConnected, Action onDisconnected, Action<byte[]> onReceived) : NetCoreServer.TcpSession(server)
    {
        private static readonly ILogger logger = Log.ForContext<SerialTcpSession>();

        private Action onConnected = onConnected;
        private Action onDisconnected = onDisconnected;
        private readonly Action<byte[]> onReceived = onReceived;
        
        protected override void OnConnected()
        {
            logger.Information("TCP session connected");
            onConnected.Invoke();
        }

        protected override void OnReceived(byte[] buffer, long offset, long size)
        {
             onReceived.Invoke(buffer.Skip((int)offset).Take((int)size).ToArray());
        }

        protected override void OnDisconnected()
        {
            logger.Information("TCP Session disconnected");
            onDisconnected.Invoke();
        }

        protected override void OnError(SocketError error)
        {
            logger.Warning("Socket error: {Error}", error);
        }
    }
}
