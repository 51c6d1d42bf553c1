/*
 * Sets up one process-wide telemetry controller and routes startup and exception reports to it,
 * with every access guarded by a single lock. Initialize builds the controller once, labelling the
 * host as either the headless core console or the desktop application, and reads options from the
 * plugin assembly's folder. If setup throws, the controller stays null and every later capture
 * call does nothing. FlushAndDispose takes the controller out under the lock, then flushes and
 * disposes it outside the lock while swallowing errors, after which Initialize may build a new
 * one.
 */
using System.IO;
using Pelrenor.Core.Configuration;
using Pelrenor.Telemetry;

namespace Pelrenor.Plugin.AutoCAD;

internal static class PluginTelemetry
{
    private static readonly object Sync = new();
    private static TelemetryController? _controller;
    /// <summary>
    /// Set only when setup succeeds; FlushAndDispose does not reset it.
    /// </summary>
    private static bool _isCoreConsole;

    public static void Initialize(string cadVersion)
    {
        lock (Sync)
        {
            // Repeat calls keep the first controller, so the cadVersion passed to later calls is
            // ignored.
            if (_controller is not null)
            {
                return;
            }

            try
            {
                var isCoreConsole = PluginHostEnvironment.IsHeadless;
                var preferences = TelemetryPreferences.Default;
                // Falls back to the application base directory when no directory can be taken from
                // the assembly location.
                var root = Path.GetDirectoryName(typeof(PluginTelemetry).Assembly.Location)
                    ?? AppContext.BaseDirectory;
                var host = isCoreConsole ? "autocad_core_console" : "autocad";
                _isCoreConsole = isCoreConsole;
                _controller = new TelemetryController(TelemetryOptions.Load(
                    root,
                    preferences.Enabled,
                    "autocad_plugin",
                    host,
                    typeof(PluginTelemetry).Assembly,
                    GetTargetFramework(),
                    cadVersion));
            }
            catch (Exception exception)
            {
                _controller = null;
                Serilog.Log.Warning(exception, "Sentry telemetry initialization failed; continuing without remote telemetry");
            }
        }
    }

    public static void CaptureStartup()
    {
        try
        {
            lock (Sync)
            {
                // Startup is never reported when the plugin runs in the headless console.
                if (_isCoreConsole)
                {
                    return;
                }

                _controller?.CaptureStartup(TelemetryOperation.PluginInitialize);
            }
        }
        catch
        {
            // Startup metrics must never interfere with plugin loading.
        }
    }

    public static void CaptureException(
        Exception exception,
        TelemetryOperation operation,
        TelemetryFailureCode failureCode = TelemetryFailureCode.Unexpected)
    {
        try
        {
            lock (Sync)
            {
                _controller?.CaptureException(exception, operation, failureCode);
            }
        }
        catch
        {
            // Capture failures must never mask the original plugin exception.
        }
    }

    public static void FlushAndDispose(TimeSpan timeout)
    {
        TelemetryController? controller;
        lock (Sync)
        {
            controller = _controller;
            _controller = null;
        }

        if (controller is null)
        {
            return;
        }

        try
        {
            // Blocks the calling thread for up to the timeout while pending events are sent.
            controller.FlushAsync(timeout).GetAwaiter().GetResult();
        }
        catch
        {
            // Flush failures must not keep an unloading CAD plugin alive.
        }
        finally
        {
            try
            {
                controller.Dispose();
            }
            catch
            {
                // Dispose failures must not keep an unloading CAD plugin alive.
            }
        }
    }

    private static string GetTargetFramework()
    {
        // A fixed value that is passed into the telemetry options.
        return "net8.0-windows";
    }
}
