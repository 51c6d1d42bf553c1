/*
 * A glossary entry scoped by source language, target language and domain, where "*" in a scope
 * matches anything.
 */
namespace Pelrenor.TranslationWorker;

internal sealed record GlossaryRule(
    string AssetId,
    string SourceText,
    string TargetText,
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    int Priority,
    bool DoNotTranslate)
{
    /// <summary>
    /// Counts the scopes that aren't "*", from 0 to 3; for example, ("en", "*", "legal") gives 2.
    /// </summary>
    internal int Specificity =>
        (SourceLanguage == "*" ? 0 : 1) +
        (TargetLanguage == "*" ? 0 : 1) +
        (Domain == "*" ? 0 : 1);

    internal bool AppliesTo(string sourceLanguage, string targetLanguage, string domain) =>
        Matches(SourceLanguage, sourceLanguage) &&
        Matches(TargetLanguage, targetLanguage) &&
        Matches(Domain, domain);

    /// <summary>
    /// The wildcard must be exactly "*"; other scopes compare ordinally ignoring case, so "EN"
    /// matches "en".
    /// </summary>
    private static bool Matches(string scope, string value) =>
        scope == "*" || string.Equals(scope, value, StringComparison.OrdinalIgnoreCase);
}
