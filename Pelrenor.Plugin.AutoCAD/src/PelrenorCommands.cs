/*
 * Two AutoCAD commands. TW_SHOW_PANEL opens the side palette only when the update policy allows it
 * and a visible host exists. TW_STATUS prints the product version and a short command guide to the
 * active drawing's command line.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Pelrenor.Core.Updates;
using Pelrenor.Plugin.AutoCAD.Updates;
using Pelrenor.Plugin.AutoCAD.UI;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Pelrenor.Plugin.AutoCAD;

/// <summary>
/// AutoCAD 命令集合
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed class PelrenorCommands
{
    [CommandMethod("TW_SHOW_PANEL")]
    public void ShowPanel()
    {
        // Checked first so a required update blocks the panel even in headless hosts.
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
        {
            return;
        }

        if (PluginHostEnvironment.IsHeadless)
        {
            return;
        }

        PaletteSetManager.Instance.Show();
    }

    [CommandMethod("TW_STATUS")]
    public void Status()
    {
        var version = PelrenorProductVersion.ResolveInformationalVersion(typeof(PelrenorCommands).Assembly);
        // With no drawing open, MdiActiveDocument is null, so editor stays null and the message is
        // skipped silently instead of throwing.
        var editor = ApplicationServices.DocumentManager.MdiActiveDocument?.Editor;
        editor?.WriteMessage(
            $"\n{PelrenorProductVersion.DisplayName} {version}：TW_WORKSPACE 选择文字；" +
            "TW_WORKSPACE_ALL 全图；TW_SHOW_PANEL 侧栏。当前业务工作区支持 AutoCAD 2019–2026 的 DBText/MText 复制到译文层。");
    }
}
