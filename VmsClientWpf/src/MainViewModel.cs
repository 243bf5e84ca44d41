using System.ComponentModel;
using System.Windows;
using VmsClient.Application;
using VmsClient.Application.Enums;

namespace VmsClient.Wpf;
public class MainViewModel: IApplicationStatus, INotifyPropertyChanged
{
    public string AppVersion => "v" + VmsClient.Wpf.AppVersion.Version;
    /// <summary>
    /// The year comes from the UTC clock at each read, so a binding only picks up a new year when
    /// it reads again.
    /// </summary>
    public string CopyrightText => $"Northwind Systems Ltd © {System.DateTime.UtcNow.Year}";

    /// <summary>
    /// Starts as "Initialising" to match the StatusValue.Initialising default below.
    /// </summary>
    private string vmsConnectionStatusText = "Initialising";
    public string VmsConnectionStatusText
    {
        get
        {
            return vmsConnectionStatusText;
        }
        set
        {
            vmsConnectionStatusText = value;
            // The string must match the property name exactly, or bindings to
            // VmsConnectionStatusText will not update.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VmsConnectionStatusText"));
        }
    }

    private StatusValue vmsConnectionStatus = StatusValue.Initialising;
    public StatusValue VmsConnectionStatus
    {
        get
        {
            return vmsConnectionStatus;
        }
        set
        {
            vmsConnectionStatus = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VmsConnectionStatus"));
        }
    }


    private string tcpConnectionStatusText = "Initialising";
    public string TcpConnectionStatusText
    {
        get
        {
            return tcpConnectionStatusText;
        }
        set
        {
            tcpConnectionStatusText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TcpConnectionStatusText"));
        }
    }

    private StatusValue tcpConnectionStatus = StatusValue.Initialising;
    public StatusValue TcpConnectionStatus
    {
        get
        {
            return tcpConnectionStatus;
        }
        set
        {
            tcpConnectionStatus = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TcpConnectionStatus"));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Text is assigned before status, so a handler reacting to the TcpConnectionStatus change
    /// already sees the new text.
    /// </summary>
    public void SetTcpConnectionStatus(string text, StatusValue status)
    {
        TcpConnectionStatusText = text;
        TcpConnectionStatus = status;   
    }

    public void SetVmsConnectionStatus(string text, StatusValue status)
    {
        VmsConnectionStatusText = text;
        VmsConnectionStatus = status;
    }
}
