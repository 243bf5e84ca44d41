/*
 * MessagePack payload holding a single error code, which serializes as its underlying integer
 * value.
 */
using MessagePack;

namespace Coherent.Vms.Payloads
{
    [MessagePackObject]
    public class Error
    {
        [Key(0)]
        public ErrorCodes ErrorCode { get; set; }

        public enum ErrorCodes
        {
            Undefined = 0,
            NotAuthorised = 1,
            /// <summary>
            /// These explicit numbers are what gets encoded, so changing them alters the wire
            /// format.
            /// </summary>
            ProtocolError = 998,
            ServerError = 999
        }
    }
}
