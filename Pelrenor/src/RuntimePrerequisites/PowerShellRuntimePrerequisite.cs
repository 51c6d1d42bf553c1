using System.IO;

namespace Pelrenor.RuntimePrerequisites;

/// <summary>
/// 检查可选的 PowerShell 7 运行环境：先查 PATH 中的 pwsh，再查已知安装路径，解析真实路径后探测版本。
/// </summary>
public sealed class PowerShellRuntimePrerequisite
{
    public const int MinimumMajorVersion = 7;

    private readonly IPowerShellRuntimeEnvironment _environment;

    public PowerShellRuntimePrerequisite(IPowerShellRuntimeEnvironment? environment)
    {
        _environment = environment ?? new DefaultPowerShellRuntimeEnvironment();
    }

    public PowerShellRuntimeCheckResult Check()
    {
        var candidate = _environment.ResolveFromPath("pwsh")
            ?? _environment.GetKnownExecutablePaths().FirstOrDefault(File.Exists);
        if (candidate is null)
        {
            return new(PowerShellRuntimeStatus.NotInstalled, null, null, "powershell.not_installed", "未找到 PowerShell 7（pwsh）。", "已检查 PATH 和默认安装目录。");
        }

        string executablePath;
        try
        {
            // An app execution alias or link is followed to the file it stands for; a link whose
            // target is gone cannot be run.
            var file = new FileInfo(candidate);
            executablePath = file.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? file.FullName;
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException("链接目标不存在。", executablePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new(PowerShellRuntimeStatus.PathUnresolvable, null, null, "powershell.path_unresolvable", "无法解析 PowerShell 的真实路径。", candidate + Environment.NewLine + exception.Message);
        }

        PowerShellVersionProbeResult probe;
        try
        {
            probe = _environment.ProbeVersion(executablePath);
        }
        catch (Exception exception)
        {
            probe = new PowerShellVersionProbeResult(false, null, exception.Message);
        }

        if (!probe.Success || probe.Version is null)
        {
            return new(PowerShellRuntimeStatus.ProbeFailed, null, null, "powershell.probe_failed", "无法探测 PowerShell 版本。", executablePath + Environment.NewLine + probe.Output);
        }

        if (probe.Version.Major < MinimumMajorVersion)
        {
            return new(PowerShellRuntimeStatus.VersionTooLow, null, probe.Version, "powershell.version_too_low", $"PowerShell 版本 {probe.Version} 低于要求的 {MinimumMajorVersion}。", executablePath);
        }

        return new(PowerShellRuntimeStatus.Ready, executablePath, probe.Version, "powershell.ready", $"PowerShell {probe.Version} 可用。", executablePath);
    }
}
