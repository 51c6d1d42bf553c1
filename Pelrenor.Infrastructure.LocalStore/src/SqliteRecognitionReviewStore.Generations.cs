/*
 * Validates recognition run records and their artifact payloads, and reads and writes
 * recognized-source generations, receipts and audits in the SQLite store. ValidateRun checks a
 * run's identifiers, stage-specific fields, status and timestamp consistency and artifact list,
 * while FreezeArtifacts copies artifact bytes and checks each copy against its descriptor. Read
 * methods open a connection and hand a WHERE clause to shared row readers keyed by document,
 * generation or operation id, and the list methods first fetch at most 65 ids so that a history
 * over 64 can be rejected. Each Put method works inside one transaction: it detects a replay by
 * operation id, rejects identity collisions, checks the record against the stored plan and
 * preview, inserts the serialized JSON with its hash, and commits.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore : IRecognitionCatalogStore, IRecognitionReviewStore, IRecognitionCaptureArtifactStore, IRecognitionRunStore, IRecognizedSourceGenerationStore, IRecognizedSourcePlanStore, IRecognizedSourcePreviewStore
{
    /// <summary>
    /// Throws ArgumentException at the first broken rule and returns nothing otherwise. A run is
    /// either local_recognition, which may carry native-route fields, or text_correction, which
    /// must carry source-run fields, and the checks below keep those two shapes apart.
    /// </summary>
    private static void ValidateRun(StoredRecognitionRun run)
    {
        Id(run.RunId); Id(run.DocumentId); Id(run.OperationId);
        Id(run.ClientInstanceId); Id(run.CaptureArtifactId); Id(run.RegionId); Id(run.MappingId);
        Revision(run.ExpectedDocumentRevision); At(run.StartedAt);
        Sha(run.InputSha256); Sha(run.ConfigSha256); Sha(run.RequestSha256);
        Sha(run.WorkerBuildId); Sha(run.WorkerManifestSha256);
        if (run.Stage is not ("local_recognition" or "text_correction")) throw new ArgumentException("Unsupported recognition stage.");
        // A text correction run must leave the OCR flag and every native-route field null.
        if (run.Stage == "text_correction" && (run.EnableOcr.HasValue || run.ShxInputSha256 is not null || run.ShxConsoleSha256 is not null || run.ShxConfigurationJson is not null))
            throw new ArgumentException("Text suggestions cannot impersonate a native recognition route.");
        // The recorded deadline must fall between 1 and 600 seconds inclusive.
        if (run.TimeoutSeconds is < 1 or > 600) throw new ArgumentException("Invalid recorded run deadline.");
        // A correction must name its source run, its source mapping and a source review revision
        // of zero or more. A local run must leave all three of these null.
        if (run.Stage == "text_correction")
        {
            Id(run.SourceRunId); Id(run.SourceMappingId);
            if (run.SourceReviewRevision is null or < 0) throw new ArgumentException("Correction source revision is missing.");
        }
        else if (run.SourceRunId is not null || run.SourceMappingId is not null || run.SourceReviewRevision is not null)
            throw new ArgumentException("Local OCR cannot impersonate a correction run.");
        // The configuration must hash, as UTF-8, to ConfigSha256, and its 8192 limit counts UTF-16
        // characters, not bytes. "running" == FinishedAt.HasValue rejects a running run that has a
        // finish time, and any other status without one. Only completed runs carry a result
        // revision, an error code is allowed only on failed, canceled, timed_out or interrupted
        // runs, and artifact names must be unique.
        if (run.ConfigurationJson is null ||
            run.ConfigurationJson.Length > 8192 ||
            HashBytes(System.Text.Encoding.UTF8.GetBytes(run.ConfigurationJson)) != run.ConfigSha256 ||
            run.Status is not ("running" or "completed" or "failed" or "canceled" or "timed_out" or "interrupted") ||
            run.Status == "running" == run.FinishedAt.HasValue ||
            run.Status == "completed" != run.ResultDocumentRevision.HasValue ||
            (run.Status is "running" or "completed") && run.ErrorCode is not null ||
            run.Artifacts is null ||
            run.Artifacts.Count > 32 ||
            run.Artifacts.Select(x => x.Name).Distinct().Count() != run.Artifacts.Count) throw new ArgumentException("Invalid recognition run.");
        // Local recognition must advance the document by exactly one revision, and a correction
        // leaves it unchanged. With an expected revision of 7, the result must be 8 for
        // local_recognition and 7 for text_correction.
        if (run.ResultDocumentRevision is { } result &&
            result != run.ExpectedDocumentRevision + (run.Stage == "local_recognition" ? 1 : 0))
            throw new ArgumentException("Invalid run revision.");
        // Native-route metadata is all or nothing. A Shx input digest requires the local stage, a
        // console digest, an explicit OCR flag and a configuration of at most 8192 characters.
        // Without one, the console digest and configuration must be absent and EnableOcr may be
        // null or true but not false.
        if (run.ShxInputSha256 is not null)
        {
            Sha(run.ShxInputSha256); Sha(run.ShxConsoleSha256);
            if (run.Stage != "local_recognition" || run.EnableOcr is null || run.ShxConfigurationJson is null || run.ShxConfigurationJson.Length > 8192)
                throw new ArgumentException("Incomplete native-route metadata.");
        }
        else if (run.ShxConsoleSha256 is not null || run.ShxConfigurationJson is not null || run.EnableOcr is false)
            throw new ArgumentException("An OCR-disabled run must retain its native route.");
        // The total is accumulated as a long, so summing up to 32 lengths of at most 24 MiB cannot
        // overflow before the budget check.
        long total = 0;
        foreach (var item in run.Artifacts)
        {
            ArtifactName(item.Name); Sha(item.Sha256);
            // Only .dwg artifacts carry application/octet-stream, and every other name must use a
            // JSON or PNG type. Each artifact may be at most 24 MiB, and the check after the loop caps
            // the total at 48 MiB.
            if (item.ByteLength <= 0 || item.ByteLength > 24 * 1024 * 1024 ||
                item.MediaType is not ("application/json" or "image/png" or "application/octet-stream") ||
                item.Name.EndsWith(".dwg", StringComparison.Ordinal) != (item.MediaType == "application/octet-stream")) throw new ArgumentException("Invalid run artifact.");
            total += item.ByteLength;
        }
        if (total > RunByteLimit) throw new ArgumentException("Recognition artifacts exceed their budget.");
    }

    /// <summary>
    /// The count and byte budget are checked on the declared descriptor lengths before any bytes
    /// are copied. Each payload is then copied with ToArray, so the returned array does not share
    /// buffers with the caller, and the copy's length and digest must match its descriptor.
    /// </summary>
    private static RecognitionRunArtifactBytes[] FreezeArtifacts(IReadOnlyList<RecognitionRunArtifactBytes> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count > 32 || values.Sum(x => x.Descriptor.ByteLength) > RunByteLimit)
            throw new ArgumentException("Artifact budget exceeded.");
        var result = values.Select(x => new RecognitionRunArtifactBytes(x.Descriptor, x.Bytes.ToArray())).ToArray();
        // Names are compared ordinally, so "a.png" and "A.png" count as distinct here, although
        // ArtifactName below rejects the upper-case one.
        if (result.Select(x => x.Descriptor.Name).Distinct(StringComparer.Ordinal).Count() != result.Length) throw new ArgumentException("Duplicate artifact.");
        foreach (var item in result)
        {
            ArtifactName(item.Descriptor.Name);
            // HashBytes yields lowercase hex, so a descriptor digest written in upper case counts
            // as a mismatch.
            if (item.Bytes.Length != item.Descriptor.ByteLength ||
                HashBytes(item.Bytes) != item.Descriptor.Sha256) throw new ArgumentException("Artifact digest mismatch.");
        }
        return result;
    }

    private static void ArtifactName(string name)
    {
        // A name starts with a lowercase letter, has up to 60 more lowercase letters, digits or
        // hyphens, and ends in .json, .png or .dwg. For example, "page-1.png" passes, while
        // "Page.png" and "1page.png" throw.
        if (name is null || !System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-z][a-z0-9-]{0,60}\\.(json|png|dwg)$"))
            throw new ArgumentException("Artifact name is invalid.");
    }

    /// <summary>
    /// Produces the 64-character lowercase hex SHA-256 that every stored digest is compared
    /// against.
    /// </summary>
    private static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Returns null when no generation with that id exists under the document.
    /// </summary>
    public async Task<StoredRecognizedSourceGeneration?> GetSourceGenerationAsync(string documentId, string generationId, CancellationToken token)
    {
        Ready(); Id(documentId); Id(generationId);
        await using var connection = await OpenAsync(token);
        return await ReadGeneration(connection, null, "document_id=$d AND generation_id=$id", token, ("$d", documentId), ("$id", generationId));
    }

    /// <summary>
    /// The id query and every row read share one deferred transaction, so the returned rows come
    /// from the same database snapshot as the id list. Results are newest first, with generation_id
    /// breaking ties in created_at.
    /// </summary>
    public async Task<IReadOnlyList<StoredRecognizedSourceGeneration>> ListSourceGenerationsAsync(string documentId, CancellationToken token)
    {
        Ready(); Id(documentId);
        await using var connection = await OpenAsync(token);
        using var transaction = connection.BeginTransaction(true);
        var ids = new List<string>();
        await using (var query = Command(connection, transaction, "SELECT generation_id FROM recognition_source_generations WHERE document_id=$d ORDER BY created_at DESC,generation_id DESC LIMIT 65;", ("$d", documentId)))
        {
            await using var reader = await query.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) ids.Add(reader.GetString(0));
        }
        // LIMIT 65 fetches one id past the 64 cap, so an oversized history is detected without
        // reading all of it.
        if (ids.Count > 64) throw new InvalidDataException("Generation history exceeds its limit.");
        var results = new List<StoredRecognizedSourceGeneration>();
        // An id that was listed but cannot be read back is treated as corrupt data rather than
        // skipped.
        foreach (var id in ids) results.Add(await ReadGeneration(connection, transaction, "document_id=$d AND generation_id=$id", token, ("$d", documentId), ("$id", id)) ?? throw new InvalidDataException("Indexed generation is missing."));
        return results.AsReadOnly();
    }

    public async Task<StoredRecognizedSourceGeneration?> FindSourceGenerationOperationAsync(string operationId, CancellationToken token)
    {
        Ready(); Id(operationId);
        await using var connection = await OpenAsync(token);
        return await ReadGeneration(connection, null, "operation_id=$id", token, ("$id", operationId));
    }

    public async Task<StoredRecognizedSourceReceipt?> FindSourceReceiptOperationAsync(string operationId, CancellationToken token)
    {
        Ready(); Id(operationId);
        await using var connection = await OpenAsync(token);
        return await ReadReceipt(connection, null, "operation_id=$id", token, ("$id", operationId));
    }

    public async Task<StoredRecognizedSourceReceipt?> GetSourceReceiptAsync(string documentId, string generationId, CancellationToken token)
    {
        Ready(); Id(documentId); Id(generationId);
        await using var connection = await OpenAsync(token);
        return await ReadReceipt(connection, null, "document_id=$d AND generation_id=$id", token, ("$d", documentId), ("$id", generationId));
    }

    public async Task<StoredRecognizedSourceAudit?> FindSourceAuditOperationAsync(string operationId, CancellationToken token)
    {
        Ready(); Id(operationId);
        await using var connection = await OpenAsync(token);
        return await ReadAudit(connection, null, "operation_id=$id", token, ("$id", operationId));
    }

    /// <summary>
    /// The newest audit wins by observed_at, and audit_id breaks ties between audits observed at
    /// the same instant.
    /// </summary>
    public async Task<StoredRecognizedSourceAudit?> GetLatestSourceAuditAsync(string documentId, string generationId, CancellationToken token)
    {
        Ready(); Id(documentId); Id(generationId);
        await using var connection = await OpenAsync(token);
        return await ReadAudit(connection, null, "document_id=$d AND generation_id=$g ORDER BY observed_at DESC,audit_id DESC LIMIT 1", token,
            ("$d", documentId), ("$g", generationId));
    }

    /// <summary>
    /// Audits come back oldest first. Unlike the generation listing, the id query and each
    /// per-operation read run without a shared transaction.
    /// </summary>
    public async Task<IReadOnlyList<StoredRecognizedSourceAudit>> ListSourceAuditsAsync(string documentId,
        string generationId, CancellationToken token)
    {
        Ready();
        Id(documentId);
        Id(generationId);
        await using var connection = await OpenAsync(token);
        var ids = new List<string>();
        await using (var query = Command(connection, null,
            "SELECT operation_id FROM recognition_source_audits WHERE document_id=$d AND generation_id=$g " +
            "ORDER BY observed_at,audit_id LIMIT 65;", ("$d", documentId), ("$g", generationId)))
        await using (var reader = await query.ExecuteReaderAsync(token))
        {
            while (await reader.ReadAsync(token)) ids.Add(reader.GetString(0));
        }

        if (ids.Count > 64) throw new InvalidDataException("Audit budget exceeded.");
        var results = new List<StoredRecognizedSourceAudit>();
        foreach (var id in ids)
        {
            results.Add((await ReadAudit(connection, null,
                "operation_id=$id", token, ("$id", id)))!);
        }
        return results.AsReadOnly();
    }

    /// <summary>
    /// The request digest and the generation itself are validated and the JSON is size-checked
    /// before any connection is opened.
    /// </summary>
    public async Task<RecognitionStoreWriteResult> PutSourceGenerationAsync(
        StoredRecognizedSourceGeneration value, CadRecognizedSourceMeasurement current,
        CancellationToken token)
    {
        Ready();
        var g = value.Generation;
        Sha(value.RequestSha256);
        ValidateGeneration(g);
        var json = JsonSerializer.Serialize(value, SourcePlanJson);
        Budget(json);
        await using var connection = await OpenAsync(token);
        using var t = connection.BeginTransaction();
        // A row already stored under this operation id comes back as AlreadyApplied only when
        // both the request digest and the document match. Any other stored row with that id is an
        // IdentityConflict, and neither case writes anything.
        var visible = await ReadGeneration(connection, t, "operation_id=$id", token, ("$id", g.OperationId));
        if (visible is not null)
            return new(visible.RequestSha256 == value.RequestSha256 && visible.Generation.DocumentId == g.DocumentId
                ? RecognitionStoreWriteStatus.AlreadyApplied : RecognitionStoreWriteStatus.IdentityConflict, null, null);
        // The operation id must not be used by any other recognition record, and a plan may
        // produce only one generation. Either collision is reported as IdentityConflict.
        if (await RecognitionOperationExists(connection, t, g.OperationId, token) ||
            await Scalar(connection, t, "SELECT 1 FROM recognition_source_generations WHERE plan_id=$p;",
                token, ("$p", g.PlanId)) is not null)
            return new(RecognitionStoreWriteStatus.IdentityConflict, null, null);
        // If the current plan, preview or adoption is missing, the client's view is treated as
        // stale and the result is RevisionConflict, not an exception.
        var plan = await CurrentSourcePlan(connection, t, g.DocumentId, g.PlanId, token);
        var preview = (await ReadSourcePreview(connection, t, "document_id=$d AND preview_id=$p", token,
            ("$d", g.DocumentId), ("$p", g.PreviewId)))?.Preview;
        var adoption = (await ReadSourceAdoption(connection, t, "document_id=$d AND preview_id=$p", token,
            ("$d", g.DocumentId), ("$p", g.PreviewId)))?.Adoption;
        if (plan is null || preview is null || adoption is null)
            return new(RecognitionStoreWriteStatus.RevisionConflict, null, null);
        // The generation is rebuilt from the stored plan, preview and adoption plus the caller's
        // current measurement, and it must compare equal to the submitted one. It is also refused
        // from the instant UtcNow reaches ExpiresAt.
        if (CadRecognizedSourceGeneration.Create(plan, preview, adoption, g.Id, g.OperationId,
                g.ClientInstanceId, current, g.AuthorizedAt) != g || DateTimeOffset.UtcNow >= g.ExpiresAt)
            throw new ArgumentException("Generation intent expired or changed.");
        // Each document is capped at 64 generations, the same ceiling the listing enforces.
        // Reaching it throws instead of evicting older intents.
        if (Convert.ToInt64(await Scalar(connection, t, "SELECT COUNT(*) FROM recognition_source_generations WHERE document_id=$d;",
                token, ("$d", g.DocumentId))) >= 64)
            throw new ArgumentException("Generation capacity exceeded; existing intents are retained.");
        // This INSERT lists values positionally, so their order must follow the table's column
        // order.
        await Execute(connection, t, "INSERT INTO recognition_source_generations VALUES ($id,$d,$op,$plan,$at,$j,$h);",
            token, ("$id", g.Id), ("$d", g.DocumentId), ("$op", g.OperationId), ("$plan", g.PlanId),
            ("$at", Timestamp(g.AuthorizedAt)), ("$j", json), ("$h", RecognitionReviewStorage.Hash(json)));
        // Cancellation is checked one last time before Commit. A canceled call therefore leaves
        // the transaction uncommitted, and nothing is written.
        token.ThrowIfCancellationRequested();
        t.Commit();
        // A successful write reports the generation's document revision.
        return new(RecognitionStoreWriteStatus.Written, g.DocumentRevision, null);
    }

    /// <summary>
    /// Follows the same replay, conflict, validate and insert sequence as PutSourceGenerationAsync,
    /// but for the receipt of an existing generation.
    /// </summary>
    public async Task<RecognitionStoreWriteResult> PutSourceReceiptAsync(
        StoredRecognizedSourceReceipt value, CancellationToken token)
    {
        Ready(); Id(value.DocumentId); Id(value.OperationId); Id(value.ClientInstanceId);
        Sha(value.RequestSha256); At(value.RegisteredAt);
        var r = value.Receipt;
        var json = JsonSerializer.Serialize(value, SourcePlanJson);
        Budget(json);
        await using var connection = await OpenAsync(token);
        using var t = connection.BeginTransaction();
        var visible = await ReadReceipt(connection, t, "operation_id=$op", token, ("$op", value.OperationId));
        if (visible is not null) return new(visible.RequestSha256 == value.RequestSha256 &&
            visible.DocumentId == value.DocumentId ? RecognitionStoreWriteStatus.AlreadyApplied : RecognitionStoreWriteStatus.IdentityConflict, null, null);
        // Each generation may have only one receipt, and a second one under a new operation id is
        // an IdentityConflict.
        if (await RecognitionOperationExists(connection, t, value.OperationId, token) ||
            await Scalar(connection, t, "SELECT 1 FROM recognition_source_receipts WHERE generation_id=$g;",
                token, ("$g", r.GenerationId)) is not null)
            return new(RecognitionStoreWriteStatus.IdentityConflict, null, null);
        var generation = (await ReadGeneration(connection, t, "document_id=$d AND generation_id=$g", token, ("$d", value.DocumentId), ("$g", r.GenerationId)))?.Generation;
        // A generation id that does not exist under this document is reported as NotFound,
        // not as a conflict.
        if (generation is null)
            return new(RecognitionStoreWriteStatus.NotFound, null, null);
        // The plan and preview are looked up by the ids recorded on the stored generation, not by
        // ids supplied with the receipt.
        var plan = (await ReadSourcePlan(connection, t, "document_id=$d AND plan_id=$p", token,
            ("$d", value.DocumentId), ("$p", generation.PlanId))).Plan;
        var preview = (await ReadSourcePreview(connection, t, "document_id=$d AND preview_id=$p", token,
            ("$d", value.DocumentId), ("$p", generation.PreviewId))).Preview;
        // Any mismatch between the receipt and its plan, generation and preview throws here,
        // before the INSERT runs.
        CadRecognizedSourceReceipt.Validate(plan, generation, preview, r);
        await Execute(connection, t, "INSERT INTO recognition_source_receipts VALUES ($g,$d,$op,$at,$j,$h);", token,
            ("$g", r.GenerationId), ("$d", value.DocumentId), ("$op", value.OperationId), ("$at", Timestamp(value.RegisteredAt)), ("$j", json), ("$h", RecognitionReviewStorage.Hash(json)));
        token.ThrowIfCancellationRequested();
        t.Commit();
        // The returned revision is the generation's, since registering a receipt does not produce
        // a new document revision.
        return new(RecognitionStoreWriteStatus.Written, generation.DocumentRevision, null);
    }
}
