/*
 * Builds five-level MQTT topics in the form service/version/role/clientId/message, such as
 * VMS/v1/server/{id}/openack. Each builder fixes the role and message name and varies only the
 * clientId. The level order matters because ExtractClientId reads the fourth segment and
 * ExtractMessage reads the fifth.
 */
namespace Coherent.Vms
{
    public static class Topics
    {
        public const string Service = "VMS";
        public const string ServiceVersion = "v1";
        /// <summary>
        /// Role is the third level; data appears under both roles, which gives two distinct topics
        /// per client.
        /// </summary>
        public const string ClientRole = "client";
        public const string ServerRole = "server";
        public const string CloseMessage = "close";
        public const string DataMessage = "data";
        public const string OfflineMessage = "offline";
        public const string OnlineMessage = "online";
        public const string OnlineAckMessage = "onlineack";
        public const string OpenMessage = "open";
        public const string OpenAckMessage = "openack";
        public const string ErrorMessage = "error";

        /// <summary>
        /// The clientId is inserted unchanged, so it must contain no '/', or the message name would
        /// shift past the fifth level.
        /// </summary>
        public static string BuildOnline(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ClientRole}/{clientId}/{OnlineMessage}";
        }

        public static string BuildOnlineAck(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ServerRole}/{clientId}/{OnlineAckMessage}";
        }

        public static string BuildOpen(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ClientRole}/{clientId}/{OpenMessage}";
        }

        public static string BuildOpenAck(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ServerRole}/{clientId}/{OpenAckMessage}";
        }

        public static string BuildClose(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ClientRole}/{clientId}/{CloseMessage}";
        }

        public static string BuildDataFromClient(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ClientRole}/{clientId}/{DataMessage}";
        }

        /// <summary>
        /// This differs from BuildDataFromClient only in the role segment, for example
        /// VMS/v1/server/{id}/data versus VMS/v1/client/{id}/data.
        /// </summary>
        public static string BuildDataFromServer(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ServerRole}/{clientId}/{DataMessage}";
        }

        public static string BuildOffline(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ClientRole}/{clientId}/{OfflineMessage}";
        }

        /// <summary>
        /// Errors use the server role, the same way onlineack and openack are built.
        /// </summary>
        public static string BuildError(string clientId)
        {
            return $"{Service}/{ServiceVersion}/{ServerRole}/{clientId}/{ErrorMessage}";
        }
    }
}
