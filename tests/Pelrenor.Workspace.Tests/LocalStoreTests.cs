/*
 * Tests three store jobs against one SQLite catalog file: an integrity check and a backup whose
 * copy opens on its own, recovery of ledger entries still marked running, and refusal of commits
 * whose expected revision is no longer current. Each test seeds its workspace through the fixture.
 * Reopening the same file with OpenAsync stands in for a new process, so only what was written to
 * disk carries over.
 */
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.WorkspaceStore.Tests;

/// <summary>
/// Store jobs the host relies on at start and on every commit.
/// </summary>
public sealed class LocalStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own temporary
    /// folder and catalog, and Dispose deletes it afterwards.
    /// </summary>
    private readonly WorkspaceFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public async Task IntegrityCheckAndBackup_ReportASoundFile()
    {
        var store = await _fixture.CreateAsync(1);
        // The store reports the string "ok" for a sound file. Any other text would fail the
        // assertion.
        Assert.Equal("ok", await store.CheckIntegrityAsync(default));

        // The backup goes in the same temporary folder as the catalog, so the fixture's recursive
        // delete removes it as well.
        var backupPath = Path.Combine(Path.GetDirectoryName(store.DatabasePath)!, "backup.db");
        await store.BackupToAsync(backupPath, default);
        // A separate store opened on the backup path shows the copy is usable without the
        // original. CreateAsync(1) seeded only s1, so exactly one unit must come back.
        var copy = new Pelrenor.Infrastructure.LocalStore.SqliteLocalStore(
            new Pelrenor.Infrastructure.LocalStore.LocalStoreOptions(backupPath));
        await copy.InitializeAsync(default);
        Assert.Single((await copy.LoadAsync(_fixture.WorkspaceId, default))!.Units);
    }

    [Fact]
    public async Task InterruptRunning_MarksOperationsLeftRunningByAnEarlierProcess()
    {
        var store = await _fixture.CreateAsync(1);
        var entry = OperationLedgerEntry.Start(
            OperationId.Parse("op-running"),
            _fixture.Scope("scope-running", WorkspaceRevision.From(1), WorkspaceFixture.U1),
            "en",
            WorkspaceFixture.Now);
        Assert.Equal(OperationStartStatus.Accepted, (await store.TryStartRunningOperationAsync(entry, default)).Status);
        // Starting the same operation id a second time reports a duplicate and does not add a
        // second running entry.
        Assert.Equal(OperationStartStatus.DuplicateOperation, (await store.TryStartRunningOperationAsync(entry, default)).Status);

        // The entry is still running in the file when a fresh store instance opens it, as if the
        // earlier process had stopped mid-run.
        var restarted = await _fixture.OpenAsync();
        Assert.Equal(1, await restarted.InterruptRunningAsync(WorkspaceFixture.Now, default));
        // The second call finds nothing left running and returns 0, so repeating it at each start
        // does no harm.
        Assert.Equal(0, await restarted.InterruptRunningAsync(WorkspaceFixture.Now, default));
        var interrupted = await restarted.GetOperationAsync(entry.OperationId, default);
        Assert.Equal(OperationExecutionStatus.Interrupted, interrupted!.Status);
        // Once an entry is interrupted, a late failure report is refused with false and does not
        // overwrite that final status.
        Assert.False(await restarted.FailOperationAsync(entry.OperationId, "late", WorkspaceFixture.Now, default));
    }

    [Fact]
    public async Task Commits_AreRefusedWhenAnotherWriterMovedTheRevision()
    {
        // Both edits below are built from this one snapshot at revision 1, as two writers would
        // do.
        var store = await _fixture.CreateAsync(1);
        var loaded = (await store.LoadAsync(_fixture.WorkspaceId, default))!;
        var scope = _fixture.Scope("scope-a", loaded.Revision, WorkspaceFixture.U1);
        var first = loaded.SetProtection(OperationId.Parse("op-a"), scope,
            [new ProtectionSelection(WorkspaceFixture.U1, ProtectionPolicy.ManualLocked)], WorkspaceFixture.Now);
        var second = loaded.SetProtection(OperationId.Parse("op-b"), scope,
            [new ProtectionSelection(WorkspaceFixture.U1, ProtectionPolicy.None)], WorkspaceFixture.Now);

        // The first commit expects revision 1, which matches, so it commits and moves the
        // workspace to revision 2.
        Assert.Equal(WorkspaceStoreWriteStatus.Committed,
            (await store.CommitReviewIfRevisionAsync(OperationId.Parse("op-a"), first, loaded.Revision, default)).Status);
        // The second commit still expects revision 1. It is refused, and the result carries the
        // current revision, 2.
        var conflict = await store.CommitReviewIfRevisionAsync(OperationId.Parse("op-b"), second, loaded.Revision, default);
        Assert.Equal((WorkspaceStoreWriteStatus.RevisionConflict, 2L), (conflict.Status, conflict.CurrentRevision!.Value.Value));

        // The attach of s3 is also built from the stale snapshot, so the CAD scope commit applies
        // the same revision check.
        var sources = new[] { WorkspaceFixture.Source(3) };
        var attached = loaded.AttachCadScope(WorkspaceFixture.Document(sources), sources.Select(WorkspaceFixture.Unit).ToArray());
        var scopeConflict = await store.CommitCadScopeAsync(
            attached, loaded.Revision, WorkspaceFixture.Document(sources), sources.Select(WorkspaceFixture.Unit).ToArray(), default);
        Assert.Equal(WorkspaceStoreWriteStatus.RevisionConflict, scopeConflict.Status);
        // The stored protection is still the first commit's ManualLocked, so neither refused write
        // changed anything.
        Assert.Equal(ProtectionPolicy.ManualLocked,
            (await store.LoadAsync(_fixture.WorkspaceId, default))!.ReviewStates.Single().Protection);
    }
}
