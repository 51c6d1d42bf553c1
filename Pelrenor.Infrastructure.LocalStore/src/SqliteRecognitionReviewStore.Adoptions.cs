/*
 * Persists confirmed adoptions of recognized-source previews in SQLite, and reads previews and
 * adoptions back with integrity checks. PutSourceAdoptionAsync validates the incoming record
 * first. Then, inside one transaction, it looks for a prior adoption under the same operation id
 * and rejects operation or preview ids already in use. It also loads the preview and a plan that
 * is still current against its document and review, and rebuilds the adoption to confirm it
 * matches before inserting. Each stored row keeps the JSON payload and its hash beside indexed
 * identity columns. The read helpers reject any row whose hash, JSON shape, evidence hashes or
 * indexed columns disagree with its payload.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore : IRecognitionCatalogStore, IRecognitionReviewStore, IRecognitionCaptureArtifactStore, IRecognitionRunStore, IRecognizedSourceGenerationStore, IRecognizedSourcePlanStore, IRecognizedSourcePreviewStore
{
    private static readonly JsonSerializerOptions CaptureJson = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Used both to serialize adoptions and to read adoptions and previews back; Disallow makes
    /// deserialization throw when the JSON carries a property the target type does not have.
    /// </summary>
    private static readonly JsonSerializerOptions SourcePlanJson = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    public async Task<RecognitionStoreWriteResult> PutSourceAdoptionAsync(StoredRecognizedSourceAdoption stored, CadRecognizedSourceMeasurement current, CancellationToken token)
    {
        Ready();
        // Validation runs before any connection is opened, so a malformed record or a wrong
        // adoption hash throws without touching the database.
        var adoption = stored.Adoption; ValidateAdoption(stored);
        // The same serialized text is stored and hashed, so the payload_hash column always matches
        // payload_json exactly as written.
        var json = JsonSerializer.Serialize(stored, SourcePlanJson);
        Budget(json);
        await using var c = await OpenAsync(token);
        await using var t = c.BeginTransaction();
        var existing = await ReadSourceAdoption(c, t, "operation_id=$id", token, ("$id", adoption.OperationId));
        // A retry of the same request, with the same RequestSha256 and DocumentId, reports
        // AlreadyApplied and inserts nothing. A different request reusing the operation id is an
        // identity conflict.
        if (existing is not null) return new(existing.RequestSha256 == stored.RequestSha256 && existing.Adoption.DocumentId == adoption.DocumentId ? RecognitionStoreWriteStatus.AlreadyApplied : RecognitionStoreWriteStatus.IdentityConflict);
        // The operation id must be new across every recognition table, and each preview can be
        // adopted at most once.
        var used = await RecognitionOperationExists(c, t, adoption.OperationId, token) || await Scalar(c, t, "SELECT 1 FROM recognition_source_adoptions WHERE preview_id=$id;", token, ("$id", adoption.PreviewId)) is not null;
        if (used) return new(RecognitionStoreWriteStatus.IdentityConflict);
        var previewRecord = await ReadSourcePreview(c, t, "document_id=$d AND preview_id=$id", token, ("$d", adoption.DocumentId), ("$id", adoption.PreviewId));
        var preview = previewRecord?.Preview;
        var plan = await CurrentSourcePlan(c, t, adoption.DocumentId, adoption.PlanId, token);
        // A missing preview, or a plan whose document, review or confirmed source has moved on, is
        // reported as a revision conflict rather than an identity conflict.
        if (preview is null || plan is null) return new(RecognitionStoreWriteStatus.RevisionConflict);
        // Rebuilds the adoption from the stored plan and preview plus the caller's current
        // measurement. Any caller-supplied field that disagrees with what these inputs produce
        // makes the comparison below fail.
        var recomputed = CadRecognizedSourceAdoption.Create(plan, preview, adoption.Id, adoption.OperationId, adoption.ClientInstanceId, adoption.DisplaySessionId, adoption.PreviewSha256, true, current, adoption.ConfirmedAt);
        if (recomputed != adoption) return new(RecognitionStoreWriteStatus.IdentityConflict);
        // Expiry is checked after the conflict checks, so a tampered or reused request still
        // reports an identity conflict even when the preview has also expired.
        if (DateTimeOffset.UtcNow >= preview.ExpiresAt) throw new ArgumentException("Preview expired before persistence.");
        await Execute(c, t, "INSERT INTO recognition_source_adoptions VALUES ($id,$d,$op,$preview,$at,$j,$h);", token, ("$id", adoption.Id), ("$d", adoption.DocumentId), ("$op", adoption.OperationId), ("$preview", adoption.PreviewId), ("$at", Timestamp(adoption.ConfirmedAt)), ("$j", json), ("$h", RecognitionReviewStorage.Hash(json)));
        // Cancellation is checked just before Commit, so a cancelled call leaves the transaction
        // uncommitted.
        token.ThrowIfCancellationRequested(); t.Commit();
        // CurrentSourcePlan has already matched this revision against the document's current
        // revision.
        return new(RecognitionStoreWriteStatus.Written, plan.DocumentRevision);
    }
    /// <summary>
    /// Returns the plan only while it still describes the present state. The document revision and
    /// the review revision must both equal the plan's recorded ones, and refreezing the review's
    /// non-excluded lines must reproduce the plan's ConfirmedSourceSha256. Otherwise it returns
    /// null.
    /// </summary>
    private static async Task<CadRecognizedSourcePlan?> CurrentSourcePlan(SqliteConnection c, SqliteTransaction t, string documentId, string planId, CancellationToken token)
    {
        var plan = (await ReadSourcePlan(c, t, "document_id=$d AND plan_id=$p", token, ("$d", documentId), ("$p", planId)))?.Plan;
        var doc = await Document(c, t, documentId, token);
        // The revision check comes before VerifyDocumentLedger and the review load, so a stale
        // plan returns early.
        if (plan is null || doc is null || doc.Revision != plan.DocumentRevision) return null;
        await VerifyDocumentLedger(c, t, doc, token);
        var review = await Load(c, t, documentId, plan.RegionId, plan.MappingId, token);
        if (review is null || review.Revision != plan.ReviewRevision || review.FreezeConfirmedSource(review.Revision, review.Lines.Where(x => !x.Excluded).Select(x => x.Id)).SourceSha256 != plan.ConfirmedSourceSha256) return null;
        return plan;
    }
    /// <summary>
    /// The predicate is concatenated into the SQL, and the callers in this class pass fixed text
    /// with values bound as parameters. Only the first matching row is read.
    /// </summary>
    private static async Task<StoredRecognizedSourcePreview?> ReadSourcePreview(SqliteConnection c, SqliteTransaction t, string predicate, CancellationToken token, params (string N,object? V)[] args)
    {
        await using var q = Command(c, t, "SELECT preview_id,document_id,operation_id,plan_id,created_at,payload_json,payload_hash FROM recognition_source_previews WHERE " + predicate + ";", args);
        await using var r = await q.ExecuteReaderAsync(token);
        if (!await r.ReadAsync(token)) return null;
        var text = r.GetString(5); Budget(text);
        // The stored hash is compared against the raw text before deserializing, so an edited
        // payload throws instead of being parsed.
        if (RecognitionReviewStorage.Hash(text) != r.GetString(6)) throw new InvalidDataException("Preview payload changed.");
        var s = JsonSerializer.Deserialize<StoredRecognizedSourcePreview>(text, SourcePlanJson) ?? throw new InvalidDataException("Preview missing.");
        ValidatePreview(s); var p = s.Preview;
        // The indexed columns are used for lookups, so any disagreement with the payload is
        // treated as corruption rather than silently trusted.
        if (p.Id != r.GetString(0) || p.DocumentId != r.GetString(1) || p.OperationId != r.GetString(2) || p.PlanId != r.GetString(3) || Timestamp(p.CreatedAt) != r.GetString(4)) throw new InvalidDataException("Preview indexed identity changed.");
        return s;
    }
    private static async Task<StoredRecognizedSourceAdoption?> ReadSourceAdoption(SqliteConnection c, SqliteTransaction t, string predicate, CancellationToken token, params (string N,object? V)[] args)
    {
        await using var q = Command(c, t, "SELECT adoption_id,document_id,operation_id,preview_id,created_at,payload_json,payload_hash FROM recognition_source_adoptions WHERE " + predicate + ";", args);
        await using var r = await q.ExecuteReaderAsync(token);
        if (!await r.ReadAsync(token)) return null;
        var text = r.GetString(5); Budget(text);
        if (RecognitionReviewStorage.Hash(text) != r.GetString(6)) throw new InvalidDataException("Adoption payload changed.");
        var s = JsonSerializer.Deserialize<StoredRecognizedSourceAdoption>(text, SourcePlanJson) ?? throw new InvalidDataException("Adoption missing.");
        ValidateAdoption(s); var a = s.Adoption;
        // Here ConfirmedAt, not a creation time, must match the created_at column in its stored
        // timestamp form.
        if (a.Id != r.GetString(0) || a.DocumentId != r.GetString(1) || a.OperationId != r.GetString(2) || a.PreviewId != r.GetString(3) || Timestamp(a.ConfirmedAt) != r.GetString(4)) throw new InvalidDataException("Adoption indexed identity changed.");
        return s;
    }
    private static void ValidatePreview(StoredRecognizedSourcePreview s)
    {
        var p = s.Preview;
        foreach (var id in new[] { p.Id, p.DocumentId, p.OperationId, p.ClientInstanceId, p.PlanId }) Id(id);
        Sha(s.RequestSha256); Sha(p.PreviewSha256); Sha(p.GeometrySha256);
        // Expiry must be exactly ten minutes after creation: a preview created at 12:00:00 must
        // expire at 12:10:00. DisplayKind must be one of the two listed values, and both hashes
        // are recomputed from the preview itself.
        if (p.PreviewSha256 != CadRecognizedSourcePreview.ComputeHash(p) || p.GeometrySha256 != CadRecognizedSourcePreview.GeometryHash(p.Measurement) || p.ExpiresAt != p.CreatedAt.AddMinutes(10) || p.CreatedAt == default || (p.DisplayKind is not "rollback_only" and not "autocad_transient")) throw new InvalidDataException("Preview evidence identity is invalid.");
    }
    private static void ValidateAdoption(StoredRecognizedSourceAdoption s)
    {
        var a = s.Adoption;
        foreach (var id in new[] { a.Id, a.DocumentId, a.OperationId, a.ClientInstanceId, a.PlanId, a.PreviewId }) Id(id);
        Sha(s.RequestSha256); Sha(a.AdoptionSha256);
        if (a.AdoptionSha256 != CadRecognizedSourceAdoption.ComputeHash(a)) throw new InvalidDataException("Adoption evidence identity is invalid.");
    }
    /// <summary>
    /// The limit is 4 × 1024 × 1024 UTF-16 characters of JSON. It is applied on write and on every
    /// read.
    /// </summary>
    private static void Budget(string json) { if (json.Length > 4194304) throw new InvalidDataException("Preview record budget exceeded."); }
    /// <summary>
    /// Scalar yields non-null as soon as any of the nine tables has a row for the operation id.
    /// </summary>
    private static async Task<bool> RecognitionOperationExists(SqliteConnection c, SqliteTransaction t, string op, CancellationToken token) => await Scalar(c, t, "SELECT 1 FROM recognition_events WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_capture_artifacts WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_runs WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_plans WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_previews WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_adoptions WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_generations WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_receipts WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_audits WHERE operation_id=$op;", token, ("$op", op)) is not null;
}
