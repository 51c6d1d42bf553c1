/*
 * Validates a batch run request, derives an idempotency key from it, and returns the stored run
 * when that key is already known. Otherwise it builds a new run from the manifest, with values
 * trimmed and missing optional parts defaulted, then saves it and returns it with warnings. Any
 * validation failure stops creation before the store is touched, and all failures come back
 * together in one exception. Find and List only read from the store and map each stored run to the
 * same response shape.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenor.Server.Domain;

namespace Pelrenor.Server.Application;

/// <summary>
/// Carries every failure found in one pass, not just the first, together with the request id, which
/// may be null.
/// </summary>
public sealed class PelrenorValidationException : Exception
{
    public PelrenorValidationException(string? requestId, IReadOnlyList<ValidationFailure> failures)
        : base("Request validation failed.")
    {
        RequestId = requestId;
        Failures = failures;
    }

    public string? RequestId { get; }

    public IReadOnlyList<ValidationFailure> Failures { get; }
}

public sealed class BatchRunService
{
    private const string DefaultSourceLanguage = "zh-CN";
    private const string DefaultTargetLanguage = "en-US";

    /// <summary>
    /// All persistence and idempotency lookups go through this store.
    /// </summary>
    private readonly IBatchRunStore _store;
    private readonly TimeProvider _timeProvider;

    public BatchRunService(IBatchRunStore store, TimeProvider? timeProvider = null)
    {
        _store = store;
        // A supplied time provider lets tests fix CreatedAt; otherwise the system clock is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public CreateBatchRunResult Create(CreateBatchRunRequest request, string? idempotencyKey)
    {
        // Validation must run first: the Trim calls below on the ids and manifest fields rely on
        // them being non-null.
        var failures = Validate(request);
        if (failures.Count > 0)
        {
            throw new PelrenorValidationException(request.RequestId, failures);
        }

        var effectiveIdempotencyKey = NormalizeIdempotencyKey(request, idempotencyKey);
        // A repeated call with the same effective key returns the stored run with AlreadyExists
        // true and no warnings, since warnings are not recomputed.
        var existing = _store.FindByIdempotencyKey(effectiveIdempotencyKey);
        if (existing is not null)
        {
            return new CreateBatchRunResult(ToResponse(existing), true, Array.Empty<string>());
        }

        // Manifest is non-null here because Validate reports it as missing otherwise.
        var manifest = request.Manifest!;
        // The N format gives 32 hex digits without hyphens, so ids look like run_ followed by 32
        // characters.
        var runId = $"run_{Guid.NewGuid():N}";
        // Optional manifest parts get defaults: languages zh-CN and en-US, empty ReviewHtml, blank
        // report entries dropped, an empty Logs dictionary, zero writeback counts, false
        // acceptance flags, and a null timestamp when GeneratedAt does not parse.
        var run = new BatchRun(
            RunId: runId,
            RequestId: request.RequestId.Trim(),
            TenantId: request.TenantId.Trim(),
            ProjectId: request.ProjectId.Trim(),
            Status: manifest.Status.Trim(),
            SourceLanguage: NormalizeLanguage(manifest.SourceLanguage, DefaultSourceLanguage),
            TargetLanguage: NormalizeLanguage(manifest.TargetLanguage, DefaultTargetLanguage),
            InputDwg: manifest.InputDwg.Trim(),
            OutputDwg: manifest.OutputDwg.Trim(),
            ReviewHtml: manifest.ReviewHtml?.Trim() ?? string.Empty,
            Reports: manifest.Reports?.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToArray() ?? Array.Empty<string>(),
            Logs: manifest.Logs ?? new Dictionary<string, string>(),
            Writeback: new WritebackSummary(
                Written: manifest.Writeback?.Written ?? 0,
                Failed: manifest.Writeback?.Failed ?? 0),
            Acceptance: new AcceptanceSummary(
                L0BusinessFlow: manifest.Acceptance?.L0BusinessFlow ?? false,
                L1CleanProcess: manifest.Acceptance?.L1CleanProcess ?? false,
                L2PersistedDwg: manifest.Acceptance?.L2PersistedDwg ?? false),
            CreatedAt: _timeProvider.GetUtcNow(),
            ManifestGeneratedAt: TryParseDateTimeOffset(manifest.GeneratedAt));

        // Warnings use the defaulted run, so a manifest without Acceptance still produces the L2
        // warning.
        var warnings = CreateWarnings(run);
        _store.Save(run, effectiveIdempotencyKey);
        return new CreateBatchRunResult(ToResponse(run), false, warnings);
    }

    public BatchRunResponse? Find(string runId)
    {
        var run = _store.FindByRunId(runId);
        return run is null ? null : ToResponse(run);
    }

    public IReadOnlyList<BatchRunResponse> List(string? tenantId, string? projectId, int limit, int offset)
    {
        // Filters and paging values go to the store unchanged; no range checks are made here.
        return _store.List(tenantId, projectId, limit, offset).Select(ToResponse).ToArray();
    }

    /// <summary>
    /// With an entirely empty request the result is four failures: request_id, tenant_id,
    /// project_id and manifest.
    /// </summary>
    private static IReadOnlyList<ValidationFailure> Validate(CreateBatchRunRequest request)
    {
        var failures = new List<ValidationFailure>();

        Require(request.RequestId, "request_id", failures);
        Require(request.TenantId, "tenant_id", failures);
        Require(request.ProjectId, "project_id", failures);

        if (request.Manifest is null)
        {
            failures.Add(new ValidationFailure("manifest", "missing"));
            // Returns early so that manifest subfields are not reported when the manifest itself
            // is absent.
            return failures;
        }

        Require(request.Manifest.Status, "manifest.status", failures);
        Require(request.Manifest.InputDwg, "manifest.input_dwg", failures);
        Require(request.Manifest.OutputDwg, "manifest.output_dwg", failures);

        return failures;
    }

    private static void Require(string? value, string field, ICollection<ValidationFailure> failures)
    {
        // Null, empty and whitespace-only values all count as missing.
        if (string.IsNullOrWhiteSpace(value))
        {
            failures.Add(new ValidationFailure(field, "required"));
        }
    }

    /// <summary>
    /// Keys are always prefixed by tenant, e.g. tenant " t1 " with key "abc" gives "t1:abc";
    /// without a key, project p1 and request r1 give "t1:p1:r1".
    /// </summary>
    private static string NormalizeIdempotencyKey(CreateBatchRunRequest request, string? idempotencyKey)
    {
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            return $"{request.TenantId.Trim()}:{idempotencyKey.Trim()}";
        }

        return $"{request.TenantId.Trim()}:{request.ProjectId.Trim()}:{request.RequestId.Trim()}";
    }

    private static string NormalizeLanguage(string? language, string fallback)
    {
        // Whitespace-only input falls back to the default, as null does.
        return string.IsNullOrWhiteSpace(language) ? fallback : language.Trim();
    }

    private static DateTimeOffset? TryParseDateTimeOffset(string? value)
    {
        // The overload without a format provider uses the current culture; a null or unparsable
        // value gives null rather than a validation failure.
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// The result is empty when nothing failed during writeback and L2 is confirmed.
    /// </summary>
    private static IReadOnlyList<string> CreateWarnings(BatchRun run)
    {
        var warnings = new List<string>();
        if (run.Writeback.Failed > 0)
        {
            warnings.Add("writeback_failed_items_present");
        }

        if (!run.Acceptance.L2PersistedDwg)
        {
            warnings.Add("l2_persisted_dwg_not_confirmed");
        }

        return warnings;
    }

    /// <summary>
    /// Shared by Create, Find and List, so all three return the same shape.
    /// </summary>
    private static BatchRunResponse ToResponse(BatchRun run)
    {
        return new BatchRunResponse(
            RunId: run.RunId,
            RequestId: run.RequestId,
            TenantId: run.TenantId,
            ProjectId: run.ProjectId,
            Status: run.Status,
            SourceLanguage: run.SourceLanguage,
            TargetLanguage: run.TargetLanguage,
            InputDwg: run.InputDwg,
            OutputDwg: run.OutputDwg,
            ReviewHtml: run.ReviewHtml,
            Reports: run.Reports,
            Logs: run.Logs,
            Writeback: run.Writeback,
            Acceptance: run.Acceptance,
            CreatedAt: run.CreatedAt,
            ManifestGeneratedAt: run.ManifestGeneratedAt);
    }
}
