/*
 * MessagePack payload wrapping a raw byte array under integer key 0.
 */
using MessagePack;

namespace Coherent.Vms.Payloads
{
    [MessagePackObject]
    public class Data
    {
        [Key(0)]
        public byte[] Bytes { get; set; }
    }
}
