#pragma warning disable CA1062, CS0162, CS0168, CS0219
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore
    : IRecognitionCatalogStore,
        IRecognitionReviewStore,
        IRecognitionCaptureArtifactStore,
        IRecognitionRunStore,
        IRecognizedSourceGenerationStore,
        IRecognizedSourcePlanStore,
        IRecognizedSourcePreviewStore
{
    /// <summary>
    /// Per-document capture quota: at most 16 artifacts and 16 × 8 MiB = 134,217,728 bytes of
    /// payload in total. The single-payload cap must stay equal to the 8388608 CHECK in the capture
    /// table.
    /// </summary>
    private const int CaptureByteLimit = 8 * 1024 * 1024, CaptureDocumentLimit = 16;

    /// <summary>
    /// Step from version 1 to 2. The script ends by setting user_version, so the new table and the
    /// version bump commit together or not at all.
    /// </summary>
    private const string CaptureArtifactSchema = """
CREATE TABLE recognition_capture_artifacts (
    artifact_id TEXT PRIMARY KEY, document_id TEXT NOT NULL, capture_id TEXT NOT NULL,
    operation_id TEXT NOT NULL UNIQUE, client_instance_id TEXT NOT NULL,
    expected_document_revision INTEGER NOT NULL CHECK(expected_document_revision>=0),
    manifest_json TEXT NOT NULL CHECK(length(manifest_json)<=2048),
    payload BLOB NOT NULL CHECK(length(payload)>0 AND length(payload)<=8388608), stored_at TEXT NOT NULL,
    UNIQUE(document_id,capture_id), FOREIGN KEY(document_id) REFERENCES recognition_documents(document_id));
PRAGMA user_version=2;
""";

    private const string Format = "pelrenor-recognition-store.v1";
    private readonly string _connectionString;
    private volatile bool _initialized;

    /// <summary>
    /// Base layout written only into an empty file. The meta row must equal Format, or later opens
    /// reject the file. The events CHECK forces result = base + 1, and UNIQUE(document_id,
    /// result_document_revision) keeps each document's revisions a gapless chain with no forks. The
    /// partial unique index allows only one 'initial' event per mapping.
    /// </summary>
    private const string Schema = """
CREATE TABLE recognition_meta (format TEXT NOT NULL PRIMARY KEY);
INSERT INTO recognition_meta VALUES ('pelrenor-recognition-store.v1');
CREATE TABLE recognition_documents (
    document_id TEXT PRIMARY KEY, drawing_identity TEXT NOT NULL, revision INTEGER NOT NULL CHECK(revision>=0), created_at TEXT NOT NULL);
CREATE TABLE recognition_regions (
    document_id TEXT NOT NULL, region_id TEXT NOT NULL, mapping_id TEXT NOT NULL,
    initial_json TEXT NOT NULL, initial_hash TEXT NOT NULL, review_revision INTEGER NOT NULL CHECK(review_revision>=0),
    PRIMARY KEY(document_id,region_id,mapping_id), FOREIGN KEY(document_id) REFERENCES recognition_documents(document_id));
CREATE TABLE recognition_events (
    operation_id TEXT PRIMARY KEY, document_id TEXT NOT NULL, region_id TEXT NOT NULL, mapping_id TEXT NOT NULL,
    kind TEXT NOT NULL CHECK(kind IN ('initial','review')), base_document_revision INTEGER NOT NULL CHECK(base_document_revision>=0),
    result_document_revision INTEGER NOT NULL CHECK(result_document_revision=base_document_revision+1),
    base_review_revision INTEGER NOT NULL CHECK(base_review_revision>=0), result_review_revision INTEGER NOT NULL CHECK(result_review_revision>=base_review_revision),
    payload_json TEXT NOT NULL, payload_hash TEXT NOT NULL, operation_hash TEXT NOT NULL, changed_at TEXT NOT NULL,
    UNIQUE(document_id,result_document_revision), FOREIGN KEY(document_id,region_id,mapping_id) REFERENCES recognition_regions(document_id,region_id,mapping_id));
CREATE INDEX recognition_review_history ON recognition_events(document_id,region_id,mapping_id,result_document_revision);
CREATE UNIQUE INDEX recognition_initial_mapping ON recognition_events(document_id,region_id,mapping_id) WHERE kind='initial';
PRAGMA user_version=1;
""";

    private const int RunLimit = 16, RunByteLimit = 48 * 1024 * 1024;

    /// <summary>
    /// Step from version 2 to 3. UNIQUE(document_id, mapping_id) allows one run per mapping of a
    /// document.
    /// </summary>
    private const string RunSchema = """
CREATE TABLE recognition_runs (
    run_id TEXT PRIMARY KEY, document_id TEXT NOT NULL, operation_id TEXT NOT NULL UNIQUE, mapping_id TEXT NOT NULL,
    status TEXT NOT NULL CHECK(status IN ('running','completed','failed','canceled','timed_out','interrupted')),
    started_at TEXT NOT NULL, metadata_json TEXT NOT NULL, metadata_hash TEXT NOT NULL,
    UNIQUE(document_id,mapping_id), FOREIGN KEY(document_id) REFERENCES recognition_documents(document_id));
CREATE INDEX recognition_run_history ON recognition_runs(document_id,started_at,run_id);
CREATE TABLE recognition_run_artifacts (
    run_id TEXT NOT NULL, name TEXT NOT NULL, payload BLOB NOT NULL, PRIMARY KEY(run_id,name),
    FOREIGN KEY(run_id) REFERENCES recognition_runs(run_id));
PRAGMA user_version=3;
""";

    /// <summary>
    /// Step from version 5 to 6. The plan_id column is UNIQUE, so a plan yields at most one
    /// generation.
    /// </summary>
    private const string SourceGenerationSchema = """
CREATE TABLE recognition_source_generations (
    generation_id TEXT PRIMARY KEY, document_id TEXT NOT NULL REFERENCES recognition_documents(document_id),
    operation_id TEXT NOT NULL UNIQUE, plan_id TEXT NOT NULL UNIQUE REFERENCES recognition_source_plans(plan_id),
    created_at TEXT NOT NULL, payload_json TEXT NOT NULL, payload_hash TEXT NOT NULL
);
CREATE TABLE recognition_source_receipts (
    generation_id TEXT PRIMARY KEY REFERENCES recognition_source_generations(generation_id),
    document_id TEXT NOT NULL REFERENCES recognition_documents(document_id), operation_id TEXT NOT NULL UNIQUE,
    created_at TEXT NOT NULL, payload_json TEXT NOT NULL, payload_hash TEXT NOT NULL
);
CREATE TABLE recognition_source_audits (
    audit_id TEXT PRIMARY KEY, document_id TEXT NOT NULL REFERENCES recognition_documents(document_id),
    operation_id TEXT NOT NULL UNIQUE, generation_id TEXT NOT NULL REFERENCES recognition_source_generations(generation_id),
    observed_at TEXT NOT NULL, payload_json TEXT NOT NULL, payload_hash TEXT NOT NULL
);
CREATE INDEX recognition_source_audits_history ON recognition_source_audits(document_id,generation_id,observed_at,audit_id);
PRAGMA user_version=6;
""";

    /// <summary>
    /// Step from version 3 to 4. A plan must reference an existing capture artifact, so captures
    /// (version 2) must already exist.
    /// </summary>
    private const string SourcePlanSchema = """
CREATE TABLE recognition_source_plans (
    plan_id TEXT PRIMARY KEY, document_id TEXT NOT NULL REFERENCES recognition_documents(document_id),
    operation_id TEXT NOT NULL UNIQUE, capture_artifact_id TEXT NOT NULL REFERENCES recognition_capture_artifacts(artifact_id),
    created_at TEXT NOT NULL, payload_json TEXT NOT NULL, payload_hash TEXT NOT NULL
);
CREATE INDEX recognition_source_plans_history ON recognition_source_plans(document_id,created_at,plan_id);
PRAGMA user_version=4;
""";

    /// <summary>
    /// Step from version 4 to 5. The preview_id column in adoptions is UNIQUE, so a preview is
    /// adopted at most once.
    /// </summary>
    private const string SourcePreviewSchema = """
CREATE TABLE recognition_source_previews (
    preview_id TEXT PRIMARY KEY, document_id TEXT NOT NULL REFERENCES recognition_documents(document_id),
    operation_id TEXT NOT NULL UNIQUE, plan_id TEXT NOT NULL REFERENCES recognition_source_plans(plan_id),
    created_at TEXT NOT NULL, payload_json TEXT NOT NULL, payload_hash TEXT NOT NULL
);
CREATE INDEX recognition_source_previews_history ON recognition_source_previews(document_id,created_at,preview_id);
CREATE TABLE recognition_source_adoptions (
    adoption_id TEXT PRIMARY KEY, document_id TEXT NOT NULL REFERENCES recognition_documents(document_id),
    operation_id TEXT NOT NULL UNIQUE, preview_id TEXT NOT NULL UNIQUE REFERENCES recognition_source_previews(preview_id),
    created_at TEXT NOT NULL, payload_json TEXT NOT NULL, payload_hash TEXT NOT NULL
);
PRAGMA user_version=5;
""";

    /// <summary>
    /// Returns null when the document does not exist. A stored artifact whose manifest names a
    /// different drawing than its document is treated as corruption, not as a miss.
    /// </summary>
    public async Task<StoredRecognitionCaptureArtifact?> GetCaptureArtifactAsync(string documentId, string artifactId, CancellationToken token)
    {
        Ready();
        Id(documentId);
        ArtifactId(artifactId);

        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var document =
            await Document(connection, transaction, documentId, token).ConfigureAwait(false);
        if (document is null)
            return null;
        // The document ledger is checked before any artifact from it is returned.
        await VerifyDocumentLedger(connection, transaction, document, token).ConfigureAwait(false);
        var artifact = await ReadCapture(
            connection,
            transaction,
            "document_id=$d AND artifact_id=$a",
            token,
            ("$d", documentId),
            ("$a", artifactId)
        ).ConfigureAwait(false);
        if (artifact is not null && artifact.Manifest.DrawingIdentity != document.DrawingIdentity)
            throw new LocalStoreCorruptionException("采集工件与识别文档身份不一致。");
        return artifact;
    }

    /// <summary>
    /// Looks up by operation ID across all documents, so a retried put can be recognised without
    /// knowing its document.
    /// </summary>
    public async Task<StoredRecognitionCaptureArtifact?> FindCaptureArtifactOperationAsync(string operationId, CancellationToken token)
    {
        Ready();
        Id(operationId);
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        return await ReadCapture(
            connection,
            transaction,
            "operation_id=$op",
            token,
            ("$op", operationId)
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent put. An exact replay returns DuplicateMatch. The same artifact ID with different
    /// content throws. An operation ID already used by a different artifact returns
    /// OperationIdentifierConflict. Quota is checked only for genuinely new artifacts.
    /// </summary>
    public async Task<RecognitionCaptureStoreResult> PutCaptureArtifactAsync(StoredRecognitionCaptureArtifact artifact, CancellationToken token)
    {
        // Validation runs before a connection opens, so a bad input never starts a transaction.
        ValidateCapture(artifact);
        // Matches either the artifact ID or the operation ID inside the document. LIMIT 2 covers
        // the case where each key hits a different row; only the first row read decides the
        // result.
        const string q = """
SELECT artifact_id,document_id,capture_id,operation_id,client_instance_id,expected_document_revision,
    manifest_json,payload,stored_at FROM recognition_capture_artifacts
WHERE document_id=$d AND (artifact_id=$a OR operation_id=$op)
LIMIT 2
""";
        const string count = "SELECT COUNT(*) FROM recognition_capture_artifacts WHERE document_id=$d;";
        const string bytes = "SELECT COALESCE(SUM(length(payload)),0) FROM recognition_capture_artifacts WHERE document_id=$d;";
        const string insert = """
INSERT INTO recognition_capture_artifacts VALUES ($id,$d,$c,$op,$client,$r,$json,$bytes,$at)
""";
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        // A missing document is reported as a revision conflict against revision 0.
        var current =
            await Document(connection, transaction, artifact.DocumentId, token).ConfigureAwait(false)
            ?? throw new RecognitionDocumentConflictException(0, artifact.ExpectedDocumentRevision);
        // The manifest's drawing identity must equal the document's; otherwise the input is
        // rejected as an argument error.
        if (current.DrawingIdentity != artifact.Manifest.DrawingIdentity)
            throw new ArgumentException("Drawing identity differs.");
        await VerifyDocumentLedger(connection, transaction, current, token).ConfigureAwait(false);
        await using (var same = connection.CreateCommand())
        {
            same.Transaction = transaction;
            same.CommandText = q;
            Bind(same, ("$d", artifact.DocumentId), ("$a", artifact.ArtifactId), ("$op", artifact.OperationId));
            await using var reader = await same.ExecuteReaderAsync(token).ConfigureAwait(false);
            var hit = false;
            while (await reader.ReadAsync(token).ConfigureAwait(false))
            {
                hit = true;
                var existing = ReadCaptureRow(reader);
                if (
                    existing.ArtifactId == artifact.ArtifactId
                    && existing.DocumentId == artifact.DocumentId
                    && !SameCaptureOperation(existing, artifact)
                )
                    throw new DuplicationException("采集工件标识冲突。");
                // The existing row is verified before it is reported, so a duplicate answer never
                // rests on a damaged row.
                await Verify(connection, transaction, [existing], token).ConfigureAwait(false);
                return new(
                    existing.ArtifactId == artifact.ArtifactId
                    && existing.DocumentId == artifact.DocumentId
                    && SameCaptureOperation(existing, artifact)
                        ? RecognitionCaptureStoreStatus.DuplicateMatch
                        : RecognitionCaptureStoreStatus.OperationIdentifierConflict,
                    existing.ArtifactId
                );
            }
            if (hit)
                throw new DuplicationException("采集工件重复判定失败。");
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = count;
            Bind(command, ("$d", artifact.DocumentId));
            var rows = System.Convert.ToInt64(await command.ExecuteScalarAsync(token).ConfigureAwait(false));
            command.CommandText = bytes;
            Bind(command, ("$d", artifact.DocumentId));
            var size = System.Convert.ToInt64(await command.ExecuteScalarAsync(token).ConfigureAwait(false));
            // The new payload length is subtracted from the quota instead of being added to the
            // stored size. The long cast keeps the product out of int range. Example: 15 rows
            // holding 130,000,000 bytes plus a new 5,000,000-byte payload gives 134,217,728 −
            // 5,000,000 = 129,217,728. The stored size exceeds that, so the result is
            // CapacityExceeded.
            if (
                rows >= CaptureDocumentLimit
                || size > CaptureByteLimit * (long)CaptureDocumentLimit - artifact.Bytes.LongLength
            )
                return new(RecognitionCaptureStoreStatus.CapacityExceeded);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = insert;
            Bind(
                command,
                ("$id", artifact.ArtifactId),
                ("$d", artifact.DocumentId),
                ("$c", artifact.Manifest.CaptureId),
                ("$op", artifact.OperationId),
                ("$client", artifact.ClientInstanceId),
                ("$r", artifact.ExpectedDocumentRevision),
                ("$json", RecognitionProcessingWireCodec.SerializeCaptureArtifactManifest(artifact.Manifest)),
                ("$bytes", artifact.Bytes),
                ("$at", Timestamp(artifact.StoredAt))
            );
            await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }
        // A cancellation that arrives after the insert rolls everything back, because the
        // transaction is disposed without a commit.
        token.ThrowIfCancellationRequested();
        await transaction.CommitAsync(token).ConfigureAwait(false);
        return new(RecognitionCaptureStoreStatus.NewlySaved, artifact.ArtifactId);
    }

    /// <summary>
    /// The predicate is placed into the SQL text, so callers pass only fixed predicates and supply
    /// all values through parameters. No row gives null; more than one row is corruption.
    /// </summary>
    private static async Task<StoredRecognitionCaptureArtifact?> ReadCapture(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string predicate,
        CancellationToken token,
        params (string, object)[] parameters
    )
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
SELECT artifact_id,document_id,capture_id,operation_id,client_instance_id,expected_document_revision,
    manifest_json,payload,stored_at FROM recognition_capture_artifacts WHERE {predicate}
""";
        Bind(command, parameters);
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        var rows = new List<StoredRecognitionCaptureArtifact>();
        while (await reader.ReadAsync(token).ConfigureAwait(false))
            rows.Add(ReadCaptureRow(reader));
        if (rows.Count is 0)
            return null;
        if (rows.Count != 1)
            throw new LocalStoreCorruptionException("采集工件查询结果异常。");
        await Verify(connection, transaction, rows, token).ConfigureAwait(false);
        return rows[0];
    }

    /// <summary>
    /// Full replay equality: every identifying field, the manifest by value equality, and the
    /// payload byte for byte.
    /// </summary>
    private static bool SameCaptureOperation(StoredRecognitionCaptureArtifact left, StoredRecognitionCaptureArtifact right)
        => left.ArtifactId == right.ArtifactId
            && left.DocumentId == right.DocumentId
            && left.OperationId == right.OperationId
            && left.ClientInstanceId == right.ClientInstanceId
            && left.ExpectedDocumentRevision == right.ExpectedDocumentRevision
            && left.Manifest == right.Manifest
            && left.Bytes.AsSpan().SequenceEqual(right.Bytes);

    /// <summary>
    /// The payload must be 1 to 8 MiB long, must match the manifest's ByteLength, and must hash
    /// (SHA-256) to the manifest's digest. The digest is compared as lowercase hex, so an uppercase
    /// manifest digest never matches.
    /// </summary>
    private static void ValidateCapture(StoredRecognitionCaptureArtifact value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArtifactId(value.ArtifactId);
        Id(value.DocumentId);
        Id(value.OperationId);
        Id(value.ClientInstanceId);
        Revision(value.ExpectedDocumentRevision);
        At(value.StoredAt);
        ArgumentNullException.ThrowIfNull(value.Manifest);
        Id(value.Manifest.CaptureId);
        Id(value.Manifest.RegionId);
        Sha(value.Manifest.DrawingIdentity);
        Sha(value.Manifest.Sha256);
        if (
            value.Bytes is null
            || value.Bytes.Length is <= 0 or > CaptureByteLimit
            || value.Manifest.ByteLength != value.Bytes.Length
            || Convert.ToHexString(SHA256.HashData(value.Bytes)).ToLowerInvariant()
                != value.Manifest.Sha256
        )
            throw new ArgumentException("Capture length or digest differs.");
    }

    /// <summary>
    /// Accepts "capture_artifact_" (17 chars) followed by exactly 32 lowercase hex digits, 49
    /// characters in total.
    /// </summary>
    private static void ArtifactId(string? id)
    {
        if (
            id is null
            || !id.StartsWith("capture_artifact_", StringComparison.Ordinal)
            || id.Length != 49
            || id.Skip(17).Any(static c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
        )
            throw new ArgumentException("Capture artifact ID is invalid.");
    }

    /// <summary>
    /// Pooling is off, so every disposed connection really closes the file. ReadWriteCreate lets
    /// the first open create the database, which InitializeAsync then lays out.
    /// </summary>
    public SqliteRecognitionReviewStore(LocalStoreOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        DatabasePath = options.DatabasePath;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
    }

    public string DatabasePath { get; }
    public int SchemaVersion => 8;

    private readonly SemaphoreSlim _initialization = new(1, 1);

    /// <summary>
    /// Keyset paging ordered by document_id. One extra row is fetched to compute whether more pages
    /// exist. The total count is read in the same deferred transaction as the page.
    /// </summary>
    public async Task<RecognitionDocumentPage> ListRecognitionDocumentsAsync(
        string? drawingIdentity,
        string? afterDocumentId,
        int pageSize,
        CancellationToken token
    )
    {
        if (drawingIdentity is not null)
            Sha(drawingIdentity);
        if (afterDocumentId is not null)
            Id(afterDocumentId);
        // Page size is limited to 1..50.
        if (pageSize is < 1 or > 50)
            throw new ArgumentOutOfRangeException(
                nameof(pageSize),
                "Recognition document page size must be between 1 and 50."
            );

        Ready();
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        await using var total = connection.CreateCommand();
        total.Transaction = transaction;
        total.CommandText =
            drawingIdentity is null
                ? "SELECT COUNT(*) FROM recognition_documents;"
                : "SELECT COUNT(*) FROM recognition_documents WHERE drawing_identity=$d;";
        if (drawingIdentity is not null)
            Bind(total, ("$d", drawingIdentity));
        var totalCount = Convert.ToInt64(await total.ExecuteScalarAsync(token).ConfigureAwait(false));

        // The second statement reports whether the meta format row passes this predicate; its
        // result becomes the schema-current flag.
        const string schemaPredicate =
            "(length(CAST(meta.format AS BLOB))<=128 AND meta.format GLOB '*[^ -~]*')";
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = string.Create(
            CultureInfo.InvariantCulture,
            $"""
        SELECT d.document_id, d.revision,
            CASE WHEN EXISTS (SELECT 1 FROM recognition_regions r
                WHERE r.document_id=d.document_id AND r.review_revision=0) THEN 0
              ELSE 1 END AS pending,
            CASE WHEN EXISTS (
                    SELECT 1 FROM recognition_run_artifacts a
                    JOIN recognition_runs r ON r.run_id=a.run_id
                    WHERE r.document_id=d.document_id AND r.status='running')
              THEN 1 WHEN EXISTS (
                    SELECT 1 FROM recognition_runs r
                    WHERE r.document_id=d.document_id AND r.status='running') THEN 2
              WHEN EXISTS (
                    SELECT 1 FROM recognition_runs r
                    WHERE r.document_id=d.document_id AND r.status IN ('failed','timed_out'))
              THEN 3 ELSE 0 END AS process_status,
            CASE WHEN EXISTS (
                    SELECT 1 FROM recognition_capture_artifacts c
                    WHERE c.document_id=d.document_id) THEN 1 ELSE 0 END AS has_capture,
            CASE WHEN plan.plan_id IS NULL THEN 0
              WHEN audit.audit_id IS NULL THEN 1
              WHEN audit.stale=1 OR current_latest.generation_id=audit.generation_id THEN 2 ELSE 4 END AS latest_status,
            CASE WHEN response.generation_id IS NULL THEN 0
              WHEN gen.generation_id=response.generation_id THEN 2
              ELSE 4 END AS preview_status
        FROM recognition_documents d
        LEFT JOIN recognition_meta meta ON 1=1
        LEFT JOIN recognition_source_plans plan ON plan.document_id=d.document_id
        LEFT JOIN recognition_source_previews preview ON preview.preview_id=(
              SELECT candidate.preview_id FROM recognition_source_previews candidate
              WHERE candidate.document_id=d.document_id
              ORDER BY candidate.created_at DESC,candidate.preview_id DESC LIMIT 1)
        LEFT JOIN recognition_source_preview_responses response
              ON response.preview_id=preview.preview_id
        LEFT JOIN recognition_source_generations gen
              ON gen.generation_id=response.generation_id AND gen.document_id=d.document_id
        LEFT JOIN recognition_source_audits audit ON audit.audit_id=(
              SELECT candidate.audit_id FROM recognition_source_audits candidate
              WHERE candidate.document_id=d.document_id
              ORDER BY candidate.observed_at DESC,candidate.audit_id DESC LIMIT 1)
        LEFT JOIN recognition_source_generations audit_gen
              ON audit_gen.generation_id=audit.generation_id AND audit_gen.document_id=d.document_id
        LEFT JOIN recognition_source_generations current_latest ON current_latest.generation_id=(
              SELECT candidate.generation_id FROM recognition_source_generations candidate
              WHERE candidate.document_id=d.document_id
              ORDER BY candidate.created_at DESC,candidate.generation_id DESC LIMIT 1)
        WHERE ($d IS NULL OR d.document_id>$d)
          AND ($t IS NULL OR d.drawing_identity=$t)
        ORDER BY d.document_id
        LIMIT $n;
SELECT COUNT(*) FROM recognition_meta meta WHERE meta.rowid=1 AND {schemaPredicate};
"""
        );
        // A null cursor or filter is bound as DBNull, which makes the "$x IS NULL OR" clauses
        // match every row.
        Bind(
            command,
            ("$d", (object?)afterDocumentId ?? DBNull.Value),
            ("$t", (object?)drawingIdentity ?? DBNull.Value),
            ("$n", pageSize + 1)
        );
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        var rows = new List<(
            string DocumentId,
            long Revision,
            int Pending,
            int Process,
            bool HasCapture,
            byte Latest,
            byte Preview
        )>();
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            var documentId = reader.GetString(0);
            Id(documentId);
            // The revision is read as a double and truncated to a long before range validation.
            var revision = (long)reader.GetDouble(1);
            var pending = reader.GetInt64(2);
            var process = reader.GetInt64(3);
            var cap = reader.GetInt64(4) != 0;
            var latest = reader.GetInt64(5);
            var preview = reader.GetInt64(6);
            Revision(revision);
            // Rows whose computed codes fall outside the known ranges are dropped from the page.
            if (pending is 0 or 1 && process is >= 0 and <= 3 && latest is >= 0 and <= 4
                && preview is >= 0 and <= 4)
                rows.Add((documentId, revision, (int)pending, (int)process, cap, (byte)latest, (byte)preview));
        }
        var schemaCurrent = false;
        // The flag stays false unless the second result set exists and its count is exactly 1.
        if (await reader.NextResultAsync(token).ConfigureAwait(false) && await reader.ReadAsync(token).ConfigureAwait(false))
            schemaCurrent = reader.GetInt64(0) == 1;
        var summaries = rows
            .Take(pageSize)
            .Select(row => new RecognitionDocumentSummary(
                row.DocumentId,
                row.Revision,
                row.Pending is 0
                    ? RecognitionDocumentPendingState.Present
                    : RecognitionDocumentPendingState.None,
                row.Process switch
                {
                    0 => RecognitionDocumentProcessStatus.None,
                    1 => RecognitionDocumentProcessStatus.Running,
                    2 => RecognitionDocumentProcessStatus.Abnormal,
                    _ => RecognitionDocumentProcessStatus.Terminal,
                },
                row.HasCapture,
                row.Preview switch
                {
                    0 => RecognitionDocumentSourceSummaryState.NoPreview,
                    2 => RecognitionDocumentSourceSummaryState.LatestPreview,
                    _ => RecognitionDocumentSourceSummaryState.HistoricalPreview,
                },
                row.Latest switch
                {
                    0 => RecognitionDocumentSourceSummaryState.PlanOnly,
                    1 => RecognitionDocumentSourceSummaryState.GeneratedWithoutAudit,
                    2 => RecognitionDocumentSourceSummaryState.LatestGenerated,
                    _ => RecognitionDocumentSourceSummaryState.HistoricalGenerated,
                }
            ))
            .ToArray();
        // More pages exist only if the extra probe row came back.
        return new(summaries, rows.Count > pageSize, totalCount, schemaCurrent);
    }

    /// <summary>
    /// Lists capture summaries, for one document or for all. Every owning document must exist and
    /// pass its ledger check, and every manifest must deserialize; otherwise the call throws
    /// corruption. An empty table gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RecognitionCaptureCatalogItem>> ListRecognitionCapturesAsync(
        string? documentId,
        CancellationToken token
    )
    {
        if (documentId is not null)
            Id(documentId);
        Ready();
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var rows = new List<(
            string ArtifactId,
            string DocumentId,
            DateTimeOffset StoredAt,
            long ExpectedRevision,
            string Manifest
        )>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = documentId is null
            ? "SELECT artifact_id,document_id,stored_at,expected_document_revision,manifest_json "
                + "FROM recognition_capture_artifacts "
                + "ORDER BY document_id,artifact_id;"
            : "SELECT artifact_id,document_id,stored_at,expected_document_revision,manifest_json "
                + "FROM recognition_capture_artifacts WHERE document_id=$d ORDER BY artifact_id;";
        if (documentId is not null)
            Bind(command, ("$d", documentId));
        await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(token).ConfigureAwait(false))
            {
                var artifactId = reader.GetString(0);
                var ownerDocumentId = reader.GetString(1);
                ArtifactId(artifactId);
                Id(ownerDocumentId);
                var revision = (long)reader.GetDouble(3);
                Revision(revision);
                rows.Add(
                    (
                        artifactId,
                        ownerDocumentId,
                        DateTimeOffset.Parse(
                            reader.GetString(2),
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None
                        ),
                        revision,
                        reader.GetString(4)
                    )
                );
            }
        }
        if (rows.Count is 0)
            return [];

        // Without a filter the limit counts distinct documents; with a filter it counts rows. More
        // than 50 is treated as corruption.
        if (documentId is null ? rows.Select(r => r.DocumentId).Distinct().Count() > 50 : rows.Count > 50)
            throw new LocalStoreCorruptionException("采集摘要集合超过单页上限。");
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        var manifests = new Dictionary<string, RecognitionDocumentManifest>(StringComparer.Ordinal);
        var ownerDocuments = new HashSet<string>(StringComparer.Ordinal);
        foreach (var byDocument in rows.GroupBy(static r => r.DocumentId))
        {
            var document = await Document(connection, transaction, byDocument.Key, token).ConfigureAwait(false);
            if (document is null)
                throw new LocalStoreCorruptionException("采集工件所属标准物料不存在。");
            ownerDocuments.Add(byDocument.Key);
            foreach (var (artifactId, _, _, _, manifestJson) in byDocument)
            {
                manifests.Add(
                    artifactId,
                    RecognitionProcessingWireCodec.DeserializeManifest(manifestJson)
                        ?? throw new LocalStoreCorruptionException("采集任务清单无效。")
                );
                owners.Add(artifactId, document.DrawingIdentity);
            }
            // The ledger is verified once per owning document, after its manifests are parsed.
            await VerifyDocumentLedger(connection, transaction, document, token)
                .ConfigureAwait(false);
        }
        // Each artifact ID must map to exactly one owner; duplicate IDs would already have thrown
        // in Add.
        if (owners.Count != rows.Count)
            throw new LocalStoreCorruptionException("采集摘要结果不完整。");
        if (documentId is null)
            await AppendRelated(
                    owners,
                    connection,
                    transaction,
                    "SELECT artifact_id,drawing_identity FROM recognition_capture_artifacts;",
                    token,
                    ("$none", DBNull.Value)
                )
                .ConfigureAwait(false);
        (string? DrawingIdentity, string LibraryState) owner = (null, "missing");
        if (documentId is not null && ownerDocuments.Count is 0)
        {
            owner = await FindCaptureInDefinedLibraryAsync(connection, transaction, documentId, token)
                .ConfigureAwait(false);
        }
        else if (documentId is not null)
        {
            owner.LibraryState = "active";
        }
        if (
            documentId is not null
            && rows.Count is 0
            && owner.LibraryState is not "missing" and not "active"
        )
            throw new LocalStoreCorruptionException("采集摘要所属素材库定义无效。");
        var local = documentId is null
            ? await ListDocumentPartsAsync(connection, transaction, token).ConfigureAwait(false)
            : await ListDocumentPartsAsync(connection, transaction, token, documentId)
                .ConfigureAwait(false);
        // Parts of documents that own captures get IsGenerated only when the operation ID is the
        // generation prefix followed by exactly 32 lowercase hex digits. Other parts have their
        // mapping fields cleared.
        local = local.Select(
                p => ownerDocuments.Contains(p.DocumentId)
                    ? p with
                    {
                        IsGenerated = ownerDocuments.Contains(p.DocumentId)
                            && p.OperationId.StartsWith("drawing-source-generation_create-", StringComparison.Ordinal)
                            && Regex.IsMatch(
                                p.OperationId["drawing-source-generation_create-".Length..],
                                "^[a-f0-9]{32}$",
                                RegexOptions.CultureInvariant,
                                TimeSpan.FromSeconds(1)
                            ),
                    }
                    : p with
                    {
                    MappingId = null,
                    IsObsoleteMapping = null,
                    IsGenerated = null,
                    }
            )
            .ToArray();
        var evidence = new Dictionary<string, DrawingParseEvidence?>(StringComparer.Ordinal);
        foreach (var (artifactId, _, _, _, _) in rows)
        {
            var factors = local
                .Where(p =>
                    p.Owner?.Kind == DrawingPartOwnerKind.RecognitionCaptureArtifact
                    && p.Owner.OwnerId == artifactId
                )
                .ToArray();
            // All parts owned by one artifact must carry the same parse metadata. An artifact with
            // no parts gets null evidence.
            DrawingParseEvidence? value = factors.Length is 0 ? null : factors[0].ParseMetadata;
            if (factors.Any(factor => !Same(factor.ParseMetadata, value)))
                throw new LocalStoreCorruptionException("素材库与解析权威结果冲突。");
            evidence.Add(artifactId, value);
        }
        // A document holding more than 16 captures breaks the put-time quota and is reported as
        // corruption.
        if (rows.GroupBy(static r => r.DocumentId).Any(static c => c.Count() > CaptureDocumentLimit))
            throw new LocalStoreCorruptionException("采集摘要超过单材料上限。");
        return rows
            .Select(r => new RecognitionCaptureCatalogItem(
                r.ArtifactId,
                r.DocumentId,
                r.StoredAt,
                r.ExpectedRevision,
                manifests[r.ArtifactId].CaptureId,
                manifests[r.ArtifactId].Width,
                manifests[r.ArtifactId].Height,
                manifests[r.ArtifactId].SelectedArea,
                manifests[r.ArtifactId].ByteLength,
                r.ExpectedRevision is 0 ? CaptureDocumentState.Fresh : CaptureDocumentState.Stale,
                evidence[r.ArtifactId]
            ))
            .ToArray();
    }

    /// <summary>
    /// Returns the first result of SQLite's integrity check as text, or empty when there is none.
    /// </summary>
    public async Task<string> CheckIntegrityAsync(CancellationToken token)
    {
        Ready();
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        return Convert.ToString(
                await Scalar(
                        connection,
                        null,
                        "PRAGMA integrity_check;",
                        token,
                        Array.Empty<(string, object)>()
                    )
                    .ConfigureAwait(false),
                CultureInfo.InvariantCulture
            ) ?? string.Empty;
    }

    /// <summary>
    /// Double-checked initialization: the volatile flag skips the lock once set, and the semaphore
    /// serialises the first run. A file already at version 8 goes only through the checks.
    /// </summary>
    public async Task InitializeAsync(CancellationToken token)
    {
        if (_initialized)
            return;
        await _initialization.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_initialized)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
            await using var connection = await OpenAsync(token).ConfigureAwait(false);
            var version = Convert.ToInt64(
                await Scalar(
                        connection,
                        null,
                        "PRAGMA user_version;",
                        token,
                        Array.Empty<(string, object)>()
                    )
                    .ConfigureAwait(false)
            );
            // Versions above 8 or below 0 are refused, and the file is left untouched.
            if (version is not (>= 0 and <= 8))
                throw new LocalStoreSchemaException("识别库版本不受支持；原文件保留。");
            // Version 0 is laid out only when the file has no user objects at all, so an unrelated
            // database is never overwritten.
            if (version is 0)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    if (
                        Convert.ToInt64(
                            await Scalar(
                                    connection,
                                    transaction,
                                    "SELECT COUNT(*) FROM sqlite_master WHERE name NOT LIKE 'sqlite_%';",
                                    token,
                                    Array.Empty<(string, object)>()
                                )
                                .ConfigureAwait(false)
                        ) != 0
                    )
                        throw new LocalStoreSchemaException("识别库不是空库；不会覆盖现有文件。");
                    await Execute(
                            connection,
                            transaction,
                            Schema,
                            token,
                            Array.Empty<(string, object)>()
                        )
                        .ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    version = 1;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

            var format = await Scalar(
                    connection,
                    null,
                    "SELECT CASE WHEN COUNT(*)=1 THEN MIN(format) ELSE NULL END FROM recognition_meta;",
                    token,
                    Array.Empty<(string, object)>()
                )
                .ConfigureAwait(false) as string;
            // A single meta row holding exactly Format is required; zero or several rows give null
            // and are rejected.
            if (!string.Equals(format, Format, StringComparison.Ordinal))
                throw new LocalStoreSchemaException("识别库格式不匹配；原文件保留。");
            // Expected user table count per version: 1→4, 2→5, 3→7, 4→8, 5→10, 6 and later→13. Any
            // other table set means a foreign or partly changed file.
            if (
                Convert.ToInt64(
                    await Scalar(
                            connection,
                            null,
                            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';",
                            token,
                            Array.Empty<(string, object)>()
                        )
                        .ConfigureAwait(false)
                ) != (version is 1 ? 4 : version is 2 ? 5 : version is 3 ? 7 : version is 4 ? 8 : version is 5 ? 10 : 13)
            )
                throw new LocalStoreSchemaException("识别库表集合不匹配；原文件保留。");
            await VerifyRecognitionSchema(connection, version, token).ConfigureAwait(false);
            // Zero-row selects fail on a missing column, and the SqliteException becomes a schema
            // error below.
            await Execute(
                    connection,
                    null,
                    """
SELECT document_id,drawing_identity,revision,created_at FROM recognition_documents LIMIT 0;
SELECT document_id,region_id,mapping_id,initial_json,initial_hash,review_revision FROM recognition_regions LIMIT 0;
SELECT operation_id,document_id,region_id,mapping_id,kind,base_document_revision,result_document_revision,
    base_review_revision,result_review_revision,payload_json,payload_hash,operation_hash,changed_at FROM recognition_events LIMIT 0;
""",
                    token,
                    Array.Empty<(string, object)>()
                )
                .ConfigureAwait(false);
            // Each upgrade step runs in its own transaction and re-verifies the schema after
            // committing. A failure therefore leaves the file at the last completed version, and
            // the next start resumes from there.
            if (version == 1)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    await Execute(
                            connection,
                            transaction,
                            CaptureArtifactSchema,
                            token,
                            Array.Empty<(string, object)>()
                        )
                        .ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    await VerifyRecognitionSchema(connection, 2, token).ConfigureAwait(false);
                    version = 2;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

            if (version == 2)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    await Execute(
                            connection,
                            transaction,
                            RunSchema,
                            token,
                            Array.Empty<(string, object)>()
                        )
                        .ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    await VerifyRecognitionSchema(connection, 3, token).ConfigureAwait(false);
                    version = 3;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

            if (version == 3)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    await Execute(
                            connection,
                            transaction,
                            SourcePlanSchema,
                            token,
                            Array.Empty<(string, object)>()
                        )
                        .ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    await VerifyRecognitionSchema(connection, 4, token).ConfigureAwait(false);
                    version = 4;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

            if (version == 4)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    await Execute(
                            connection,
                            transaction,
                            SourcePreviewSchema,
                            token,
                            Array.Empty<(string, object)>()
                        )
                        .ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    await VerifyRecognitionSchema(connection, 5, token).ConfigureAwait(false);
                    version = 5;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

            if (version == 5)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    await Execute(
                            connection,
                            transaction,
                            SourceGenerationSchema,
                            token,
                            Array.Empty<(string, object)>()
                        )
                        .ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    await VerifyRecognitionSchema(connection, 6, token).ConfigureAwait(false);
                    version = 6;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

            // Versions 7 and 8 add no tables; only the version number moves, which keeps the table
            // count at 13.
            if (version == 6)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    await Execute(connection, transaction, "PRAGMA user_version=7;", token, Array.Empty<(string, object)>()).ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    version = 7;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

            if (version == 7)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    await Execute(connection, transaction, "PRAGMA user_version=8;", token, Array.Empty<(string, object)>()).ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

            // Confirms the capture columns exist; a version 1 file reaches this point only after
            // the upgrades above.
            await Execute(
                    connection,
                    null,
                    "SELECT artifact_id,document_id,capture_id,operation_id,client_instance_id,expected_document_revision,manifest_json,payload,stored_at FROM recognition_capture_artifacts LIMIT 0;",
                    token,
                    Array.Empty<(string, object)>()
                )
                .ConfigureAwait(false);
            // WAL is switched on after all schema work. SQLite answers with the resulting mode, so
            // any answer other than "wal" means the switch failed.
            if (
                !string.Equals(
                    await Scalar(
                            connection,
                            null,
                            "PRAGMA journal_mode=WAL;",
                            token,
                            Array.Empty<(string, object)>()
                        )
                        .ConfigureAwait(false) as string,
                    "wal",
                    StringComparison.OrdinalIgnoreCase
                )
            )
                throw new InvalidOperationException("Recognition store could not enable WAL.");
            // The flag is set only after every check passes; a failed attempt is retried on the
            // next call.
            _initialized = true;
        }
        catch (SqliteException ex)
        {
            // Only the SQLite error code is passed on, and the database file is kept as it is.
            throw new LocalStoreSchemaException("识别库结构无效；原文件保留。 SQLite " + ex.SqliteErrorCode);
        }
        finally
        {
            _initialization.Release();
        }
    }

    /// <summary>
    /// Returns null for an unknown document; a found document is returned only after its ledger
    /// verifies.
    /// </summary>
    public async Task<RecognitionDocumentInfo?> GetDocumentAsync(
        string documentId,
        CancellationToken cancellationToken
    )
    {
        Ready();
        Id(documentId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var document = await Document(connection, transaction, documentId, cancellationToken).ConfigureAwait(false);
        if (document != null)
            await VerifyDocumentLedger(connection, transaction, document, cancellationToken).ConfigureAwait(false);
        return document;
    }
    /// <summary>
    /// Idempotent create at revision 0. An existing document with the same drawing identity gives
    /// DuplicateMatch; a different identity gives IdentifierConflict. Both report the stored
    /// revision and write nothing.
    /// </summary>
    public async Task<RecognitionStoreWriteResult> CreateDocumentAsync(
        string documentId,
        string drawingIdentity,
        DateTimeOffset createdAt,
        CancellationToken cancellationToken
    )
    {
        Ready();
        Id(documentId);
        Sha(drawingIdentity);
        At(createdAt);
        cancellationToken.ThrowIfCancellationRequested();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A non-deferred transaction, so the existence check and the insert are not split by
        // another writer.
        await using var transaction = connection.BeginTransaction();
        var existing = await Document(connection, transaction, documentId, cancellationToken)
            .ConfigureAwait(false);
        if (existing != null)
        {
            await VerifyDocumentLedger(connection, transaction, existing, cancellationToken).ConfigureAwait(false);
            return new(
                existing.DrawingIdentity == drawingIdentity
                    ? RecognitionStoreWriteStatus.DuplicateMatch
                    : RecognitionStoreWriteStatus.IdentifierConflict,
                existing.Revision
            );
        }
        await Execute(
                connection,
                transaction,
                "INSERT INTO recognition_documents VALUES ($id, $drawing, 0, $at);",
                cancellationToken,
                ("$id", documentId),
                ("$drawing", drawingIdentity),
                ("$at", Timestamp(createdAt))
            )
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new(RecognitionStoreWriteStatus.NewlySaved, 0, 0);
    }
}
