using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// One configured translation service. A provider reports HTTP and format problems as
/// ProviderBatchResult.Failure; only cancellation escapes as an exception.
/// </summary>
internal interface ITranslationProvider
{
    string ProviderId { get; }

    /// <summary>
    /// Model reported in the metrics; null for services without a model choice.
    /// </summary>
    string? Model { get; }

    Task<ProviderBatchResult> TranslateAsync(ProviderBatchRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Token counts as the service reports them; a count the service does not send stays null.
/// </summary>
internal sealed record ProviderTokenUsage(
    long? PromptTokens,
    long? CompletionTokens,
    long? CacheHitTokens,
    long? CacheMissTokens,
    long? ReasoningTokens);

/// <summary>
/// Code becomes WorkerInitializationFailedEvent.ErrorCode.
/// </summary>
internal sealed class WorkerInitializationException(string code) : Exception(code)
{
    internal string Code { get; } = code;
}

/// <summary>
/// Development override of the provider services' address: when PELRENOR_DEV_PROVIDER_ORIGIN holds
/// an http(s) origin such as http://127.0.0.1:5099, every provider URL keeps its path and query but
/// goes to that origin (the stand-in in stubs/ProviderServer).
/// </summary>
internal static class ProviderEndpoints
{
    internal const string OriginVariable = "PELRENOR_DEV_PROVIDER_ORIGIN";

    internal static Uri Resolve(Uri endpoint)
    {
        var origin = Environment.GetEnvironmentVariable(OriginVariable);
        if (string.IsNullOrWhiteSpace(origin))
        {
            return endpoint;
        }

        if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var parsed) ||
            parsed.Scheme is not ("http" or "https"))
        {
            throw new WorkerInitializationException("provider.endpoint_invalid");
        }

        return new UriBuilder(endpoint) { Scheme = parsed.Scheme, Host = parsed.Host, Port = parsed.Port }.Uri;
    }

    /// <summary>
    /// Maps an HTTP status to a failure category; 401/403 and other 4xx are not retryable.
    /// </summary>
    internal static ProviderFailure HttpFailure(int status) => status switch
    {
        401 or 403 => new ProviderFailure("authentication", false, status),
        429 => new ProviderFailure("rate_limited", true, status),
        >= 500 => new ProviderFailure("server_error", true, status),
        _ => new ProviderFailure("request_rejected", false, status),
    };
}
