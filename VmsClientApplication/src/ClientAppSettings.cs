/*
 * Client id and TCP port settings, which are valid only when the id parses as a Guid and the port
 * is positive.
 */
using System;

namespace VmsClient.Application
{
    public class ClientAppSettings
    {
        public string VmsClientId { get; set; } = "";
        public int TcpListeningPort { get; set; } = 4444;

        public bool AreValid()
        {
            return Guid.TryParse(VmsClientId, out Guid _) && TcpListeningPort > 0;
        }
    }
}
