/*
 * Decides once, at type initialization, whether the process name marks the console host, and holds
 * internally settable flags about UI initialization.
 */
using System;
using System.Diagnostics;

namespace Pelrenor.Plugin.AutoCAD;

internal static class PluginHostEnvironment
{
    public static bool HeadlessUiInitializationSkipped { get; internal set; }

    public static bool LegacyQuickConfigInitializationAttempted { get; internal set; }

    public static bool IsHeadless { get; } = DetermineIsHeadless();

    private static bool DetermineIsHeadless()
    {
        try
        {
            return Process.GetCurrentProcess().ProcessName.IndexOf("accoreconsole", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            // Any failure while reading the process counts as not headless.
            return false;
        }
    }
}
