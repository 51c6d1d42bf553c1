/*
 * Holds metadata about a written-back translation as an immutable record whose string properties
 * default to empty, except the two author fields, which default to "workspace". GetSourceHandles
 * turns the delimited SourceHandles text into a handle list and falls back to the single
 * SourceHandle.
 */
using System.Reflection;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record TranslationMeta
{
    public string SourceHandle { get; init; } = "";

    public string SourceHandles { get; init; } = "";

    public string PrimarySourceHandle { get; init; } = "";

    public string SourceGroupId { get; init; } = "";

    public string SourceFingerprint { get; init; } = "";

    public string TranslatedSourceFingerprint { get; init; } = "";

    public string SourceText { get; init; } = "";

    public string SourceLayer { get; init; } = "";

    public string TargetLanguage { get; init; } = "";

    public string UnitId { get; init; } = "";

    public string SessionId { get; init; } = "";

    public string CreatedBy { get; init; } = "workspace";

    public string LastWrittenBy { get; init; } = "workspace";

    public string QuickRunId { get; init; } = "";

    public string ProjectId { get; init; } = "";

    public DateTimeOffset WrittenAt { get; init; }

    public IReadOnlyList<string> GetSourceHandles()
    {
        if (!string.IsNullOrWhiteSpace(SourceHandles))
        {
            // Splits on pipe, comma or semicolon, trims each piece, drops blanks and removes
            // case-insensitive duplicates, so "A1| a1 ;B2" gives A1 and B2.
            var handles = SourceHandles
                .Split(['|', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(handle => handle.Trim())
                .Where(handle => handle.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (handles.Length > 0)
            {
                return handles;
            }
        }

        // Reached when SourceHandles is blank or holds only delimiters and spaces; SourceHandle is
        // returned untrimmed, and both blank gives an empty list.
        return string.IsNullOrWhiteSpace(SourceHandle)
            ? []
            : [SourceHandle];
    }
}
