using System.Reflection;

namespace Pelrenor.Core.Knowledge;

/// <summary>
/// The three knowledge sources a translation run may draw on.
/// </summary>
public sealed record TranslationKnowledgeBase(
    Glossary Glossary,
    TranslationMemory TranslationMemory,
    CorrectionMemory CorrectionMemory)
{
    public static TranslationKnowledgeBase Empty { get; } = new(Glossary.Empty, TranslationMemory.Empty, CorrectionMemory.Empty);
}

public sealed class Glossary
{
    public Glossary(IEnumerable<GlossaryEntry> entries)
    {
        Entries = (entries ?? throw new ArgumentNullException(nameof(entries))).ToArray();
    }

    public static Glossary Empty { get; } = new(Array.Empty<GlossaryEntry>());

    public IReadOnlyList<GlossaryEntry> Entries { get; }

    /// <summary>
    /// Entries whose source term occurs in the text (ordinal), for the language pair and domain,
    /// highest priority first and then the longer term first. A blank entry language fits any
    /// language.
    /// </summary>
    public IReadOnlyList<GlossaryEntry> FindTerms(string text, string sourceLanguage, string targetLanguage, string? domain)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<GlossaryEntry>();
        }

        return Entries
            .Where(entry => !string.IsNullOrEmpty(entry.SourceText)
                            && text.Contains(entry.SourceText, StringComparison.Ordinal)
                            && (string.IsNullOrWhiteSpace(entry.SourceLanguage) || LanguageMatcher.IsMatch(sourceLanguage, entry.SourceLanguage))
                            && (string.IsNullOrWhiteSpace(entry.TargetLanguage) || LanguageMatcher.IsMatch(targetLanguage, entry.TargetLanguage))
                            && GlossaryEntry.IsDomainMatch(entry, domain ?? string.Empty))
            .OrderByDescending(static entry => entry.Priority)
            .ThenByDescending(static entry => entry.SourceText.Length)
            .ToArray();
    }
}

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record TranslationMemoryEntry(string SourceText, string TargetText, string SourceLanguage, string TargetLanguage);

/// <summary>
/// A translation a person corrected; it wins over the memory and the translator.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record CorrectionMemoryEntry(string SourceText, string TargetText, string SourceLanguage, string TargetLanguage);

public sealed class TranslationMemory
{
    public TranslationMemory(IEnumerable<TranslationMemoryEntry> entries)
    {
        Entries = (entries ?? throw new ArgumentNullException(nameof(entries))).ToArray();
    }

    public static TranslationMemory Empty { get; } = new(Array.Empty<TranslationMemoryEntry>());

    public IReadOnlyList<TranslationMemoryEntry> Entries { get; }
}

public sealed class CorrectionMemory
{
    public CorrectionMemory(IEnumerable<CorrectionMemoryEntry> entries)
    {
        Entries = (entries ?? throw new ArgumentNullException(nameof(entries))).ToArray();
    }

    public static CorrectionMemory Empty { get; } = new(Array.Empty<CorrectionMemoryEntry>());

    public IReadOnlyList<CorrectionMemoryEntry> Entries { get; }
}

/// <summary>
/// Paths of a project's knowledge files; relative paths are taken from the profile's folder.
/// </summary>
public sealed record ProjectProfile
{
    [System.Text.Json.Serialization.JsonPropertyName("glossary_path")]
    public string? GlossaryPath { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("translation_memory_path")]
    public string? TranslationMemoryPath { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("correction_memory_path")]
    public string? CorrectionMemoryPath { get; init; }
}
