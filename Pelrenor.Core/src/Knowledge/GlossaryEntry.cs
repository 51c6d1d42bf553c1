namespace Pelrenor.Core.Knowledge;

using System;

/// <summary>
/// Represents a single glossary entry with source and target term pairs plus metadata.
/// </summary>
/// <param name="SourceText">Source term.</param>
/// <param name="TargetText">Replacement term in the target language.</param>
/// <param name="SourceLanguage">Language code for the source side.</param>
/// <param name="TargetLanguage">Language code for the target side.</param>
/// <param name="Domain">Domain tag used for disambiguation; empty means general.</param>
/// <param name="Priority">Numeric priority.</param>
/// <param name="DoNotTranslate">When true, the source term must be preserved as-is.</param>
/// <param name="Notes">Optional free-text rationale or context.</param>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record GlossaryEntry(
    string SourceText,
    string TargetText,
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    int Priority,
    bool DoNotTranslate = false,
    string Notes = "")
{
    /// <summary>
    /// Determines whether the entry applies to a given domain tag.
    /// </summary>
    /// <param name="entry">Candidate entry.</param>
    /// <param name="domain">Domain tag to test; empty means any.</param>
    /// <returns>True when the entry is domain-neutral or the domain matches.</returns>
    public static bool IsDomainMatch(GlossaryEntry entry, string domain)
    {
        // An empty or null query domain accepts every entry, so domain-tagged entries also apply
        // when no domain is requested.
        if (string.IsNullOrEmpty(domain) == true)
        {
            return true;
        }

        // Entries without a domain are general and match any requested domain.
        if (string.IsNullOrEmpty(entry.Domain) == true)
        {
            return true;
        }

        // Ordinal comparison ignoring case, so "Legal" matches "legal" without culture-specific
        // casing rules; a null entry domain never reaches here.
        return string.Equals(entry.Domain, domain, StringComparison.OrdinalIgnoreCase);
    }
}
