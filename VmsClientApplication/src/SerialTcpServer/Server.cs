/*
 * Runs a TCP listener on all local addresses that serves one client at a time. Server is a thin
 * wrapper: Start builds a fresh TcpListener with the connect, disconnect and receive callbacks and
 * reports whether it started, Stop stops and disposes it, and Send forwards bytes. TcpListener
 * gives the first connection a SerialTcpSession and remembers its id; any later connection made
 * while a session exists gets a RejectedTcpSession. Send looks up the remembered session and drops
 * the data if that session is gone.
 */
using NetCoreServer;
using System;
using System.Net;
using System.Net.Sockets;

namespace VmsClient.Application.SerialTcpServer
{
    public class Server
    {
        private TcpListener tcpListener;
      
        public bool Start (int port, Action onConnected, Action onDisconnected, Action<byte[]> onReceived)
        {
            tcpListener = new(port, onConnected, onDisconnected, onReceived);
            return tcpListener.Start();
        }

        public void Stop ()
        {
            // The null-conditional calls let Stop run before any Start.
            tcpListener?.Stop();
            tcpListener?.Dispose();
        }

        /// <summary>
        /// Needs Start to have run first, since tcpListener is only assigned there.
        /// </summary>
        public void Send (byte[] data)
        {
            tcpListener.Send(data);
        }
    }

    public class TcpListener : TcpServer
    {
        private static readonly Serilog.ILogger logger = Serilog.Log.ForContext<TcpListener>();

        private Guid sessionId;
        private readonly Action onConnected;
        private readonly Action onDisconnected;
        private readonly Action<byte[]> onReceived;

        public TcpListener(int port, Action onConnected, Action onDisconnected, Action<byte[]> onReceived) : base(IPAddress.Any, port)
        {
            this.onConnected = onConnected;
            this.onDisconnected = onDisconnected;
            this.onReceived = onReceived;

            logger.Information("TCP listener created on port {Port}", port);
        }

        protected override TcpSession CreateSession()
        {
            if (Sessions.Count == 0)
            {
                SerialTcpSession s = new(this, onConnected, onDisconnected, onReceived);
                sessionId = s.Id;
                return s;
            }
            else
            {
                return new RejectedTcpSession(this);
            }   
        }

        protected override void OnStopped()
        {
            logger.Information("TCP listener stopped");
        }

        protected override void OnStarted()
        {
            logger.Information("TCP listener started");
        }

        public void Send(byte[] data)
        {
            if (Sessions.TryGetValue(sessionId, out var session))
            {
                session?.Send(data);
            }
        }
        protected override void OnError(SocketError error)
        {
            logger.Error("Server caught an error with code {Error}", error);
        }
    
    }
}
