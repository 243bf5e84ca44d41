/*
 * Hosts the main window. On load it asks for settings through a dialog when they are not valid,
 * then starts the MQTT client with the view model as its status display. On closing it stops the
 * client before the window closes. The started and stopped flags make the stop run once, and only
 * after a start.
 */
using System.ComponentModel;
using System.Windows;
using VmsClient.Application;

namespace VmsClient.Wpf;
/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow: Window
{
    private readonly VmsMqttClient vmsMqttClient;
    private readonly ClientAppSettings clientAppSettings;
    private readonly MainViewModel viewModel = new();
    private bool started;
    private bool stopped;

    public MainWindow(VmsMqttClient vmsMqttClient, ClientAppSettings clientAppSettings)
    {
        InitializeComponent();
        this.vmsMqttClient = vmsMqttClient;
        this.clientAppSettings = clientAppSettings;
        this.DataContext = viewModel;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!clientAppSettings.AreValid())
        {
            var dialog = new SettingsDialog()
            {
                Owner = this,
                ClientId = clientAppSettings.VmsClientId,
                ListeningPort = clientAppSettings.TcpListeningPort.ToString()
            };
            if (dialog.ShowDialog() != true)
            {
                // The program cannot work without valid settings.
                Close();
                return;
            }
            clientAppSettings.VmsClientId = dialog.ClientId;
            clientAppSettings.TcpListeningPort = int.Parse(dialog.ListeningPort);
        }

        // This is set before the await, so a close during startup still goes through StopAsync.
        started = true;
        await vmsMqttClient.StartAsync(clientAppSettings, viewModel);
    }

    /// <summary>
    /// The first close is held back until StopAsync has published the offline message.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!started || stopped)
        {
            return;
        }
        // Cancelling here and calling Close after the stop enters this handler again. The second
        // time it returns early because stopped is set, so that close goes through.
        e.Cancel = true;
        stopped = true;
        await vmsMqttClient.StopAsync();
        Close();
    }
}
