/*
 * Starts the desktop app by configuring Serilog, connecting it to AppLog, and then running
 * Velopack's startup hook and the Avalonia desktop lifetime. Logging is set up first so AppLog
 * calls have a sink. The close action handed to AppLog is what the final flush in Main uses.
 */
using Avalonia;
using Avalonia.WebView.Desktop;
using PelriZa.Application.Logging;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace PelriZa.App;

internal static class Program
{
    private static readonly string s_logDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelriZa", "logs");

    [STAThread]
    public static void Main(string[] args)
    {
        SetupLogging();

        try
        {
            AppLog.Info("PelriZa starting");

            // Velopack's hook runs before any window is built, since it may handle installer or
            // update commands and exit the process.
            Velopack.VelopackApp.Build().Run();

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Any exception escaping startup or the UI loop is logged as fatal and swallowed, so
            // Main returns normally.
            AppLog.Fatal(ex, "PelriZa terminated unexpectedly");
        }
        finally
        {
            // Runs on both paths so buffered events reach the file and telemetry sinks before the
            // process exits.
            AppLog.Flush();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseDesktopWebView();

    private static void SetupLogging()
    {
        Directory.CreateDirectory(s_logDirectory);

        // With a daily rolling interval Serilog inserts the day stamp between the hyphen and the
        // extension. It keeps 14 files and caps each at 1073741824 bytes (1 GiB).
        var filePath = Path.Combine(s_logDirectory, "pelriza-.log");

        // Starts at Information and is raised to Debug only through the toggle registered below;
        // the Avalonia override stays at Warning either way.
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);

        var config = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .MinimumLevel.Override("Avalonia", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Application", "PelriZa")
            .WriteTo.File(
                filePath,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1073741824);

        const string AppInsightsInitialConnectionString =
            "InstrumentationKey=00000000-0000-0000-0000-000000000000;" +
            "IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;" +
            "LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;" +
            "ApplicationId=00000000-0000-0000-0000-000000000000";
        var aiTelemetryConfig = new TelemetryConfiguration
        {
            ConnectionString = AppInsightsInitialConnectionString
        };
        var aiTelemetryClient = new TelemetryClient(aiTelemetryConfig);
        aiTelemetryClient.Context.GlobalProperties["ai.cloud.role"] = "PelriZa";
        // Only Error and Fatal events are sent as traces; lower levels stay in the file.
        config.WriteTo.ApplicationInsights(
            aiTelemetryClient,
            TelemetryConverter.Traces,
            LogEventLevel.Error);

        // Assigned before AppLog.Initialize so the static Log calls in the callback write to both
        // sinks.
        Log.Logger = config.CreateLogger();

        AppLog.RegisterDebugLevelToggle(enable =>
        {
            levelSwitch.MinimumLevel = enable ? LogEventLevel.Debug : LogEventLevel.Information;
        });

        AppLog.Initialize((level, ex, message) =>
        {
            // Debug and Information drop any exception passed with them, while the other levels
            // attach it when present; unknown levels log nothing.
            switch (level)
            {
                case AppLogLevel.Debug: Log.Debug(message); break;
                case AppLogLevel.Information: Log.Information(message); break;
                case AppLogLevel.Warning:
                    if (ex != null) Log.Warning(ex, message);
                    else Log.Warning(message);
                    break;
                case AppLogLevel.Error:
                    if (ex != null) Log.Error(ex, message);
                    else Log.Error(message);
                    break;
                case AppLogLevel.Fatal:
                    if (ex != null) Log.Fatal(ex, message);
                    else Log.Fatal(message);
                    break;
            }
        }, Log.CloseAndFlush, s_logDirectory);
    }
}
