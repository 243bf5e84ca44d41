/*
 * Modal dialog that edits a client ID and a TCP listening port as strings, binding its controls to
 * its own properties. OK validates both values: it closes the dialog with a true result on
 * success, and otherwise sets IsError so the fixed error message can be shown. Cancel closes with
 * a false result. A caller reads ClientId and ListeningPort after ShowDialog returns true.
 */
using System;
using System.ComponentModel;
using System.Windows;
using VmsClient.Application;

namespace VmsClient.Wpf;
/// <summary>
/// Interaction logic for SettingsDialog.xaml
/// </summary>
public partial class SettingsDialog: Window, INotifyPropertyChanged
{
    private const string ValidationErrorMessage = "The Client ID must be a key provided by Northwind Systems and the TCP listening port must be a number between 1 and 65535. ";

    private string clientId;

    public string ClientId
    {
        get
        {
            return clientId;
        }
        set
        {
            clientId = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ClientId"));
        }
    }

    private string listeningPort;


    public string ListeningPort
    {
        get
        {
            return listeningPort;
        }
        set
        {
            listeningPort = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ListeningPort"));
        }
    }


    private bool isError = false;

    public bool IsError
    {
        get
        {
            return isError;
        }
        set
        {
            isError = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsError"));
        }
    }

    /// <summary>
    /// Always returns the same constant, and IsError decides whether it is shown.
    /// </summary>
    public string ErrorMessage
    {
        get
        {
            return ValidationErrorMessage;
        }
    }

    public SettingsDialog()
    {
        InitializeComponent();
        // Using the window itself as DataContext lets the XAML bind straight to ClientId,
        // ListeningPort, IsError and ErrorMessage.
        this.DataContext = this;    
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        if (Validate())
        {
            IsError = false;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
        else
        {
            IsError = true;
        }
    }

    private bool Validate()
    {
        // ClientId must parse as a Guid. The port must parse as UInt16 and be above zero, so
        // "65536" and "-1" fail to parse, "0" fails the check, and only 1 to 65535 passes.
        if (Guid.TryParse(this.ClientId, out _) &&
            this.ListeningPort != null &&
            UInt16.TryParse(this.ListeningPort, out UInt16 convertedPort) &&
            convertedPort > 0 
            )
        {
            return true;
        }

        return false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes the dialog, and ShowDialog returns false.
        DialogResult = false;
    }
}
