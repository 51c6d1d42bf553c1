using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrenor.Core.Diagnostics;

/// <summary>
/// Paths of one saved report: the JSON that Load reads back and the plain-text copy for people.
/// </summary>
public sealed record DiagnosticReportFiles(string JsonPath, string TextPath);

/// <summary>
/// Saves a report as snake_case JSON plus a text copy, named by time and run id, and reads the JSON
/// back as the baseline of a later run.
/// </summary>
public static class TranslationDiagnosticReportWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    /// <summary>
    /// %LocalAppData%\Pelrenor\diagnostics, used when no output directory is given.
    /// </summary>
    public static string DefaultOutputDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelrenor", "diagnostics");

    public static DiagnosticReportFiles Write(TranslationDiagnosticReport report, string? outputDirectory)
    {
        ArgumentNullException.ThrowIfNull(report);
        var directory = Path.GetFullPath(string.IsNullOrWhiteSpace(outputDirectory) ? DefaultOutputDirectory : outputDirectory);
        Directory.CreateDirectory(directory);
        var baseName = $"translation-diagnostic-{report.GeneratedAt:yyyyMMdd-HHmmss}-{report.RunId[..Math.Min(8, report.RunId.Length)]}";
        var files = new DiagnosticReportFiles(Path.Combine(directory, baseName + ".json"), Path.Combine(directory, baseName + ".txt"));
        File.WriteAllText(files.JsonPath, JsonSerializer.Serialize(report, JsonOptions));
        File.WriteAllText(files.TextPath, FormatText(report));
        return files;
    }

    public static TranslationDiagnosticReport Load(string path)
    {
        return JsonSerializer.Deserialize<TranslationDiagnosticReport>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException($"诊断报告为空：{path}");
    }

    private static string FormatText(TranslationDiagnosticReport report)
    {
        var text = new StringBuilder();
        text.AppendLine("翻译网络诊断报告");
        text.AppendLine($"运行 ID：{report.RunId}");
        text.AppendLine($"生成时间：{report.GeneratedAt:yyyy-MM-dd HH:mm:ss zzz}");
        text.AppendLine($"运行方式：{report.HostContext}");
        text.AppendLine($"翻译服务：{report.Provider}");
        text.AppendLine($"端点：{Blank(report.Endpoint)}");
        text.AppendLine($"备用端点：{Blank(report.SecondaryEndpoint)}");
        text.AppendLine($"进程：{report.ProcessName}");
        text.AppendLine($"运行时：{report.Runtime}");
        text.AppendLine($"操作系统：{report.OperatingSystem}");
        text.AppendLine($"管理员权限：{(report.IsElevated ? "是" : "否")}");
        text.AppendLine($"配置来源：{report.ConfigSource}");
        text.AppendLine($"对照运行：{Blank(report.BaselineRunId)}");
        text.AppendLine($"总体结果：{StatusText(report.OverallStatus)}");
        foreach (var step in report.Steps)
        {
            text.AppendLine();
            text.AppendLine($"[{StatusText(step.Status)}] {step.Name}（{step.Stage}） {step.Code} {step.DurationMilliseconds} ms");
            text.AppendLine("    " + step.Summary);
            foreach (var line in step.Detail.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                text.AppendLine("    " + line);
            }
        }

        return text.ToString();
    }

    internal static string StatusText(DiagnosticStatus status) => status switch
    {
        DiagnosticStatus.Passed => "通过",
        DiagnosticStatus.Warning => "警告",
        DiagnosticStatus.Failed => "失败",
        _ => "跳过"
    };

    private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "无" : value;
}
