using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.Windows;
using Pelrenor.Core.Updates;
using Pelrenor.Plugin.AutoCAD.Updates;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Pelrenor.Plugin.AutoCAD.UI;

/// <summary>
/// The Pelrenor side panel, an AutoCAD PaletteSet created on first use. It shows either the normal
/// panel, whose buttons run the plug-in's commands in the active drawing, or the required-update
/// notice that replaces it while the update policy blocks use.
/// </summary>
internal sealed class PaletteSetManager
{
    private static readonly Guid PaletteId = new("6f1f4f5e-2d0b-4c7e-9a53-5b7c3f0e9a21");
    private PaletteSet? _paletteSet;
    private ContentControl? _host;

    private PaletteSetManager()
    {
    }

    public static PaletteSetManager Instance { get; } = new();

    /// <summary>Creates the panel at startup with the normal content; AutoCAD keeps its last visibility.</summary>
    public void Initialize() => ShowNormalPanel();

    public void Show()
    {
        EnsureCreated();
        _paletteSet!.Visible = true;
    }

    /// <summary>Restores the command buttons, e.g. after a refreshed policy lifts a startup block.</summary>
    public void ShowNormalPanel()
    {
        EnsureCreated();
        _host!.Content = BuildNormalPanel();
    }

    /// <summary>Replaces the panel with the update notice and shows it; no command button remains.</summary>
    public void ShowUpdateRequired(UpdatePolicyEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        EnsureCreated();
        _host!.Content = BuildUpdateRequiredPanel(evaluation);
        _paletteSet!.Visible = true;
    }

    private void EnsureCreated()
    {
        if (_paletteSet is not null) return;
        _host = new ContentControl();
        var paletteSet = new PaletteSet(PelrenorProductVersion.DisplayName, PaletteId);
        paletteSet.AddVisual(PelrenorProductVersion.DisplayName, _host);
        _paletteSet = paletteSet;
    }

    private static UIElement BuildNormalPanel()
    {
        var version = PelrenorProductVersion.ResolveInformationalVersion(typeof(PaletteSetManager).Assembly);
        var panel = Panel($"{PelrenorProductVersion.DisplayName} {version}");
        panel.Children.Add(CommandButton("翻译所选文字", "TW_WORKSPACE", "选择 DBText/MText 后打开翻译工作区"));
        panel.Children.Add(CommandButton("翻译整张图纸", "TW_WORKSPACE_ALL", "模型空间与布局中的全部文字"));
        panel.Children.Add(CommandButton("散线原文恢复", "TW_RECOVER_TEXT", "把炸开的散线文字识别为可编辑原文"));
        panel.Children.Add(CommandButton("版本与命令", "TW_STATUS", "在命令行显示版本和命令说明"));
        panel.Children.Add(Text("译文写入新图层，原文对象保持不变；写回前需在版面预览中明确确认。", Brushes.DimGray));
        return panel;
    }

    private static UIElement BuildUpdateRequiredPanel(UpdatePolicyEvaluation evaluation)
    {
        var panel = Panel($"{PelrenorProductVersion.DisplayName} 需要更新");
        panel.Children.Add(Text(PluginUpdatePolicyManager.Notice(evaluation) ?? "当前同文版本已停用，请安装最新版本。", Brushes.DarkRed));
        if (evaluation.Policy?.DownloadUri is not null)
        {
            var download = new Button { Content = "前往公开下载页面", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 5, 10, 5) };
            download.Click += (_, _) => PluginUpdatePolicyManager.Instance.OpenDownload(evaluation);
            panel.Children.Add(download);
        }
        return panel;
    }

    private static StackPanel Panel(string title)
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        return panel;
    }

    private static TextBlock Text(string text, Brush brush) =>
        new() { Text = text, Foreground = brush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>
    /// Runs the command in the active drawing as if typed; with no drawing open the click does
    /// nothing. Each command checks the update policy itself.
    /// </summary>
    private static Button CommandButton(string label, string command, string toolTip)
    {
        var button = new Button
        {
            Content = label,
            ToolTip = toolTip,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(10, 5, 10, 5),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Click += (_, _) =>
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command + "\n", true, false, false);
        return button;
    }
}
