/*
 * Defines the translator contract: a source label, and translation of one text or a batch into a
 * target language. A glossary-aware extension adds source language, domain and glossary terms to
 * batch calls and reports a batch size. Fixed category strings name the ways a provider response
 * can fail, from an empty or malformed response down to a missing unit id.
 */
namespace Pelrenor.Core.Translation;

public interface ITranslator
{
    string SourceLabel { get; }
    Task<string> TranslateTextAsync(string sourceText, string targetLanguage, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> sourceTexts, string targetLanguage, CancellationToken cancellationToken = default);
}

public interface IGlossaryAwareTranslator : ITranslator
{
    /// <summary>
    /// Batch size this translator reports to its callers.
    /// </summary>
    int BatchSize { get; }

    Task<IReadOnlyList<string>> TranslateBatchWithGlossaryAsync(
        IReadOnlyList<string> sourceTexts,
        string sourceLanguage,
        string targetLanguage,
        string domain,
        IReadOnlyList<Knowledge.GlossaryEntry> glossaryTerms,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Each constant's value is its own name written in lowercase snake_case.
/// </summary>
internal static class ProviderResponseFailureCategories
{
    internal const string ResponseEmpty = "response_empty";
    internal const string ResponseJsonInvalid = "response_json_invalid";
    internal const string ResponseEnvelopeInvalid = "response_envelope_invalid";
    internal const string ContentEmpty = "content_empty";
    internal const string ContentNotString = "content_not_string";
    internal const string ContentJsonInvalid = "content_json_invalid";
    internal const string RootNotObject = "root_not_object";
    internal const string TranslationsNotObject = "translations_not_object";
    internal const string ValueNotString = "value_not_string";
    internal const string MissingUnitId = "missing_unit_id";
}
