namespace Pelrenor.RuntimePrerequisites;

/// <summary>
/// 表示 PowerShell 运行环境检查结果；只有 Ready 时 ExecutablePath 可用于执行采集脚本。
/// </summary>
public sealed record PowerShellRuntimeCheckResult(
    PowerShellRuntimeStatus Status,
    string? ExecutablePath,
    Version? Version,
    string Code,
    string Summary,
    string Detail)
{
    public bool IsReady => Status == PowerShellRuntimeStatus.Ready;
}

/// <summary>
/// 表示一次版本探测的结果；Output 保存探测输出或错误信息。
/// </summary>
public sealed record PowerShellVersionProbeResult(bool Success, Version? Version, string Output);
