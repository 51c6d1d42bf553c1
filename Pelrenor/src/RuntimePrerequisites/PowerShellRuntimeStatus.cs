namespace Pelrenor.RuntimePrerequisites;

/// <summary>
/// 表示 PowerShell 运行环境依赖状态。
/// </summary>
public enum PowerShellRuntimeStatus
{
    /// <summary>
    /// PowerShell 已安装，版本合规，且可执行文件可探测。
    /// </summary>
    Ready,

    /// <summary>
    /// PowerShell 未安装或无法从环境中定位。
    /// </summary>
    NotInstalled,

    /// <summary>
    /// PowerShell 已安装，但版本低于要求的最低 Major 版本。
    /// </summary>
    VersionTooLow,

    /// <summary>
    /// PowerShell 路径可探测，但无法解析其真实路径。
    /// </summary>
    PathUnresolvable,

    /// <summary>
    /// 探测过程发生异常（如启动失败、版本格式异常）。
    /// </summary>
    ProbeFailed
}
