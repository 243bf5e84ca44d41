/*
 * Possible client states; Offline is listed first, so it is the default value 0.
 */
namespace Coherent.Vms
{
    public enum Statuses {
        Offline,
        Ready,
        Busy,
        NotAuthorised,
        ServerError,
        ProtocolError,
        Undefined
    }
}
