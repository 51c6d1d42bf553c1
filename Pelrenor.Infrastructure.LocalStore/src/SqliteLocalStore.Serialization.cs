/*
 * Converts values for the SQLite local store to and from text columns. Enum values map to fixed
 * snake_case strings. Vectors, bounds, styles, measurements, fit evidence and operation metrics
 * become JSON through private Stored* records that share one options instance. Reading goes
 * through DeserializeRequired and then rebuilds domain objects, re-running Validate or the Create
 * factory. Unknown stored strings and bad JSON raise LocalStoreCorruptionException, while an
 * unmapped enum value on the write side raises ArgumentOutOfRangeException.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Every Serialize and
    /// Deserialize call in this file uses this instance, so changing it changes the JSON format of
    /// all these stored columns.
    /// </summary>
    private static readonly JsonSerializerOptions StorageJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Matching is exact and case-sensitive, so "Applied" or an empty string is treated as
    /// corruption rather than mapped to a default.
    /// </summary>
    private static CadWritebackItemOutcome ParseCadWritebackOutcome(string value) => value switch
    {
        "applied" => CadWritebackItemOutcome.Applied,
        "skipped" => CadWritebackItemOutcome.Skipped,
        "failed" => CadWritebackItemOutcome.Failed,
        _ => throw new LocalStoreCorruptionException($"Unknown CAD writeback outcome '{value}'.")
    };

    /// <summary>
    /// Each arm here needs a matching arm in ParseCadLayoutAdoptionSource, e.g. QuickPolicy is
    /// written as "quick_policy" and read back as QuickPolicy. A new enum member without an arm
    /// makes writes throw ArgumentOutOfRangeException.
    /// </summary>
    private static string ToStorageValue(CadLayoutAdoptionSource source) => source switch
    {
        CadLayoutAdoptionSource.User => "user",
        CadLayoutAdoptionSource.QuickPolicy => "quick_policy",
        CadLayoutAdoptionSource.DevelopmentFixture => "development_fixture",
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// An unrecognised string here comes from the database, so it is reported as store corruption
    /// instead of an argument error.
    /// </summary>
    private static CadLayoutAdoptionSource ParseCadLayoutAdoptionSource(string value) => value switch
    {
        "user" => CadLayoutAdoptionSource.User,
        "quick_policy" => CadLayoutAdoptionSource.QuickPolicy,
        "development_fixture" => CadLayoutAdoptionSource.DevelopmentFixture,
        _ => throw new LocalStoreCorruptionException($"Unknown CAD layout adoption source '{value}'.")
    };

    /// <summary>
    /// This must stay paired with ParseCadLayoutStrategy, e.g. ExpandMTextWidth is stored as
    /// "expand_mtext_width". Renaming a string breaks reading of rows already written.
    /// </summary>
    private static string ToStorageValue(CadLayoutStrategy strategy) => strategy switch
    {
        CadLayoutStrategy.Natural => "natural",
        CadLayoutStrategy.ExpandMTextWidth => "expand_mtext_width",
        CadLayoutStrategy.AdjustWidthFactor => "adjust_width_factor",
        CadLayoutStrategy.ReduceTextHeight => "reduce_text_height",
        _ => throw new ArgumentOutOfRangeException(nameof(strategy))
    };

    private static CadLayoutStrategy ParseCadLayoutStrategy(string value) => value switch
    {
        "natural" => CadLayoutStrategy.Natural,
        "expand_mtext_width" => CadLayoutStrategy.ExpandMTextWidth,
        "adjust_width_factor" => CadLayoutStrategy.AdjustWidthFactor,
        "reduce_text_height" => CadLayoutStrategy.ReduceTextHeight,
        _ => throw new LocalStoreCorruptionException($"Unknown CAD layout strategy '{value}'.")
    };

    /// <summary>
    /// Only the token, kind and original text of each run are persisted. An empty list is written
    /// as "[]".
    /// </summary>
    private static string SerializeCadProtectedRuns(IReadOnlyList<CadProtectedRun> runs)
    {
        return JsonSerializer.Serialize(
            runs.Select(static run => new StoredCadProtectedRun(run.Token, run.Kind, run.OriginalText)),
            StorageJson);
    }

    private static string SerializeVector(CadVector3 vector) => JsonSerializer.Serialize(
        new StoredVector3(vector.X, vector.Y, vector.Z),
        StorageJson);

    /// <summary>
    /// Bounds are stored as an object holding nested min and max vectors. This is the same shape
    /// ToStoredBounds produces.
    /// </summary>
    private static string SerializeBounds(CadBounds3 bounds) => JsonSerializer.Serialize(
        new StoredBounds3(
            new StoredVector3(bounds.Min.X, bounds.Min.Y, bounds.Min.Z),
            new StoredVector3(bounds.Max.X, bounds.Max.Y, bounds.Max.Z)),
        StorageJson);

    private static string SerializeStyle(CadTextStyleSnapshot style) => JsonSerializer.Serialize(
        new StoredCadTextStyle(style.StyleName, style.Height, style.WidthFactor, style.Color, style.Alignment),
        StorageJson);

    private static string SerializeCadNativeMeasurement(CadNativeTextMeasurement measurement)
    {
        // Validating before serializing makes an invalid measurement fail here instead of being
        // written to the row.
        measurement.Validate();
        return JsonSerializer.Serialize(
            new StoredCadNativeMeasurement(
                new StoredBounds3(
                    new StoredVector3(measurement.Bounds.Min.X, measurement.Bounds.Min.Y, measurement.Bounds.Min.Z),
                    new StoredVector3(measurement.Bounds.Max.X, measurement.Bounds.Max.Y, measurement.Bounds.Max.Z)),
                measurement.LineCount,
                measurement.Width,
                measurement.Height),
            StorageJson);
    }

    private static CadNativeTextMeasurement DeserializeCadNativeMeasurement(string value)
    {
        // The field label only feeds the corruption message, naming the column that failed to
        // parse.
        var stored = DeserializeRequired<StoredCadNativeMeasurement>(value, "writeback layout_measurement_json");
        var measurement = new CadNativeTextMeasurement(
            new CadBounds3(
                new CadVector3(stored.Bounds.Min.X, stored.Bounds.Min.Y, stored.Bounds.Min.Z),
                new CadVector3(stored.Bounds.Max.X, stored.Bounds.Max.Y, stored.Bounds.Max.Z)),
            stored.LineCount,
            stored.Width,
            stored.Height);
        // Validation runs again after reading, so a stored measurement must pass the same checks
        // it passed when written.
        measurement.Validate();
        return measurement;
    }

    private static string SerializeCadLayoutFitEvidence(CadLayoutFitEvidence evidence)
    {
        // Null evidence is rejected up front. A null AvailableBounds, though, is allowed and stays
        // null in the JSON.
        ArgumentNullException.ThrowIfNull(evidence);
        return JsonSerializer.Serialize(
            new StoredCadLayoutFitEvidence(
                evidence.CoordinateSystem,
                ToStoredBounds(evidence.CandidateBounds),
                evidence.RegionKind,
                evidence.AvailableBounds is null ? null : ToStoredBounds(evidence.AvailableBounds),
                evidence.Clearance,
                evidence.BoundaryIds),
            StorageJson);
    }

    private static CadLayoutFitEvidence DeserializeCadLayoutFitEvidence(string value)
    {
        var stored = DeserializeRequired<StoredCadLayoutFitEvidence>(value, "writeback layout_fit_evidence_json");
        // The object is rebuilt through Create rather than a constructor, so whatever checks
        // Create applies also apply to stored data.
        return CadLayoutFitEvidence.Create(
            stored.CoordinateSystem,
            FromStoredBounds(stored.CandidateBounds),
            stored.RegionKind,
            stored.AvailableBounds is null ? null : FromStoredBounds(stored.AvailableBounds),
            stored.Clearance,
            stored.BoundaryIds);
    }

    /// <summary>
    /// This converts between domain and stored bounds in both directions; it is used by the
    /// fit-evidence pair.
    /// </summary>
    private static StoredBounds3 ToStoredBounds(CadBounds3 bounds) => new(
        new StoredVector3(bounds.Min.X, bounds.Min.Y, bounds.Min.Z),
        new StoredVector3(bounds.Max.X, bounds.Max.Y, bounds.Max.Z));

    private static CadBounds3 FromStoredBounds(StoredBounds3 bounds) => new(
        new CadVector3(bounds.Min.X, bounds.Min.Y, bounds.Min.Z),
        new CadVector3(bounds.Max.X, bounds.Max.Y, bounds.Max.Z));

    private static string SerializeMetrics(TranslationOperationMetrics metrics)
    {
        // Metrics are validated on write and again on read in DeserializeMetrics.
        metrics.Validate();
        return JsonSerializer.Serialize(
            new StoredMetrics(
                metrics.TotalElapsedMs,
                metrics.ProviderElapsedMs,
                metrics.InputUnitCount,
                metrics.OutputUnitCount,
                metrics.PromptCharacters,
                metrics.ResponseCharacters,
                metrics.PromptTokens,
                metrics.CompletionTokens,
                metrics.CacheHitTokens,
                metrics.CacheMissTokens,
                metrics.ReasoningTokens,
                metrics.ActualModel,
                metrics.ProviderRequestCount),
            StorageJson);
    }

    private static TranslationOperationMetrics DeserializeMetrics(string value)
    {
        var stored = DeserializeRequired<StoredMetrics>(value, "operation metrics_json");
        // Arguments are positional, so their order must match the TranslationOperationMetrics
        // constructor. Swapping two same-typed counts such as PromptTokens and CompletionTokens
        // would compile and silently corrupt values.
        var metrics = new TranslationOperationMetrics(
            stored.TotalElapsedMs,
            stored.ProviderElapsedMs,
        stored.InputUnitCount,
        stored.OutputUnitCount,
        stored.PromptCharacters,
        stored.ResponseCharacters,
        stored.PromptTokens,
        stored.CompletionTokens,
        stored.CacheHitTokens,
        stored.CacheMissTokens,
        stored.ReasoningTokens,
        stored.ActualModel,
        stored.ProviderRequestCount);
        metrics.Validate();
        return metrics;
    }

    /// <summary>
    /// The label in field names the column in error messages.
    /// </summary>
    private static T DeserializeRequired<T>(string value, string field)
    {
        try
        {
            // Deserialize returns null when the stored text is the JSON literal null, which is
            // rejected, e.g. "operation metrics_json is null.". Malformed text, including an empty
            // string, raises JsonException, which is wrapped with the original as inner exception.
            return JsonSerializer.Deserialize<T>(value, StorageJson)
                ?? throw new LocalStoreCorruptionException($"{field} is null.");
        }
        catch (JsonException exception)
        {
            throw new LocalStoreCorruptionException($"{field} is invalid JSON.", exception);
        }
    }

    /// <summary>
    /// This record keeps the drawing identity and instance together with a typed WorkspaceRevision.
    /// LegacyTranslationSkippedCount also appears in both CAD scope event records below.
    /// </summary>
    private sealed record StoredWorkspaceHeader(
        string DrawingIdentity,
        string DrawingInstanceId,
        DateTimeOffset ExtractedAt,
        int LegacyTranslationSkippedCount,
        WorkspaceRevision Revision);

    /// <summary>
    /// Revision here is a plain long, unlike the WorkspaceRevision in StoredWorkspaceHeader.
    /// </summary>
    private sealed record StoredCadScopeEventHeader(
        long Revision,
        string InstanceId,
        DateTimeOffset ExtractedAt,
        int LegacyTranslationSkippedCount);

    /// <summary>
    /// Unlike StoredCadScopeEventHeader, this record carries the full source and unit lists but no
    /// revision.
    /// </summary>
    private sealed record StoredCadScopeEvent(
        string InstanceId,
        DateTimeOffset ExtractedAt,
        int LegacyTranslationSkippedCount,
        IReadOnlyList<CadSourceSnapshot> Sources,
        IReadOnlyList<TranslationUnit> Units);

    private sealed partial record StoredOperationHeader(
        OperationId OperationId,
        WorkspaceId WorkspaceId,
        ScopeId ScopeId,
        WorkspaceRevision BaseRevision,
        ScopeOrigin CreatedFrom,
        DateTimeOffset ScopeCreatedAt,
        string TargetLanguage,
        OperationExecutionStatus Status,
        DateTimeOffset StartedAt,
        DateTimeOffset? FinishedAt,
        WorkspaceRevision? ResultRevision,
        string? ErrorCode,
        TranslationOperationOutcome? Outcome,
        TranslationOperationMetrics Metrics);
}
