/*
 * Masks machine-specific identity strings and URL secrets in diagnostic text before a user saves
 * it, by chaining replacements and then trimming the result. The profile path is replaced before
 * the user name so that the whole path collapses to one marker; reversing the order would mask the
 * name inside the path first and leave the path unmatched.
 */
using System;
using System.Text.RegularExpressions;

namespace Pelrenor.Diagnostics.Wpf;

/// <summary>
/// 清理用户可保存诊断文本中的本机路径和绝对敏感查询值。
/// </summary>
public static partial class WindowsDiagnosticRedactor
{
    /// <summary>
    /// 清理用户可保存诊断文本中的本机路径和绝对敏感查询值。
    /// </summary>
    /// <param name="value">原始诊断文本。</param>
    /// <returns>边界清理后的诊断文本。</returns>
    public static string SanitizeReportText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Null, empty or whitespace-only input yields the placeholder "无", never an empty
            // string.
            return "无";
        }

        string result = value;
        result = ReplaceSensitiveValue(result, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<user-profile>");
        result = ReplaceSensitiveValue(result, Environment.MachineName, "<machine>");
        result = ReplaceSensitiveValue(result, Environment.UserName, "<user>");
        result = ReplaceSensitiveValue(result, Environment.UserDomainName, "<domain>");
        result = CredentialsRegex().Replace(result, "${scheme}<credentials>@");
        // Only the value after a listed key is masked, e.g. "?token=abc&x=1" becomes
        // "?token=<redacted>&x=1".
        result = SensitiveQueryRegex().Replace(result, "${prefix}<redacted>");
        return result.Trim();
    }

    private static string ReplaceSensitiveValue(string text, string? value, string replacement)
    {
        // Blank values are skipped: an empty search string makes Replace throw, and a whitespace
        // value would rewrite every space.
        return string.IsNullOrWhiteSpace(value) ? text : text.Replace(value, replacement, StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(@"(?<scheme>https?://)[^/@\s]+@", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CredentialsRegex();

    [GeneratedRegex(@"(?<prefix>[?&](?:token|key|password|secret|signature)=)[^&\s]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveQueryRegex();
}
