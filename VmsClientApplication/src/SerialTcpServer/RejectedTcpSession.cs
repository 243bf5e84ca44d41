/*
 * Session handed out for any connection after the first; it logs the rejection and disconnects as
 * soon as the connection is established.
 */
using NetCoreServer;
using Serilog;

namespace VmsClient.Application.SerialTcpServer
{
    internal class RejectedTcpSession :TcpSession
    {
        private static readonly ILogger logger = Log.ForContext<RejectedTcpSession>();
        public RejectedTcpSession(TcpServer server) : base(server) { }

        protected override void OnConnected()
        {
            logger.Information("Rejecting TCP connection");
            Disconnect();
        }
    }
}
