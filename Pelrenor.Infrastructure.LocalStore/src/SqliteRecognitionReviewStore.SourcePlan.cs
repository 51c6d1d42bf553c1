/*
 * Stores and reads recognized source plans, previews and source audits in SQLite as part of a
 * partial store class. Each write follows the same order: validate and serialize the record, open
 * a transaction, decide idempotency by operation id, check the record against stored plan or
 * generation data, enforce a 64-row capacity, insert the JSON with its hash, and commit. Reads
 * select one row through a predicate with bound parameters and re-check digests, so a row whose
 * contents no longer agree raises an exception instead of being returned. Writes pass their
 * transaction into every read, so the checks and the insert see the same data; standalone reads
 * pass a null transaction.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore
{
    /// <summary>
    /// Checks the audit digest twice: first against the audit's own fields, then against an audit
    /// rebuilt from the stored plan, generation and receipt. A record passes only if the caller's
    /// facts match what the database implies.
    /// </summary>
    public async Task<RecognitionStoreWriteResult> PutSourceAuditAsync(
        StoredRecognizedSourceAudit value,
        CancellationToken token)
    {
        Ready();
        var audit = value.Audit;
        Sha(value.RequestSha256);
        // Runs before any database access, so an audit whose fields disagree with its digest is
        // rejected without opening a connection.
        if (audit.AuditSha256 != CadRecognizedSourceAudit.ComputeHash(audit))
            throw new ArgumentException("Audit digest changed.");
        // The same JSON string is both stored and hashed at insert time. Serializing before
        // opening the connection lets Budget reject an oversized payload early.
        var json = JsonSerializer.Serialize(value, SourcePlanJson);
        Budget(json);
        await using var c = await OpenAsync(token);
        await using var t = c.BeginTransaction();
        // Idempotency check. The same operation id with the same request digest and document is
        // reported as AlreadyApplied without writing. Any other reuse of that id is a conflict. Both
        // outcomes return before commit, so the transaction is disposed and nothing is written.
        var same = await ReadAudit(c, t, "operation_id=$op", token,
            ("$op", audit.OperationId));
        if (same is not null)
            return new(same.RequestSha256 == value.RequestSha256 && same.Audit.DocumentId == audit.DocumentId
                ? RecognitionStoreWriteStatus.AlreadyApplied : RecognitionStoreWriteStatus.IdentityConflict);
        // Reached only when no audit holds this operation id, so a retried identical audit has
        // already returned AlreadyApplied above.
        if (await RecognitionOperationExists(c, t, audit.OperationId, token))
            return new(RecognitionStoreWriteStatus.IdentityConflict);
        var gr = await ReadGeneration(c, t, "document_id=$d AND generation_id=$g", token,
            ("$d", audit.DocumentId), ("$g", audit.GenerationId));
        var g = gr?.Generation;
        // A generation that does not belong to this document returns NotFound with nothing
        // written.
        if (g is null) return new(RecognitionStoreWriteStatus.NotFound);
        // The generation's plan is expected to be stored; if the read returns null, the property
        // access throws instead of returning a status.
        var plan = (await ReadSourcePlan(c, t, "document_id=$d AND plan_id=$p", token,
            ("$d", audit.DocumentId), ("$p", g.PlanId)))!.Plan;
        // A missing receipt is allowed and passed to Create as null.
        var receipt = (await ReadReceipt(c, t, "document_id=$d AND generation_id=$g", token,
            ("$d", audit.DocumentId), ("$g", g.Id)))?.Receipt;
        // Only the caller's observation fields are taken from the incoming audit. Plan, generation
        // and receipt come from the database, so a digest mismatch means the stored records
        // changed or the caller's facts were wrong. The exception leaves the transaction
        // uncommitted.
        var expected = CadRecognizedSourceAudit.Create(plan, g, receipt, audit.Id, audit.OperationId,
            audit.DrawingIdentity, audit.DrawingInstanceId, audit.ActivationEpoch,
            audit.ObservedAt, audit.SourceUnchanged, audit.OperationMarkerState, audit.ObservedTargets,
            DateTimeOffset.UtcNow);
        if (expected.AuditSha256 != audit.AuditSha256)
            throw new ArgumentException("Audit facts changed before persistence.");
        var count = Convert.ToInt64(await Scalar(c, t,
            "SELECT COUNT(*) FROM recognition_source_audits WHERE generation_id=$g;", token,
            ("$g", g.Id))!);
        // The limit is per generation and counts existing rows. With 64 rows stored, the next
        // audit throws, and no row is deleted to make room.
        if (count >= 64) throw new ArgumentException("Audit capacity exceeded; history retained.");
        // VALUES is positional, so the parameter order must match the table's column order: id,
        // document, operation, generation, observed time, JSON, hash.
        await Execute(c, t,
            "INSERT INTO recognition_source_audits VALUES ($id,$d,$op,$g,$at,$j,$h);", token,
            ("$id", audit.Id), ("$d", audit.DocumentId), ("$op", audit.OperationId),
            ("$g", audit.GenerationId), ("$at", Timestamp(audit.ObservedAt)),
            ("$j", json), ("$h", RecognitionReviewStorage.Hash(json)));
        // Checked after the insert but before commit, so a cancelled call throws and disposing the
        // transaction discards the insert.
        token.ThrowIfCancellationRequested();
        t.Commit();
        return new(RecognitionStoreWriteStatus.Written);
    }

    /// <summary>
    /// Besides the shared row checks, verifies the request digest and the generation's identity and
    /// time window. A failing row throws rather than yielding null.
    /// </summary>
    private static async Task<StoredRecognizedSourceGeneration?> ReadGeneration(
        SqliteConnection c,SqliteTransaction t,string predicate,CancellationToken token,
        params (string Name,object Value)[] args)
    {
        var r = await ReadGenerationRecord<StoredRecognizedSourceGeneration>(c,t,
            "recognition_source_generations",predicate,token,args);
        if (r is not null) { Sha(r.RequestSha256); ValidateGeneration(r.Generation); }
        return r;
    }

    private static async Task<StoredRecognizedSourceReceipt?> ReadReceipt(
        SqliteConnection c,SqliteTransaction t,string predicate,CancellationToken token,
        params (string Name,object Value)[] args)
    {
        var r = await ReadGenerationRecord<StoredRecognizedSourceReceipt>(c,t,
            "recognition_source_receipts",predicate,token,args);
        // The digest is recomputed on every read, so a receipt whose stored contents drifted from
        // its recorded digest raises InvalidDataException.
        if (r is not null && r.Receipt.ReceiptSha256 !=
            CadRecognizedSourceReceipt.ComputeHash(r.Receipt))
            throw new InvalidDataException("Receipt digest changed.");
        return r;
    }

    private static async Task<StoredRecognizedSourceAudit?> ReadAudit(
        SqliteConnection c,SqliteTransaction t,string predicate,CancellationToken token,
        params (string Name,object Value)[] args)
    {
        var r = await ReadGenerationRecord<StoredRecognizedSourceAudit>(c,t,
            "recognition_source_audits",predicate,token,args);
        // Also used by the audit write's idempotency lookup, so a corrupted existing audit makes
        // that write throw instead of reporting a status.
        if (r is not null && r.Audit.AuditSha256 != CadRecognizedSourceAudit.ComputeHash(r.Audit))
            throw new InvalidDataException("Audit digest changed.");
        return r;
    }

    /// <summary>
    /// Shared reader for generation-scoped tables: One checks the row's JSON budget, its stored
    /// hash and its indexed columns before the record is returned.
    /// </summary>
    private static Task<T?> ReadGenerationRecord<T>(
        SqliteConnection c,SqliteTransaction t,string table,string predicate,CancellationToken token,
        params (string Name,object Value)[] args) where T:class
        => One<T>(c,t,table,predicate,token,args);

    /// <summary>
    /// Every identifier must pass Id. The authorization window must be non-empty and no longer than
    /// two minutes: AuthorizedAt plus 120 seconds passes, while plus zero or plus 121 seconds
    /// throws.
    /// </summary>
    private static void ValidateGeneration(CadRecognizedSourceGeneration g)
    {
        foreach(var x in new[]{g.Id,g.DocumentId,g.OperationId,g.ClientInstanceId,
            g.PlanId,g.PreviewId,g.AdoptionId})
            Id(x);
        if(g.GenerationSha256!=CadRecognizedSourceGeneration.ComputeHash(g)||
            g.ExpiresAt<=g.AuthorizedAt||g.ExpiresAt>g.AuthorizedAt.AddMinutes(2))
            throw new InvalidDataException("Generation authorization identity changed.");
    }

    public async Task<StoredRecognizedSourcePlan?> FindSourcePlanOperationAsync(
        string operationId,CancellationToken token)
    {
        Ready();Id(operationId);
        await using var c=await OpenAsync(token).ConfigureAwait(false);
        // Runs with no transaction, so the result reflects committed data at the moment of the
        // read.
        return await ReadSourcePlan(c,null,"operation_id=$op",token,("$op",operationId))
            .ConfigureAwait(false);
    }

    public async Task<StoredRecognizedSourcePlan?> GetSourcePlanAsync(
        string documentId,string planId,CancellationToken token)
    {
        Ready();Id(documentId);Id(planId);
        await using var c=await OpenAsync(token).ConfigureAwait(false);
        return await ReadSourcePlan(c,null,"document_id=$d AND plan_id=$p",token,
            ("$d",documentId),("$p",planId)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<StoredRecognizedSourcePlan>> ListSourcePlansAsync(
        string documentId,CancellationToken token)
    {
        Ready();Id(documentId);
        await using var c=await OpenAsync(token).ConfigureAwait(false);
        var ids=new List<string>();
        // LIMIT 65 fetches one row more than the cap, so a 65th id proves more than 64 plans
        // exist. Ordering by created_at and then plan_id keeps the list stable when timestamps
        // tie.
        await using(var q=Command(c,null,
            "SELECT plan_id FROM recognition_source_plans WHERE document_id=$d ORDER BY created_at,plan_id LIMIT 65;",
            ("$d",documentId)))
        await using(var r=await q.ExecuteReaderAsync(token).ConfigureAwait(false))
        while(await r.ReadAsync(token).ConfigureAwait(false))ids.Add(r.GetString(0));
        if(ids.Count>64)throw new InvalidDataException("Source plan limit exceeded.");
        var result=new List<StoredRecognizedSourcePlan>();
        // Each plan is re-read by id so it goes through the same hash, budget and identity checks
        // as a single lookup.
        foreach(var id in ids)result.Add((await ReadSourcePlan(c,null,
            "document_id=$d AND plan_id=$p",token,("$d",documentId),("$p",id))
            .ConfigureAwait(false))!);
        return result.AsReadOnly();
    }

    /// <summary>
    /// StoreSourcePlanAsync checks the plan against the current document, capture and review
    /// inside one transaction before it inserts it.
    /// </summary>
    public Task<RecognitionStoreWriteResult> PutSourcePlanAsync(
        StoredRecognizedSourcePlan stored,CancellationToken token)
        => StoreSourcePlanAsync(stored,token);

    /// <summary>
    /// Only the first matching row is read. The payload is limited to 4,194,304 characters and must
    /// match its stored hash before it is deserialized. Reader ordinals follow the SELECT list: 0
    /// plan_id through 6 payload_hash.
    /// </summary>
    private static async Task<StoredRecognizedSourcePlan?> ReadSourcePlan(
        SqliteConnection connection,SqliteTransaction? transaction,string predicate,
        CancellationToken token,params (string Name,object Value)[] args)
    {
        await using var query=Command(connection,transaction,
            "SELECT plan_id,document_id,operation_id,capture_artifact_id,created_at,"+
            "payload_json,payload_hash FROM recognition_source_plans WHERE "+
            predicate+";",args);
        await using var reader=await query.ExecuteReaderAsync(token).ConfigureAwait(false);
        if(!await reader.ReadAsync(token).ConfigureAwait(false))return null;
        var json=reader.GetString(5);
        if(json.Length>4_194_304 || RecognitionReviewStorage.Hash(json)!=reader.GetString(6))
            throw new InvalidDataException("Source plan payload was changed.");
        var stored=JsonSerializer.Deserialize<StoredRecognizedSourcePlan>(json,
            SourcePlanJson)??throw new InvalidDataException("Source plan is missing.");
        // Plan rules throw ArgumentException, so a stored plan that breaks them surfaces from this
        // read as ArgumentException rather than InvalidDataException.
        ValidateSourcePlan(stored);
        var plan=stored.Plan;
        // The indexed columns must equal the payload fields, so a row whose plain columns were
        // edited apart from its JSON is rejected. Timestamp must format CreatedAt exactly as it
        // was written.
        if(plan.Id!=reader.GetString(0)||plan.DocumentId!=reader.GetString(1)||
           plan.OperationId!=reader.GetString(2)||plan.CaptureArtifactId!=reader.GetString(3)||
           Timestamp(plan.CreatedAt)!=reader.GetString(4))
            throw new InvalidDataException("Source plan indexed identity changed.");
        return stored;
    }

    /// <summary>
    /// Rules for a plan: 1 to 2000 rows with distinct ordinal line ids, and 1 to 5000 total
    /// members. Every member id must be unique across rows, so the distinct count equals
    /// the sum of the member counts. For example, two rows with counts 3 and 2 need 5 distinct reference
    /// ids.
    /// </summary>
    private static void ValidateSourcePlan(StoredRecognizedSourcePlan stored)
    {
        ArgumentNullException.ThrowIfNull(stored);var plan=stored.Plan;
        foreach(var id in new[]{plan.Id,plan.DocumentId,plan.OperationId,
            plan.CaptureArtifactId})Id(id);Sha(stored.RequestSha256);Sha(plan.PlanSha256);
        // Range checks are inclusive: 2000 rows pass, 2001 fail. The member total is summed as
        // long for the 1-to-5000 check, and the style fingerprint must equal its recomputed hash.
        if(CadRecognizedSourcePlan.ComputeHash(plan)!=plan.PlanSha256||
           CadRecognizedSourcePlan.ComputeStyleHash(plan.Style)!=plan.Style.Fingerprint ||
           plan.Rows.Count is<1 or>2000 ||
           plan.Rows.Select(x=>x.LineId).Distinct(StringComparer.Ordinal).Count()!=plan.Rows.Count ||
           plan.Rows.Sum(x=>(long)x.Members.Count) is<1 or>5000 ||
           plan.Rows.SelectMany(x=>x.Members).Select(x=>x.Id)
              .Distinct(StringComparer.Ordinal).Count()!=plan.Rows.Sum(x=>x.Members.Count))
            throw new ArgumentException("Source plan identity or member coverage is invalid.");
        // Each row's text must match its text digest, height and width must be finite and above
        // zero, and a default MembersConfirmedAt counts as unconfirmed.
        foreach(var row in plan.Rows)if(RecognitionReviewStorage.Hash(row.Text)!=row.TextSha256 ||
            !double.IsFinite(row.Height) || row.Height<=0 ||
            !double.IsFinite(row.Width) || row.Width<=0 || row.MembersConfirmedAt==default)
            throw new ArgumentException("Source plan row is invalid.");
    }

    public async Task<StoredRecognizedSourcePreview?> FindSourcePreviewOperationAsync(
        string operationId,CancellationToken token)
    {
        Ready();Id(operationId);await using var c=await OpenAsync(token);
        return await ReadSourcePreview(c,null,"operation_id=$id",token,("$id",operationId));
    }

    public async Task<StoredRecognizedSourcePreview?> GetSourcePreviewAsync(
        string documentId,string previewId,CancellationToken token)
    {
        Ready();Id(documentId);Id(previewId);await using var c=await OpenAsync(token);
        return await ReadSourcePreview(c,null,"document_id=$d AND preview_id=$id",token,
            ("$d",documentId),("$id",previewId));
    }

    public async Task<StoredRecognizedSourceAdoption?> FindSourceAdoptionOperationAsync(
        string operationId,CancellationToken token)
    {
        Ready();Id(operationId);await using var c=await OpenAsync(token);
        return await ReadSourceAdoption(c,null,"operation_id=$id",token,("$id",operationId));
    }

    public async Task<StoredRecognizedSourceAdoption?> GetSourceAdoptionAsync(
        string documentId,string previewId,CancellationToken token)
    {
        // Adoptions are looked up by the preview they belong to, keyed by preview_id rather than
        // an adoption id.
        Ready();Id(documentId);Id(previewId);await using var c=await OpenAsync(token);
        return await ReadSourceAdoption(c,null,"document_id=$d AND preview_id=$id",token,
            ("$d",documentId),("$id",previewId));
    }

    /// <summary>
    /// Follows the audit write's order. Differences: a stale plan yields RevisionConflict, the
    /// measurement is checked against the plan, and capacity counts previews per document rather
    /// than per generation.
    /// </summary>
    public async Task<RecognitionStoreWriteResult> PutSourcePreviewAsync(
        StoredRecognizedSourcePreview stored,CancellationToken token)
    {
        Ready();var p=stored.Preview;
        ValidatePreview(stored);
        var json=JsonSerializer.Serialize(stored,SourcePlanJson);Budget(json);
        await using var c=await OpenAsync(token);await using var t=c.BeginTransaction();
        var same=await ReadSourcePreview(c,t,"operation_id=$id",token,("$id",p.OperationId));
        if(same is not null)return new(same.RequestSha256==stored.RequestSha256&&
            same.Preview.DocumentId==p.DocumentId?RecognitionStoreWriteStatus.AlreadyApplied:
            RecognitionStoreWriteStatus.IdentityConflict);
        if(await RecognitionOperationExists(c,t,p.OperationId,token))
            return new(RecognitionStoreWriteStatus.IdentityConflict);
        // The preview must name the current plan's digest and both revisions. For example, a
        // preview made at document revision 7 while the plan is at revision 8 returns
        // RevisionConflict without writing.
        var plan=await CurrentSourcePlan(c,t,p.DocumentId,p.PlanId,token);
        if(plan is null||plan.PlanSha256!=p.PlanSha256||
            p.DocumentRevision!=plan.DocumentRevision||p.ReviewRevision!=plan.ReviewRevision)
            return new(RecognitionStoreWriteStatus.RevisionConflict);
        // Runs before the capacity check and the insert, so any exception it raises leaves nothing
        // written.
        CadRecognizedSourcePreview.ValidateMeasurement(plan,p.Measurement,p.CreatedAt);
        var count=Convert.ToInt64(await Scalar(c,t,
            "SELECT COUNT(*) FROM recognition_source_previews WHERE document_id=$d;",token,
            ("$d",p.DocumentId))!);
        // All previews of the document count toward this cap, whichever plan they belong to.
        if(count>=64)
            throw new ArgumentException("Preview capacity exceeded; history is retained.");
        await Execute(c,t,"INSERT INTO recognition_source_previews VALUES ($id,$d,$op,$plan,$at,$j,$h);",
            token,("$id",p.Id),("$d",p.DocumentId),("$op",p.OperationId),("$plan",p.PlanId),
            ("$at",Timestamp(p.CreatedAt)),("$j",json),("$h",RecognitionReviewStorage.Hash(json)));
        token.ThrowIfCancellationRequested();t.Commit();
        // The document revision is returned with Written so the caller learns which revision the
        // preview was bound to.
        return new(RecognitionStoreWriteStatus.Written,p.DocumentRevision);
    }
}
