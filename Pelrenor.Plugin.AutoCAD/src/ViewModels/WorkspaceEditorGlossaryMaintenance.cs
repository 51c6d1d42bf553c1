/*
 * Maintains CSV glossaries under the user's Documents folder. It creates the personal glossary
 * with a header row, strips formatting codes and placeholders from visible text, and appends a
 * source/target row after checking for duplicates. Append reports every outcome through a status
 * result instead of throwing, including caught exceptions. Each appended row gets priority 100,
 * do_not_translate false and a fixed note.
 */
using System.IO;
using System.Text.RegularExpressions;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;

namespace Pelrenor.Plugin.AutoCAD.ViewModels;

internal static class WorkspaceEditorGlossaryMaintenance
{
    /// <summary>
    /// The column order here must match the field order Append writes in its row.
    /// </summary>
    public const string Header = "source_text,target_text,source_language,target_language,domain,priority,do_not_translate,notes";

    public static string GetGlossaryDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pelrenor", "glossaries");

    public static string EnsurePersonalGlossary()
    {
        var directory = GetGlossaryDirectory();
        Directory.CreateDirectory(directory);
        // The file name is fixed. The header is written only when the file is missing, so existing
        // entries are kept.
        var path = Path.Combine(directory, "个人术语表.csv");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, Header + Environment.NewLine, CsvGlossaryLoader.Utf8WithBom);
        }
        return path;
    }

    public static string NormalizeVisibleText(
        string? value,
        IReadOnlyList<PlaceholderToken> entityPlaceholders)
    {
        // Extract swaps formatting codes for placeholder tokens. Removing each token's
        // NormalizedText below drops the formatting entirely instead of restoring it.
        var (withoutFormatting, formatPlaceholders) = MTextFormatProtector.Extract(value ?? string.Empty);
        var text = withoutFormatting;
        foreach (var token in formatPlaceholders)
        {
            text = text.Replace(token.NormalizedText, string.Empty);
        }

        foreach (var token in entityPlaceholders ?? [])
        {
            text = text.Replace(token.NormalizedText, string.Empty);
        }

        text = text.Replace("<>", string.Empty);
        // Whitespace runs, including line breaks, collapse to one space, so "A  \n B " becomes "A
        // B".
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    public static WorkspaceEditorGlossaryAddResult Append(
        string path,
        string sourceText,
        string targetText,
        string sourceLanguage,
        string targetLanguage,
        string? domain,
        bool allowAlternativeTarget)
    {
        try
        {
            // A blank path or a missing file yields MissingSelection, and no file is created.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return new WorkspaceEditorGlossaryAddResult(
                    WorkspaceEditorGlossaryAddStatus.MissingSelection,
                    "请先选择维护术语表。",
                    sourceText,
                    targetText);
            }

            var current = CsvGlossaryLoader.ReadAllTextWithEncodingFallback(path);
            var catalog = CsvGlossaryLoader.Load(current);
            // These are the entries with the same source text (ordinal, case-sensitive) whose
            // languages match loosely through LanguageMatches.
            var existing = catalog.Entries.Where(entry =>
                string.Equals(entry.SourceText, sourceText, StringComparison.Ordinal) &&
                LanguageMatches(sourceLanguage, entry.SourceLanguage) &&
                LanguageMatches(targetLanguage, entry.TargetLanguage)).ToArray();
            // The exact-pair check runs first, so an identical pair reports Duplicate even when
            // allowAlternativeTarget is true.
            if (existing.Any(entry => string.Equals(entry.TargetText, targetText, StringComparison.Ordinal)))
            {
                return new WorkspaceEditorGlossaryAddResult(
                    WorkspaceEditorGlossaryAddStatus.Duplicate,
                    "维护术语表中已存在完全相同的原文和译文。",
                    sourceText,
                    targetText);
            }
            // The caller can confirm by calling again with allowAlternativeTarget set to true,
            // which falls through to the append.
            if (existing.Length > 0 && !allowAlternativeTarget)
            {
                return new WorkspaceEditorGlossaryAddResult(
                    WorkspaceEditorGlossaryAddStatus.AlternativeTargetNeedsConfirmation,
                    "该原文已有其他译文；继续会形成多个候选。",
                    sourceText,
                    targetText);
            }

            // An empty file gets the header first, so the new row is never read as the header.
            if (new FileInfo(path).Length == 0)
            {
                File.WriteAllText(path, Header + Environment.NewLine, CsvGlossaryLoader.Utf8WithBom);
            }
            var row = string.Join(",",
                Escape(sourceText),
                Escape(targetText),
                Escape(sourceLanguage),
                Escape(targetLanguage),
                Escape(domain ?? string.Empty),
                "100",
                "false",
                Escape("工作区快捷收录"));
            // Without this check, a file whose last line lacks a line break would have the row
            // joined onto that line.
            var needsBreak = !EndsWithLineBreak(path);
            File.AppendAllText(
                path,
                (needsBreak ? Environment.NewLine : string.Empty) + row + Environment.NewLine,
                CsvGlossaryLoader.Utf8WithBom);
            return new WorkspaceEditorGlossaryAddResult(
                WorkspaceEditorGlossaryAddStatus.Added,
                $"已收录到 {Path.GetFileName(path)}：{sourceText} → {targetText}",
                sourceText,
                targetText);
        }
        catch (Exception ex)
        {
            return new WorkspaceEditorGlossaryAddResult(
                WorkspaceEditorGlossaryAddStatus.Failed,
                "术语收录失败：" + ex.Message,
                sourceText,
                targetText);
        }
    }

    /// <summary>
    /// A blank candidate or "*" matches any requested language. A prefix must be followed by a
    /// hyphen: requested "zh-CN" matches candidate "zh" and the reverse, but "zh" does not match
    /// "zhx".
    /// </summary>
    private static bool LanguageMatches(string requested, string candidate) =>
        string.IsNullOrWhiteSpace(candidate) ||
        string.Equals(candidate, "*", StringComparison.Ordinal) ||
        string.Equals(requested, candidate, StringComparison.OrdinalIgnoreCase) ||
        requested.StartsWith(candidate + "-", StringComparison.OrdinalIgnoreCase) ||
        candidate.StartsWith(requested + "-", StringComparison.OrdinalIgnoreCase);

    private static string Escape(string? value)
    {
        var text = value ?? string.Empty;
        // A field is quoted only if it holds a comma, a quote or a line break, with inner quotes
        // doubled: a,"b" becomes "a,""b""".
        return text.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }

    private static bool EndsWithLineBreak(string path)
    {
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);
        // An empty file counts as ending in a break, so no blank line is added before the row.
        if (stream.Length == 0)
        {
            return true;
        }

        stream.Seek(-1, SeekOrigin.End);
        var last = stream.ReadByte();
        // Only the final byte is read. A trailing '\r' also counts as a break.
        return last is '\n' or '\r';
    }
}
