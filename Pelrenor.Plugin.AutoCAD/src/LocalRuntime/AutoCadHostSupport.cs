/*
 * Decides whether the running host process carries an accepted product file version, and turns a
 * rejection into a NotSupportedException with the localized message. IsCurrentHostSupported finds
 * the host binary path, reads its file version and passes the major and minor parts to
 * IsSupportedVersion. EnsureBusinessWorkspaceSupported is the throwing wrapper around that check.
 */
using System;
using System.Diagnostics;
using Pelrenor.Core.Updates;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class AutoCadHostSupport
{
    public static readonly string UnsupportedMessage =
        $"当前“{PelrenorProductVersion.DisplayName}”业务工作区支持 AutoCAD 2019–2026。请从安装目录加载与当前 AutoCAD 年份匹配的插件。";

    public static bool IsCurrentHostSupported()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Outside Windows the host's version lives in its managed entry assembly, not in the
            // native launcher that is the main module.
            var path = OperatingSystem.IsWindows()
                ? process.MainModule?.FileName
                : System.Reflection.Assembly.GetEntryAssembly()?.Location;
            // With no path there is no version to read, so the host is rejected rather than
            // guessed.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var version = FileVersionInfo.GetVersionInfo(path);
            return IsSupportedVersion(version.FileMajorPart, version.FileMinorPart);
        }
        catch
        {
            // MDI 并不能替代真实业务宿主；缺少或无法识别 AutoCAD 产品版本时
            // 主动强制禁用，而不是回退成 IsRunningInsideAcad==false 的业务绕过。
            return false;
        }
    }

    public static void EnsureBusinessWorkspaceSupported()
    {
        if (!IsCurrentHostSupported())
        {
            throw new NotSupportedException(UnsupportedMessage);
        }
    }

    /// <summary>
    /// Only these pairs pass: major 23 with minor 0 or 1, major 24 with minor 0 through 3, and
    /// major 25 with minor 0 or 1. For example 24.2 passes, while 24.4 and 26.0 fail.
    /// </summary>
    internal static bool IsSupportedVersion(int major, int minor)
    {
        return (major == 23 && minor is 0 or 1) ||
               (major == 24 && minor is >= 0 and <= 3) ||
               (major == 25 && minor is 0 or 1);
    }
}
