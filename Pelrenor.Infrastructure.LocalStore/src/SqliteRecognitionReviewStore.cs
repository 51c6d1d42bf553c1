/*
 * Keeps recognition documents, review events, capture artifacts, runs and source plan, preview,
 * adoption and generation records in one SQLite file, and serves reads and idempotent writes for
 * the store interfaces it implements. InitializeAsync prepares the file. It builds the base schema
 * in an empty file, checks the format row and the table count, and raises user_version step by
 * step up to 8, each step in its own committed transaction. It then switches to WAL and sets the
 * shared _initialized flag. The other public calls open their own unpooled connection and do their
 * reads and writes inside one transaction. The listing methods treat stored values that fail the
 * input checks as corruption. Capture bytes must match the manifest's length and SHA-256 digest.
 */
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
    /// CaptureByteLimit equals 8388608, the same bound as the payload CHECK in
    /// CaptureArtifactSchema, so ValidateCapture rejects whatever the table would reject.
    /// CaptureDocumentLimit is the most captures ListRecognitionCapturesAsync accepts for one
    /// document before it reports corruption.
    /// </summary>
    private const int CaptureByteLimit = 8 * 1024 * 1024, CaptureDocumentLimit = 16;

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

    /// <summary>
    /// Must equal the literal that Schema inserts into recognition_meta. InitializeAsync compares
    /// the two ordinally and refuses any file whose single meta row differs.
    /// </summary>
    private const string Format = "pelrenor-recognition-store.v1";
    private readonly string _connectionString;
    /// <summary>
    /// Volatile, so the unlocked fast-path check in InitializeAsync sees a true written by another
    /// thread once setup has finished.
    /// </summary>
    private volatile bool _initialized;

    /// <summary>
    /// Base schema, applied only to an empty file at user_version 0. result_document_revision is
    /// bound to base plus one and is unique per document, so each document revision is reached by
    /// exactly one event. The partial unique index allows one 'initial' event per document, region
    /// and mapping.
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
    /// Migration from 2 to 3. UNIQUE(document_id,mapping_id) allows one run row per mapping of a
    /// document, whatever its status. Artifacts are keyed by run and name, so a name appears once
    /// per run.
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
    /// Migration from 5 to 6. It references recognition_source_plans, so it must run after the plan
    /// step. plan_id UNIQUE gives at most one generation per plan, and generation_id as the receipt
    /// key gives at most one receipt per generation. Audits may repeat and are indexed by document,
    /// generation and time.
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
    /// Migration from 3 to 4. Every plan names a stored capture artifact, and the index orders a
    /// document's plans by created_at, then plan_id.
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
    /// Migration from 4 to 5. A plan may have many previews, but preview_id is UNIQUE in adoptions,
    /// so a preview is adopted at most once.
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

    public async Task<StoredRecognitionCaptureArtifact?> GetCaptureArtifactAsync(string documentId, string artifactId, CancellationToken token)
    {
        Ready();
        Id(documentId);
        ArtifactId(artifactId);

        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        // The document read, the ledger check and the artifact read share one deferred
        // transaction. No write lock is taken, and all three see one consistent state of the file.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var document =
            await Document(connection, transaction, documentId, token).ConfigureAwait(false);
        // An unknown document gives null before any artifact lookup is made.
        if (document is null)
            return null;
        await VerifyDocumentLedger(connection, transaction, document, token).ConfigureAwait(false);
        var artifact = await ReadCapture(
            connection,
            transaction,
            "document_id=$d AND artifact_id=$a",
            token,
            ("$d", documentId),
            ("$a", artifactId)
        ).ConfigureAwait(false);
        // A manifest that names a different drawing from its document means the stored rows
        // disagree, so it is reported as corruption rather than returned.
        if (artifact is not null && artifact.Manifest.DrawingIdentity != document.DrawingIdentity)
            throw new LocalStoreCorruptionException("采集工件与识别文档身份不一致。");
        return artifact;
    }

    public async Task<StoredRecognitionCaptureArtifact?> FindCaptureArtifactOperationAsync(string operationId, CancellationToken token)
    {
        Ready();
        Id(operationId);
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        // Looks up by operation id alone, across all documents; operation_id is UNIQUE in the
        // table, so at most one row matches. Unlike GetCaptureArtifactAsync, no document or ledger
        // check is made here.
        return await ReadCapture(
            connection,
            transaction,
            "operation_id=$op",
            token,
            ("$op", operationId)
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent put, stored by CommitCaptureOnceAsync: an exact replay returns AlreadyApplied, a
    /// reused operation, artifact or capture id returns IdentityConflict, and the quota is checked
    /// only for genuinely new artifacts.
    /// </summary>
    public Task<RecognitionCaptureStoreResult> PutCaptureArtifactAsync(StoredRecognitionCaptureArtifact artifact, CancellationToken token)
        => CommitCaptureOnceAsync(artifact, token);

    /// <summary>
    /// The predicate is placed into the SQL text, so callers pass only fixed predicates and supply
    /// all values through parameters. No row gives null; the row is decoded and checked by
    /// CaptureAsync.
    /// </summary>
    private static Task<StoredRecognitionCaptureArtifact?> ReadCapture(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string predicate,
        CancellationToken token,
        params (string, object)[] parameters
    ) => CaptureAsync(connection, transaction, predicate, parameters, token);

    /// <summary>
    /// StoredAt is not compared, so two puts that differ only in storage time count as the same
    /// operation. The payload is compared byte by byte.
    /// </summary>
    private static bool SameCaptureOperation(StoredRecognitionCaptureArtifact left, StoredRecognitionCaptureArtifact right)
        => left.ArtifactId == right.ArtifactId
            && left.DocumentId == right.DocumentId
            && left.OperationId == right.OperationId
            && left.ClientInstanceId == right.ClientInstanceId
            && left.ExpectedDocumentRevision == right.ExpectedDocumentRevision
            && left.Manifest == right.Manifest
            && left.Bytes.AsSpan().SequenceEqual(right.Bytes);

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
        // Example: a 3-byte payload needs Manifest.ByteLength 3 and a Manifest.Sha256 equal to the
        // lowercase hex of its SHA-256. Convert.ToHexString yields uppercase, so lowering it lets
        // a lowercase manifest digest match, and an uppercase digest never does. Zero bytes, or
        // more than 8388608, fail before any hashing.
        if (
            value.Bytes is null
            || value.Bytes.Length is <= 0 or > CaptureByteLimit
            || value.Manifest.ByteLength != value.Bytes.Length
            || Convert.ToHexString(SHA256.HashData(value.Bytes)).ToLowerInvariant()
                != value.Manifest.Sha256
        )
            throw new ArgumentException("Capture length or digest differs.");
    }

    private static void ArtifactId(string? id)
    {
        // A valid id is the 17-character prefix "capture_artifact_" followed by exactly 32
        // characters, 49 in all. Each of the 32 must be a digit or a lowercase a to f, so
        // uppercase hex or a shorter suffix is rejected.
        if (
            id is null
            || !id.StartsWith("capture_artifact_", StringComparison.Ordinal)
            || id.Length != 49
            || id.Skip(17).Any(static c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
        )
            throw new ArgumentException("Capture artifact ID is invalid.");
    }

    public SqliteRecognitionReviewStore(LocalStoreOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        DatabasePath = options.DatabasePath;
        // With pooling off, disposing a connection closes the file instead of keeping it in a
        // pool. ReadWriteCreate lets the first open create a missing database file.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
    }

    public string DatabasePath { get; }
    /// <summary>
    /// Matches the highest user_version InitializeAsync accepts and the one its last migration step
    /// writes.
    /// </summary>
    public int SchemaVersion => 8;

    /// <summary>
    /// Lets one InitializeAsync at a time run the checks and migrations. Callers that wait then
    /// find _initialized set.
    /// </summary>
    private readonly SemaphoreSlim _initialization = new(1, 1);

    /// <summary>
    /// Keyset paging ordered by document_id. One extra row is fetched to compute whether more pages
    /// exist; the last document of a full page is then the cursor for the next one.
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
        // Arguments are validated before any connection is opened.
        if (pageSize is < 1 or > 50)
            throw new ArgumentOutOfRangeException(
                nameof(pageSize),
                "Recognition document page size must be between 1 and 50."
            );

        Ready();
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        // The NULL tests make both filters optional, and the correlated subquery adds each
        // document's capture count. The strict greater-than on document_id keeps the cursor row
        // out of the page that follows it.
        await using var command = Command(
            connection,
            transaction,
            """
SELECT d.document_id, d.drawing_identity, d.revision, d.created_at,
    (SELECT COUNT(*) FROM recognition_capture_artifacts c WHERE c.document_id=d.document_id)
FROM recognition_documents d
WHERE ($d IS NULL OR d.document_id>$d)
  AND ($t IS NULL OR d.drawing_identity=$t)
ORDER BY d.document_id
LIMIT $n;
""",
            ("$d", (object?)afterDocumentId ?? DBNull.Value),
            ("$t", (object?)drawingIdentity ?? DBNull.Value),
            ("$n", pageSize + 1)
        );
        var rows = new List<RecognitionCatalogDocument>();
        await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(token).ConfigureAwait(false))
            {
                var documentId = reader.GetString(0);
                var identity = reader.GetString(1);
                var revision = reader.GetInt64(2);
                // Stored identity and revision go through the same checks as input; a failure
                // counts as corruption.
                try { Id(documentId); Sha(identity); Revision(revision); }
                catch (ArgumentException exception) { throw new LocalStoreCorruptionException("识别文档身份或版本无效。", exception); }
                rows.Add(new(
                    new RecognitionDocumentInfo(documentId, identity, revision),
                    DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.None),
                    reader.GetInt32(4)));
            }
        }
        // Example: pageSize 2 with three rows read returns the first two rows and the second row's
        // id as cursor. Exactly two rows read gives no cursor, since nothing follows them.
        return new(
            rows.Take(pageSize).ToArray(),
            rows.Count > pageSize ? rows[pageSize - 1].Document.Id : null);
    }

    /// <summary>
    /// Lists the captures of one document by artifact id, without their payloads. Every manifest
    /// must deserialize and name the document's drawing; otherwise the call throws corruption. An
    /// unknown document gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RecognitionCaptureCatalogItem>> ListRecognitionCapturesAsync(
        string documentId,
        CancellationToken token
    )
    {
        Id(documentId);
        Ready();
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var document = await Document(connection, transaction, documentId, token).ConfigureAwait(false);
        // An unknown document gives an empty list without querying the artifacts.
        if (document is null)
            return [];
        var items = new List<RecognitionCaptureCatalogItem>();
        await using var command = Command(
            connection,
            transaction,
            "SELECT artifact_id,capture_id,expected_document_revision,manifest_json,stored_at "
                + "FROM recognition_capture_artifacts WHERE document_id=$d ORDER BY artifact_id;",
            ("$d", documentId)
        );
        await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(token).ConfigureAwait(false))
            {
                // The catch turns any decode, parse or validation failure of a row into
                // corruption, while cancellation and SQLite errors pass through unchanged.
                try
                {
                    var artifactId = reader.GetString(0);
                    ArtifactId(artifactId);
                    var revision = reader.GetInt64(2);
                    Revision(revision);
                    var metadataText = reader.GetString(3);
                    // Same 2048 limit as the manifest_json CHECK in CaptureArtifactSchema.
                    if (metadataText.Length > 2048)
                        throw new InvalidDataException("Capture metadata length is invalid.");
                    // A JSON literal null deserializes to null and is treated as bad data as well.
                    var manifest = JsonSerializer.Deserialize<RecognitionCaptureManifest>(metadataText, CaptureJson)
                        ?? throw new JsonException();
                    // The capture_id column must agree with the manifest's CaptureId, and the
                    // manifest must name this document's drawing.
                    if (manifest.CaptureId != reader.GetString(1) || manifest.DrawingIdentity != document.DrawingIdentity)
                        throw new InvalidDataException("Capture index differs.");
                    items.Add(new(
                        artifactId,
                        manifest,
                        revision,
                        DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.None)));
                }
                catch (Exception exception) when (exception is not OperationCanceledException and not SqliteException)
                {
                    throw new LocalStoreCorruptionException("采集摘要无效。", exception);
                }
            }
        }
        // The count is checked only after every row has been decoded, so a bad row is reported
        // before an oversized list. 17 or more captures for one document is corruption.
        if (items.Count > CaptureDocumentLimit)
            throw new LocalStoreCorruptionException("采集摘要超过单材料上限。");
        return items;
    }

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

    public async Task InitializeAsync(CancellationToken token)
    {
        // Fast path without the lock. The second check after WaitAsync stops a caller that waited
        // from redoing setup that another caller finished.
        if (_initialized)
            return;
        await _initialization.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_initialized)
                return;
            // Creates the parent folder so that ReadWriteCreate can make the file inside it.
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
            // A negative user_version or one above 8 is refused, and the file is left untouched.
            if (version is not (>= 0 and <= 8))
                throw new LocalStoreSchemaException("识别库版本不受支持；原文件保留。");
            if (version is 0)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    // Version 0 counts as a new file only when sqlite_master lists no non-internal
                    // objects. Any table, index or view means the file is not overwritten.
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

            // The format is returned only when the meta table has exactly one row. An empty or
            // duplicated meta table yields null, which fails the comparison.
            var format = await Scalar(
                    connection,
                    null,
                    "SELECT CASE WHEN COUNT(*)=1 THEN MIN(format) ELSE NULL END FROM recognition_meta;",
                    token,
                    Array.Empty<(string, object)>()
                )
                .ConfigureAwait(false) as string;
            if (!string.Equals(format, Format, StringComparison.Ordinal))
                throw new LocalStoreSchemaException("识别库格式不匹配；原文件保留。");
            // Expected table counts by version: 4 for the base schema, 5 with capture artifacts, 7
            // with runs and run artifacts, 8 with plans, and 10 with previews and adoptions.
            // Versions 6, 7 and 8 all expect 13, since the last two steps add no tables.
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
            // LIMIT 0 queries read no rows but must still compile against the schema. A missing
            // column raises a SqliteException, which the catch below turns into a schema error.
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
            // Each step runs in its own transaction and then falls through to the next, so a file
            // at version 1 climbs to 8 in a single call. The schema is verified again after each
            // commit, and a failure leaves the file at the last committed version.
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

            if (version == 6)
            {
                await using var transaction = connection.BeginTransaction();
                try
                {
                    // Steps 7 and 8 only raise user_version and add no tables.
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

            // The capture artifact columns are probed only after the migrations, because that
            // table exists only from version 2 on.
            await Execute(
                    connection,
                    null,
                    "SELECT artifact_id,document_id,capture_id,operation_id,client_instance_id,expected_document_revision,manifest_json,payload,stored_at FROM recognition_capture_artifacts LIMIT 0;",
                    token,
                    Array.Empty<(string, object)>()
                )
                .ConfigureAwait(false);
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
            // Set last, so that any failure above makes a later call repeat the whole check.
            _initialized = true;
        }
        catch (SqliteException ex)
        {
            // Only SQLite errors are wrapped here, keeping their error code. Schema exceptions
            // thrown above and cancellation pass through as they are.
            throw new LocalStoreSchemaException("识别库结构无效；原文件保留。 SQLite " + ex.SqliteErrorCode);
        }
        finally
        {
            // Released on every path, including the early return when another caller had already
            // finished.
            _initialization.Release();
        }
    }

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
        // A missing document returns null with no ledger check. A found document is verified
        // before it is returned.
        if (document != null)
            await VerifyDocumentLedger(connection, transaction, document, cancellationToken).ConfigureAwait(false);
        return document;
    }
    /// <summary>
    /// Idempotent create at revision 0. An existing document with the same drawing identity gives
    /// AlreadyApplied; a different identity gives IdentityConflict. Both report the stored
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
        // In Microsoft.Data.Sqlite a non-deferred transaction begins IMMEDIATE and takes the write
        // lock at once. No other writer can create the same document between the existence check
        // and the insert.
        await using var transaction = connection.BeginTransaction();
        var existing = await Document(connection, transaction, documentId, cancellationToken)
            .ConfigureAwait(false);
        if (existing != null)
        {
            await VerifyDocumentLedger(connection, transaction, existing, cancellationToken).ConfigureAwait(false);
            return new(
                existing.DrawingIdentity == drawingIdentity
                    ? RecognitionStoreWriteStatus.AlreadyApplied
                    : RecognitionStoreWriteStatus.IdentityConflict,
                existing.Revision
            );
        }
        // Positional VALUES follow the column order document_id, drawing_identity, revision,
        // created_at. A new document always starts at revision 0.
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
        // A cancellation seen here leaves the insert uncommitted, and disposing the transaction
        // then rolls it back.
        cancellationToken.ThrowIfCancellationRequested();
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new(RecognitionStoreWriteStatus.Written, 0, 0);
    }
}
