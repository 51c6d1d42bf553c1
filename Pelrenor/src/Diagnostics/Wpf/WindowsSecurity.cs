/*
 * Reports whether the current process runs with administrator rights: on Windows through the
 * built-in Administrator role, elsewhere through the runtime's privileged-process flag.
 */
using System.Security.Principal;

namespace Pelrenor.Diagnostics.Wpf;

/// <summary>
/// 检查当前进程安全上下文，避免临时管理员自检污染后续普通客户端诊断。
/// </summary>
public static class WindowsSecurity
{
    /// <summary>
    /// 判断当前进程是否已经具有本机管理员角色。
    /// </summary>
    public static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows())
        {
            // On Unix-like systems the runtime's privileged-process flag indicates whether the
            // process runs as root.
            return Environment.IsPrivilegedProcess;
        }

        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // The identity is disposed when the method returns, after the role check has finished
        // using the principal.
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
