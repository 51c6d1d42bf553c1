/*
 * Gives the store tests a catalog file in a folder that is unique to each fixture instance. It
 * opens initialized SqliteLocalStore instances on that file and seeds workspaces through the real
 * CreateWorkspaceHandler. It also builds fixed CAD facts: source snapshots, units derived from
 * them, documents, scopes and layout probe evidence. A fixed timestamp and fixed fingerprints keep
 * stored values comparable between runs. FakeWorker answers translation requests without any
 * outside service, and it records the last request it received.
 */
using System.Security.Cryptography;
using System.Text;
using Pelrenor.Application;
using Pelrenor.Domain;
using Pelrenor.Infrastructure.LocalStore;

namespace Pelrenor.WorkspaceStore.Tests;

/// <summary>
/// A catalog database in a temporary folder and the drawing facts the tests share: sources s1
/// and s2 side by side on one line, s3 far above them.
/// </summary>
internal sealed class WorkspaceFixture : IDisposable
{
    public const string Identity = "drawing-a";
    public const string Instance = "instance-1";
    public const string ProbeVersion = "autocad-2026.v3";
    /// <summary>
    /// Every snapshot, scope and receipt is stamped with this one instant, so values stored and
    /// reloaded compare equal.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
    public static readonly string StyleFingerprint = Sha("style");
    public static readonly string GeometryFingerprint = Sha("geometry");

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. A new Guid per fixture keeps tests that
    /// run in parallel on separate files.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "pelrenor-ws-" + Guid.NewGuid().ToString("N"));

    public WorkspaceFixture() => Options = new LocalStoreOptions(Path.Combine(_directory, "catalog.db"));

    public LocalStoreOptions Options { get; }
    public WorkspaceId WorkspaceId { get; } = WorkspaceId.Parse("ws-1");
    public FakeWorker Worker { get; } = new();
    /// <summary>
    /// These ids match what Unit derives from the source ids, so s1, s2 and s3 become u1, u2 and
    /// u3.
    /// </summary>
    public static UnitId U1 { get; } = UnitId.Parse("u1");
    public static UnitId U2 { get; } = UnitId.Parse("u2");
    public static UnitId U3 { get; } = UnitId.Parse("u3");

    public async Task<SqliteLocalStore> OpenAsync()
    {
        var store = new SqliteLocalStore(Options);
        // Every store handed out here is initialized before it is returned. The backup test does
        // the same for its copy.
        await store.InitializeAsync(default);
        return store;
    }

    public static CadSourceSnapshot Source(int index, string text = "")
    {
        // Empty text becomes "Text " plus the index; for example, Source(2) holds "Text 2". The
        // fingerprint is Sha(text), so passing different text for the same index keeps the id s1
        // but changes the fingerprint.
        text = text.Length == 0 ? "Text " + index : text;
        // Each bounds box is 10 wide and 2.5 high. s1 spans x 0–10 and s2 starts at 10.625, on the
        // same baseline 0.625 past s1's right edge. Any other index sits at y 50, which is 47.5
        // above the top of s1.
        var (x, y) = index switch { 1 => (0d, 0d), 2 => (10.625d, 0d), _ => (0d, 50d) };
        return CadSourceSnapshot.Create(
            SourceId.Parse("s" + index), "A" + index, "DBText", "Model", "Model", "1F", "TEXT", false, true,
            text, text, Sha(text), new CadVector3(x, y, 0), 0, new CadVector3(0, 0, 1),
            new CadBounds3(new CadVector3(x, y, 0), new CadVector3(x + 10, y + 2.5, 0)),
            new CadTextStyleSnapshot("Standard", 2.5, 1, "7", "left"), null, [], Now);
    }

    /// <summary>
    /// [1..] drops only the first character of the source id, so "s3" gives "u3". This relies on
    /// the one-letter "s" prefix that Source builds.
    /// </summary>
    public static TranslationUnit Unit(CadSourceSnapshot source) =>
        TranslationUnit.Create(UnitId.Parse("u" + source.Id.Value[1..]), source.Id, source.NormalizedText, source.SourceFingerprint);

    public static CadLayoutDocument Document(params CadSourceSnapshot[] sources) =>
        CadLayoutDocument.Create(Identity, Instance, sources, 0, Now);

    public OperationScope Scope(string id, WorkspaceRevision revision, params UnitId[] units) =>
        OperationScope.Create(ScopeId.Parse(id), WorkspaceId, revision, units, ScopeOrigin.Selection, Now);

