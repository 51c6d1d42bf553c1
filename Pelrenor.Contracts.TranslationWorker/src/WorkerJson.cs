/*
 * Defines the JSON shape of the translation worker's messages and the helpers that turn them into
 * and out of UTF-8 bytes. The initialization messages inherit their protocol, protocol_version and
 * kind fields from WorkerMessageIdentity. All serialization goes through one shared options
 * instance, so property names are snake_case and any unknown property is rejected. ReadIdentity
 * reads those three fields leniently without knowing the concrete type, which the strict
 * Deserialize call then needs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrenor.Contracts.TranslationWorker;

public static class WorkerJson
{
    /// <summary>
    /// Built once and shared, so writing and reading agree on names and strictness.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static byte[] SerializeToUtf8Bytes<T>(T value)
    {
        // Null nullable properties are left out of the output, so a WorkerProgressEvent with
        // Percent unset has no percent key.
        return JsonSerializer.SerializeToUtf8Bytes(value, Options);
    }

    /// <summary>
    /// Strict counterpart of ReadIdentity: malformed text, a wrong value type or an unknown
    /// property all surface as a WorkerProtocolException, with the JsonException kept as the inner
    /// exception. Properties missing from the JSON are not an error; they keep their initializer
    /// defaults.
    /// </summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> utf8Json)
    {
        try
        {
            // The JSON literal null yields a null T, which becomes a protocol error instead of
            // being returned.
            return JsonSerializer.Deserialize<T>(utf8Json, Options)
                ?? throw new WorkerProtocolException("Worker NDJSON object cannot be null.");
        }
        catch (JsonException exception)
        {
            throw new WorkerProtocolException("Worker NDJSON object does not match the strict schema.", exception);
        }
    }

    /// <summary>
    /// Never throws for a missing or mistyped field: a missing or non-string protocol or kind
    /// becomes the empty string, and protocol_version becomes 0 unless it is a number that fits in
    /// an int, so 3 gives 3 while 3.5 or "3" gives 0. It throws only when the text is not JSON or
    /// the root is not an object.
    /// </summary>
    public static WorkerMessageIdentity ReadIdentity(ReadOnlySpan<byte> utf8Json)
    {
        // The parse runs on an owned copy of the input, and the finally block zeroes that copy
        // whether parsing succeeds or throws.
        var bytes = utf8Json.ToArray();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            // A root such as [1] or "x" is rejected here, because TryGetProperty works only on an
            // object.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new WorkerProtocolException("Worker NDJSON root must be an object.");
            }

            var root = document.RootElement;
            return new WorkerMessageIdentity
            {
                Protocol = root.TryGetProperty("protocol", out var protocol) && protocol.ValueKind == JsonValueKind.String
                    ? protocol.GetString() ?? string.Empty
                    : string.Empty,
                ProtocolVersion = root.TryGetProperty("protocol_version", out var version)
                    && version.ValueKind == JsonValueKind.Number
                    && version.TryGetInt32(out var parsedVersion)
                        ? parsedVersion
                        : 0,
                Kind = root.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
                    ? kind.GetString() ?? string.Empty
                    : string.Empty,
            };
        }
        catch (JsonException exception)
        {
            throw new WorkerProtocolException("Worker NDJSON is not valid JSON.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Snake_case maps InitializationId to initialization_id and ProtocolVersion to
    /// protocol_version, the literal names ReadIdentity looks up. Matching is case sensitive, so a
    /// "Kind" key counts as unmapped and makes Deserialize fail.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        };
    }
}

/// <summary>
/// Its three properties serialize as protocol, protocol_version and kind, the same fields
/// ReadIdentity extracts.
/// </summary>
public class WorkerMessageIdentity
{
    public string Protocol { get; set; } = string.Empty;
    public int ProtocolVersion { get; set; }
    public string Kind { get; set; } = string.Empty;
}

public sealed class WorkerInitializationRequest : WorkerMessageIdentity
{
    public string InitializationId { get; set; } = string.Empty;
    public string HostBuild { get; set; } = string.Empty;
    public WorkerRuntimeSettingsDto Settings { get; set; } = new();
    /// <summary>
    /// Keys compare ordinally, so lookups are case sensitive: "Baidu.api_key" does not find
    /// "baidu.api_key".
    /// </summary>
    public Dictionary<string, string> Credentials { get; set; } = new(StringComparer.Ordinal);
}

public sealed class WorkerInitializedEvent : WorkerMessageIdentity
{
    public string InitializationId { get; set; } = string.Empty;
    public string WorkerBuild { get; set; } = string.Empty;
}

public sealed class WorkerInitializationFailedEvent : WorkerMessageIdentity
{
    public string InitializationId { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
}

public sealed class WorkerTranslationUnitDto
{
    public string UnitId { get; set; } = string.Empty;
    public string SourceText { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Nullable and dropped from written JSON when null. Non-nullable members are always written,
    /// with an empty list appearing as [].
    /// </summary>
    public WorkerShorteningConstraintDto? ShorteningConstraint { get; set; }
    public List<WorkerProtectedRunDto> ProtectedRuns { get; set; } = [];
    public WorkerMinimalContextDto Context { get; set; } = new();
}

public sealed class WorkerShorteningConstraintDto
{
    public double MaxLengthRatio { get; set; }
    public int MaxLineCount { get; set; }
    public string ReferenceCandidateId { get; set; } = string.Empty;
    public string ReferenceTargetText { get; set; } = string.Empty;
}

public sealed class WorkerMinimalContextDto
{
    /// <summary>
    /// Both are omitted from written JSON when null.
    /// </summary>
    public string? PreviousText { get; set; }
    public string? NextText { get; set; }
}

public sealed class WorkerKnowledgeSnapshotDto
{
    public string SnapshotId { get; set; } = string.Empty;
    public List<WorkerKnowledgeAssetDto> Assets { get; set; } = [];
}

public sealed class WorkerStartedEvent : WorkerRequestEvent;

public sealed class WorkerProgressEvent : WorkerRequestEvent
{
    public string Stage { get; set; } = string.Empty;
    public int? Percent { get; set; }
}

public sealed class WorkerResultEvent : WorkerRequestEvent
{
    public string Outcome { get; set; } = string.Empty;
    public List<WorkerCandidatePatchDto> Candidates { get; set; } = [];
    public WorkerProviderFailureDto? ProviderFailure { get; set; }
    public WorkerMetricsDto Metrics { get; set; } = new();
}

public sealed class WorkerCandidatePatchDto
{
    public string UnitId { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public string TargetText { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public double? Confidence { get; set; }
    public List<WorkerQaFindingDto> QaFindings { get; set; } = [];
}

public sealed class WorkerProviderFailureDto
{
    public string Category { get; set; } = string.Empty;
    public bool Retryable { get; set; }
    public int? HttpStatus { get; set; }
}

public sealed class WorkerMetricsDto
{
    /// <summary>
    /// The elapsed and character counters are plain values and are always written, as 0 if never
    /// set. The token counts, ActualModel and ProviderRequestCount disappear from output when null.
    /// </summary>
    public long TotalElapsedMs { get; set; }
    public long ProviderElapsedMs { get; set; }
    public int InputUnitCount { get; set; }
    public int OutputUnitCount { get; set; }
    public int PromptCharacters { get; set; }
    public int ResponseCharacters { get; set; }
    public long? PromptTokens { get; set; }
    public long? CompletionTokens { get; set; }
    public long? CacheHitTokens { get; set; }
    public long? CacheMissTokens { get; set; }
    public long? ReasoningTokens { get; set; }
    public string? ActualModel { get; set; }
    public int? ProviderRequestCount { get; set; }
}

public sealed class WorkerFailedEvent : WorkerRequestEvent
{
    public string ErrorCode { get; set; } = string.Empty;
    public bool Retryable { get; set; }
}

public sealed class WorkerCanceledEvent : WorkerRequestEvent
{
    public string Reason { get; set; } = string.Empty;
}
