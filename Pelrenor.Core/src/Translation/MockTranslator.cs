namespace Pelrenor.Core.Translation;

/// <summary>
/// Offline translator: marks each text as a mock translation ("[mock] " + source), so every
/// format token survives and the result is recognisable as a placeholder.
/// </summary>
public sealed class MockTranslator : ITranslator
{
    internal const string Label = "mock";
    internal const string Prefix = "[mock] ";

    public string SourceLabel => Label;

    public Task<string> TranslateTextAsync(string sourceText, string targetLanguage, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Prefix + sourceText);
    }

    public async Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> sourceTexts, string targetLanguage, CancellationToken cancellationToken = default)
    {
        var results = new string[sourceTexts.Count];
        for (var i = 0; i < sourceTexts.Count; i++)
        {
            results[i] = await TranslateTextAsync(sourceTexts[i], targetLanguage, cancellationToken).ConfigureAwait(false);
        }

        return results;
    }
}
