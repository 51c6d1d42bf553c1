using System.Diagnostics;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// Offline development provider: each unit becomes "[fixture:model:target] source", so the output
/// is deterministic and keeps every protected run. Only a worker started with
/// --development-allow-fixture-provider may build it.
/// </summary>
internal sealed class FixtureTranslationProvider(string model) : ITranslationProvider
{
    public string ProviderId => "fixture";

    public string? Model => model;

    public Task<ProviderBatchResult> TranslateAsync(ProviderBatchRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stopwatch = Stopwatch.StartNew();
        var translations = request.Units
            .Select(unit => new ProviderTranslation(
                unit.UnitId,
                $"[fixture:{model}:{request.TargetLanguage}] {unit.SourceText}"))
            .ToArray();
        return Task.FromResult(new ProviderBatchResult(
            translations,
            null,
            stopwatch.ElapsedMilliseconds,
            request.Units.Sum(unit => unit.SourceText.Length),
            translations.Sum(translation => translation.TargetText.Length),
            RequestCount: 0));
    }
}
