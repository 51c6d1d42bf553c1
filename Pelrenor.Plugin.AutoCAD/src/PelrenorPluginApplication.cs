/*
 * Runs the plugin's lifecycle inside AutoCAD. Initialize wires assembly resolution before anything
 * else, then sets up logging, telemetry and the document controller registry. It then asks the
 * update policy manager for an evaluation and either stops early when updates are blocked or
 * builds the palette UI unless the host is headless. Terminate stops the update policy and the
 * controllers, closes windows in a visible host, then flushes telemetry and finally the log.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Reflection;
using Pelrenor.Core.Updates;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Pelrenor.Plugin.AutoCAD.Updates;
using Pelrenor.Plugin.AutoCAD.UI;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Telemetry;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Pelrenor.Plugin.AutoCAD;

/// <summary>
/// AutoCAD 扩展应用程序
/// </summary>
public sealed class PelrenorPluginApplication : IExtensionApplication
{
    /// <summary>
    /// This is a property rather than a cached field, so each use asks the global Serilog logger
    /// for a context logger and picks up whatever PluginLogging.Initialize configured.
    /// </summary>
    private static Serilog.ILogger Log => Serilog.Log.ForContext<PelrenorPluginApplication>();

    public void Initialize()
    {
        // 注册程序集解析器，支持 NuGet 依赖的动态加载
        WireAssemblyResolver();

        // The resolver is already wired at this point, so dependencies loaded by these calls can
        // be found.
        PluginLogging.Initialize();
        var cadVersion = GetAcadVersion();
        var isHeadless = PluginHostEnvironment.IsHeadless;

        // 设置 Headless 标志
        if (isHeadless)
        {
            PluginHostEnvironment.HeadlessUiInitializationSkipped = true;
        }

        PluginTelemetry.Initialize(cadVersion);
        CadDocumentControllerRegistry.Initialize();

        Log.Information(
            "Pelrenor Plugin v{Version} initializing for AutoCAD {CadVersion}",
            typeof(PelrenorPluginApplication).Assembly.GetName().Version,
            cadVersion);

        var updateEvaluation = PluginUpdatePolicyManager.Instance.Initialize();
        // A blocked evaluation ends startup here, with no UI setup and no success log. Startup
        // telemetry is still captured, so blocked launches are reported too.
        if (updateEvaluation.Availability == UpdateAvailability.Blocked)
        {
            if (!isHeadless)
            {
                // In a visible host the palette shows the update-required notice instead of the
                // normal panel.
                ShowUpdateRequired(updateEvaluation);
            }

            Log.Warning(
                "Pelrenor Plugin startup blocked by update policy: PolicyRevision={PolicyRevision}, MinimumSupportedVersion={MinimumSupportedVersion}",
                updateEvaluation.Policy?.PolicyRevision,
                updateEvaluation.Policy?.MinimumSupportedVersion);
            PluginTelemetry.CaptureStartup();
            return;
        }

        // Headless 模式：跳过所有 UI 初始化
        if (isHeadless)
        {
            Log.Information("Headless mode detected, skipping all plugin UI initialization");
        }
        else
        {
            try
            {
                InitializeUserInterface();
            }
            catch (Exception ex)
            {
                // The failure is reported and then rethrown so AutoCAD still sees it;
                // CaptureStartup below is not reached on this path.
                PluginTelemetry.CaptureException(ex, TelemetryOperation.PluginInitialize, TelemetryFailureCode.InitializationFailed);
                throw;
            }
        }

        Log.Information("Pelrenor Plugin initialized successfully");
        PluginTelemetry.CaptureStartup();
    }

    public void Terminate()
    {
        Log.Information("Pelrenor Plugin terminating");

        PluginUpdatePolicyManager.Instance.Terminate();
        CadDocumentControllerRegistry.Terminate();

        // Headless 模式下无 UI 需要关闭
        if (!PluginHostEnvironment.IsHeadless)
        {
            CloseUserInterface();
        }

        // Flushing telemetry is bounded to two seconds. Serilog is closed last so the steps above
        // can still log.
        PluginTelemetry.FlushAndDispose(TimeSpan.FromSeconds(2));
        Serilog.Log.CloseAndFlush();
    }

    private static void WireAssemblyResolver()
    {
        // A failed load raises Resolving on the context that attempted it, so the plugin's own
        // context also gets the handler. AppDomain.AssemblyResolve is a further fallback.
        AssemblyLoadContext.Default.Resolving += AssemblyResolver.OnResolving;

        // 同时为插件自己的加载上下文注册解析器（如果存在）
        var pluginLoadContext = AssemblyLoadContext.GetLoadContext(typeof(PelrenorPluginApplication).Assembly);
        // The ReferenceEquals check keeps the handler from being attached twice when the plugin is
        // loaded into the default context.
        if (pluginLoadContext != null && !ReferenceEquals(pluginLoadContext, AssemblyLoadContext.Default))
        {
            pluginLoadContext.Resolving += AssemblyResolver.OnResolving;
        }

        AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.OnAppDomainResolve;
    }

    private static string GetAcadVersion()
    {
        try
        {
            // A null host version or any exception while reading it yields "unknown", so logging
            // and telemetry setup never fail on it.
            return ApplicationServices.Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// With inlining disabled, the UI types these helpers reference are only loaded when a helper
    /// actually runs, which headless paths never do.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void InitializeUserInterface()
    {
        PaletteSetManager.Instance.Initialize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowUpdateRequired(UpdatePolicyEvaluation evaluation)
    {
        PaletteSetManager.Instance.ShowUpdateRequired(evaluation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CloseUserInterface()
    {
        // Closes the recognition input window and the current workspace and layout review windows.
        CadRecognitionInputWindowManager.Instance.Close();
        CadWorkspaceWindowManager.Instance.CloseCurrent();
        CadLayoutReviewWindowManager.Instance.CloseCurrent();
    }
}
