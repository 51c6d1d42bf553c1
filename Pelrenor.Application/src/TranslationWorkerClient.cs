namespace Pelrenor.Application;

/// <summary>
/// Mirrors the worker's wire outcomes passed, needs_review and provider_failed.
/// </summary>
public enum TranslationWorkerOutcome
{
    Passed,
    NeedsReview,
    ProviderFailed
}

/// <summary>
/// Runs one translation request in the translation worker. Failures of the worker itself come as
/// TranslationWorkerException; a provider failure comes back as a result with ProviderFailed.
/// </summary>
public interface ITranslationWorkerClient
{
    Task<TranslationWorkerResult> TranslateAsync(
        TranslationWorkerRequest request,
        CancellationToken cancellationToken);
}