    public async Task<SqliteLocalStore> CreateAsync(params int[] sources)
    {
        var store = await OpenAsync();
        // With no arguments, sources 1 and 2 are seeded. CreateAsync(1) seeds s1 alone.
        var snapshots = (sources.Length == 0 ? [1, 2] : sources).Select(index => Source(index)).ToArray();
        // Seeding goes through the real create handler, so every test starts from the workspace at
        // revision 1, as the tests assume.
        var created = await new CreateWorkspaceHandler(store).HandleAsync(
            new CreateWorkspaceCommand(WorkspaceId, Document(snapshots), snapshots.Select(Unit).ToArray()), default);
        Assert.True(created.IsSuccess);
        return store;
    }

    public async Task<TranslateScopeResult> TranslateAsync(
        SqliteLocalStore store, WorkspaceRevision revision, string operationId, params UnitId[] units)
    {
        // The same store instance fills both store parameters of the handler, so ledger entries
        // and workspace commits land in one file.
        var result = await new TranslateScopeHandler(store, store, Worker).HandleAsync(
            new TranslateScopeCommand(OperationId.Parse(operationId), Scope("scope-" + operationId, revision, units), "en"),
            default);
        // The error code is passed as the assertion message, so a failed translation shows its
        // reason.
        Assert.True(result.IsSuccess, result.Error?.Code);
        return result.Value!;
    }

    /// <summary>
    /// Measures every layout candidate at its source's bounds; candidates failing fits get a
    /// bounded cell too small for them.
    /// </summary>
    public static CadLayoutProbeSet Probes(CadLayoutCandidateSet set, Func<CadLayoutCandidate, bool> fits)
    {
        var bounds = set.Source.Bounds;
        // The cell is 1 by 1 at the source's lower-left corner, smaller than the 10 by 2.5
        // measured bounds. Evidence that names this cell therefore cannot hold the text.
        var cell = new CadBounds3(bounds.Min, new CadVector3(bounds.Min.X + 1, bounds.Min.Y + 1, 0));
        // Every probe repeats the set's version, instance and fingerprints and measures at the
        // source bounds. Candidates that pass fits get evidence with no cell. The others get
        // "enclosing_rectangular_cell" evidence with the small cell and the id "cell-1".
        return new CadLayoutProbeSet(
            set.Unit.Id, set.TranslationCandidate.Id, ProbeVersion, Instance, set.Source.SourceFingerprint,
            StyleFingerprint, GeometryFingerprint,
            set.Candidates.Select(candidate => CadLayoutProbeResult.Create(
                ProbeVersion, Instance, set.Source.SourceFingerprint, StyleFingerprint, GeometryFingerprint,
                candidate.CandidateHash, true, new CadNativeTextMeasurement(bounds, 1, 10, 2.5),
                fits(candidate)
                    ? CadLayoutFitEvidence.Create("source_text_local.v1", bounds, "owner_unbounded", null, 0, [])
                    : CadLayoutFitEvidence.Create("source_text_local.v1", bounds, "enclosing_rectangular_cell", cell, 0, ["cell-1"]),
                [], Now)).ToArray());
    }

    /// <summary>
    /// Gives 64 lowercase hex characters of SHA-256 over the UTF-8 bytes.
    /// </summary>
    public static string Sha(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public void Dispose()
    {
        try
        {
            // The delete is recursive, so it also removes the catalog and any backup placed beside
            // it.
            Directory.Delete(_directory, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// Translation worker double: answers "EN " + source text per unit unless Respond says otherwise.
/// </summary>
internal sealed class FakeWorker : ITranslationWorkerClient
{
    /// <summary>
    /// Tests set Respond to return their own result or to throw, which simulates worker failure or
    /// cancellation.
    /// </summary>
    public Func<TranslationWorkerRequest, TranslationWorkerResult>? Respond { get; set; }
    public TranslationWorkerRequest? LastRequest { get; private set; }

    public Task<TranslationWorkerResult> TranslateAsync(TranslationWorkerRequest request, CancellationToken cancellationToken)
    {
        // The request is kept so tests can check which units were sent, and in what order.
        LastRequest = request;
        // The default answer is Passed, with one candidate per requested unit whose text is "EN "
        // plus the source text; for example, "Text 1" becomes "EN Text 1". Each candidate has a
        // score of 0.9, and the metrics counts equal the number of units.
        return Task.FromResult(Respond?.Invoke(request) ?? new TranslationWorkerResult(
            TranslationWorkerOutcome.Passed,
            request.Units.Select(unit => new TranslationWorkerCandidate(
                unit.UnitId, unit.SourceFingerprint, "EN " + unit.SourceText, "deepseek", 0.9, [])).ToArray(),
            null,
            new TranslationWorkerMetrics(20, 10, request.Units.Count, request.Units.Count, 30, 30)));
    }
}
