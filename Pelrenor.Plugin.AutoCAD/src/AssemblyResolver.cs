/*
 * Resolves dependency assemblies the runtime could not find by loading a same-named .dll from the
 * directory of the assembly that holds this class. Two entry points, shaped for a load context's
 * Resolving event and for the AppDomain resolve event, each start a log entry and pass it to one
 * shared lookup, which loads into the given context. Each attempt's log lines are appended to a
 * file once the lookup returns.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;

namespace Pelrenor.Plugin.AutoCAD;

/// <summary>
/// 插件程序集的运行时自动解析。
/// 从插件所在目录解析依赖程序集，跳过以 ac / Ad 开头的宿主程序集。
/// 诊断日志写入 %LocalAppData%\Pelrenor\logs\asm.log。
/// </summary>
public static class AssemblyResolver
{
    /// <summary>
    /// Null when no directory can be derived from the assembly location, which turns every lookup
    /// into a miss.
    /// </summary>
    private static readonly string? _pluginDir;
    private static readonly bool _logEnabled;

    static AssemblyResolver()
    {
        _pluginDir = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
        _logEnabled = true;
    }

    private static void Log(StringBuilder? sb)
    {
        if (!_logEnabled || sb is null) return;
        // Logging errors are swallowed so writing the log can never make a resolve throw.
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelrenor", "logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "asm.log"), sb.ToString());
        }
        catch { }
        sb.Clear();
    }

    internal static Assembly? OnResolving(AssemblyLoadContext context, AssemblyName name)
    {
        var sb = _logEnabled ? new StringBuilder() : null;
        sb?.AppendLine($"[{DateTime.Now:O}] Resolving: {name.Name} (context={context.Name})");

        var result = ResolveFromDir(context, name, sb);

        Log(sb);
        return result;
    }

    internal static Assembly? OnAppDomainResolve(object? sender, ResolveEventArgs args)
    {
        var sb = _logEnabled ? new StringBuilder() : null;
        sb?.AppendLine($"[{DateTime.Now:O}] AppDomainResolve: {args.Name}");

        // The AppDomain event carries a full display name, which is parsed here, and the result
        // always goes into the default context.
        var result = ResolveFromDir(AssemblyLoadContext.Default,
            new AssemblyName(args.Name), sb);

        Log(sb);
        return result;
    }

    private static Assembly? ResolveFromDir(AssemblyLoadContext context, AssemblyName name, StringBuilder? sb)
    {
        var assemblyName = name.Name;
        if (assemblyName is null || _pluginDir is null) return null;
        // Case-insensitive prefix test, so an unrelated name such as "Address.Utils" is skipped as
        // well.
        if (assemblyName.StartsWith("ac", StringComparison.OrdinalIgnoreCase)) return null;
        if (assemblyName.StartsWith("Ad", StringComparison.OrdinalIgnoreCase)) return null;

        // Only the simple name is used, so the requested version and culture are not checked
        // against the file.
        var dllPath = Path.Combine(_pluginDir, assemblyName + ".dll");
        if (!File.Exists(dllPath))
        {
            sb?.AppendLine($"  Not found: {dllPath}");
            return null;
        }

        try
        {
            var loaded = context.LoadFromAssemblyPath(dllPath);
            sb?.AppendLine($"  OK: {assemblyName} → {loaded.GetName().Version}");
            return loaded;
        }
        catch (Exception ex)
        {
            // Returning null instead of rethrowing reports the assembly as unresolved.
            sb?.AppendLine($"  FAIL: {assemblyName} → {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
