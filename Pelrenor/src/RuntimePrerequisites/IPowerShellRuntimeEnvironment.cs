using System.Collections.Generic;

namespace Pelrenor.RuntimePrerequisites;

/// <summary>
/// 抽象 PowerShell 运行环境访问。
/// </summary>
public interface IPowerShellRuntimeEnvironment
{
    /// <summary>
    /// 从 PATH 环境变量中查找可执行文件的完整路径。
    /// </summary>
    /// <param name="executableName">可执行文件名（如 pwsh）。</param>
    /// <returns>完整路径，若未找到则返回 null。</returns>
    string? ResolveFromPath(string executableName);

    /// <summary>
    /// 获取已知的 PowerShell 可执行文件安装路径（如官方默认安装目录）。
    /// </summary>
    IReadOnlyList<string> GetKnownExecutablePaths();

    /// <summary>
    /// 执行可执行文件并获取版本信息。
    /// </summary>
    /// <param name="executablePath">可执行文件的完整路径。</param>
    PowerShellVersionProbeResult ProbeVersion(string executablePath);
}
