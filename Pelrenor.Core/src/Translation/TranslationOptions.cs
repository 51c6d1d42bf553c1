namespace Pelrenor.Core.Translation;

public sealed record TranslationOptions(
    string SourceLanguage,
    string TargetLanguage,
    bool UseTranslationMemory = true)
{
    public string? Domain { get; init; }

    /// <summary>
    /// Tries per batch against a remote translator; retryable failures wait RetryDelayMilliseconds
    /// between tries.
    /// </summary>
    public int MaxRemoteAttempts { get; init; } = 2;

    public int RetryDelayMilliseconds { get; init; } = 1000;
}

/// <summary>
/// Status is "translating" while batches run and "completed" at the end.
/// </summary>
public sealed record TranslationProgress(int TotalUnits, int TranslatedUnits, string Status);
