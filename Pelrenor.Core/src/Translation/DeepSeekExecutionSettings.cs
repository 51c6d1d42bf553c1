/*
 * Bundles six numeric settings into one record compared by value.
 */
namespace Pelrenor.Core.Translation;

internal sealed record DeepSeekExecutionSettings(
    double Temperature,
    int MaxTokens,
    int BatchSize,
    int TimeoutSeconds,
    double TopP,
    double FrequencyPenalty);
