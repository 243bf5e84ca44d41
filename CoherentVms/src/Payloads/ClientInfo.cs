/*
 * MessagePack payload carrying a client version string, serialized under integer key 0.
 */
using MessagePack;

namespace Coherent.Vms.Payloads
{
    [MessagePackObject]
    public class ClientInfo
    {
        [Key(0)]
        public string ClientVersion { get; set; }
    }
}
