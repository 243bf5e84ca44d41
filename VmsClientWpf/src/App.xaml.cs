/*
 * Starts the WPF application by reading appsettings.json, binding the VmsSettings, LoggingSettings
 * and ClientAppSettings sections (a missing section is replaced by a default-constructed object),
 * and registering them in a dependency injection container. The container also holds a single
 * VmsMqttClient, the Serilog logger and the MainWindow, which is resolved from it and shown.
 * Logging must be configured before the provider is built, because ConfigureLogging both replaces
 * the static Log.Logger and registers it. Exceptions reaching the dispatcher are logged and shown
 * in a message box, and on exit the logger is flushed.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using VmsClient.Application;

namespace VmsClient.Wpf;
public partial class App : System.Windows.Application
{
        public App()
    {
        // Subscribed in the constructor so the handler is in place before OnStartup does any work.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // AddJsonFile is called without marking the file optional, so a missing appsettings.json
        // makes Build throw.
        var configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();

        IServiceProvider serviceProvider = ConfigureServices(configuration);

        // Resolving through the container lets the constructor of MainWindow receive any of the
        // singletons registered above.
        var mainWindow = serviceProvider.GetRequiredService<MainWindow>();
        mainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Serilog.Log.Logger.Information("Terminated");
        // The "Terminated" entry has to be written before CloseAndFlush, which flushes and
        // disposes the static logger.
        Serilog.Log.CloseAndFlush();
        base.OnExit(e);
    }

    private static IServiceProvider ConfigureServices(IConfiguration configuration)
    {
        var services = new ServiceCollection();
        // Get returns null when the section is absent, so the fallback keeps the registered
        // settings non-null.
        var settings = configuration.GetSection("VmsSettings").Get<VmsSettings>() ?? new VmsSettings();

        var loggingSettings = configuration.GetSection("LoggingSettings").Get<LoggingSettings>();
        if (loggingSettings == null)
        {
            loggingSettings = new LoggingSettings();
        }

        var clientAppSettings = configuration.GetSection("ClientAppSettings").Get<ClientAppSettings>() ?? new ClientAppSettings();


        services.AddSingleton(settings);
        services.AddSingleton(clientAppSettings);
        services.AddSingleton<VmsMqttClient, VmsMqttClient>();

        // Must run before BuildServiceProvider, since it adds the Serilog ILogger registration to
        // the same collection.
        ConfigureLogging(loggingSettings, services);


        services.AddSingleton<MainWindow>();

        return services.BuildServiceProvider();
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {

        Log.Logger.Error(e.Exception, "Unhandled exception occurred: {Message}", e.Exception.Message);
        MessageBox.Show(e.Exception.Message, "An error occurred", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private static void ConfigureLogging(LoggingSettings settings, IServiceCollection services)
    {
        // The parse ignores case, so "information" gives Information; a null or unrecognised
        // SerilogLevel falls back to Debug.
        if (!Enum.TryParse(settings.SerilogLevel, true, out Serilog.Events.LogEventLevel eventLevel))
        {
            eventLevel = Serilog.Events.LogEventLevel.Debug;
        }

        // Setup serilog file output.
        Log.Logger = (new LoggerConfiguration()
              .MinimumLevel.Override("Coherent.MessageBus", Serilog.Events.LogEventLevel.Fatal)
              .MinimumLevel.Is(eventLevel)
              .WriteTo.File(settings.SerilogDirectory+ "\\VmsClient.log", outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level}] [{ContextId}] [{ThreadId}] [{SourceContext}] {Message}{NewLine:l}{Exception:l}", fileSizeLimitBytes: settings.SerilogFileSizeLimit, rollOnFileSizeLimit: true, retainedFileCountLimit: settings.SerilogRetainedFileCountLimit, formatProvider: CultureInfo.CurrentCulture)
              .Enrich.WithThreadId()
              )
              .CreateLogger()
              .ForContext("Source", settings.ServiceName);

        // The registered instance is the same enriched logger assigned to Log.Logger, so injected
        // and static logging go to the same file.
        services.AddSingleton(Log.Logger);
    }
}
