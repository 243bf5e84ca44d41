/*
 * Receives status text and level for the local TCP link and the VMS link.
 */
using VmsClient.Application.Enums;

namespace VmsClient.Application
{
    public interface IApplicationStatus
    {
        void SetTcpConnectionStatus(string status, StatusValue statusValue);
        void SetVmsConnectionStatus(string status, StatusValue statusValue);
    }
}
