/*
 * Exercises the host's settings, credential, knowledge and backup commands through a LocalClient,
 * with a fresh in-process host for each test. The first test walks the revision checks: each write
 * passes the revision the caller last saw, a repeated write is accepted but reports no change, and
 * a stale revision is refused with the current one. The second imports a glossary and freezes it
 * into a snapshot. It checks that a translation given that snapshot takes its term from the
 * glossary, then makes a backup and compares its recorded hash with the file on disk.
 */
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// The host's own data commands through the client: settings with their revision, provider
/// verification, credentials, knowledge import and snapshots (used by a translation), backups.
/// </summary>
public sealed class DataTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Settings_credentials_and_provider_verification_follow_their_revisions()
    {
        await using var host = HostRun.Create();
        var client = await host.StartAsync();
        var initial = await client.GetSettingsAsync(Ct);
        // A fresh store starts at revision 0 with no provider chosen.
        Assert.Equal((0L, "unconfigured"), (initial.Revision, initial.Settings.ProviderId));
        initial.Settings.ProviderId = "fixture";
        // Writing with expected revision 0 moves the settings to revision 1.
        var updated = await client.UpdateSettingsAsync(initial.Settings, 0, Ct);
        Assert.Equal((1L, true), (updated.Revision, updated.Changed));
        // The same settings at revision 1 are accepted with Changed false, and the revision stays
        // 1, as the conflict below shows.
        Assert.False((await client.UpdateSettingsAsync(initial.Settings, 1, Ct)).Changed);
        // Expected revision 0 is now stale, and the error carries the current revision, 1.
        var conflict = await Assert.ThrowsAsync<LocalRemoteException>(() => client.UpdateSettingsAsync(initial.Settings, 0, Ct));
        Assert.Equal(("settings.revision_conflict", (long?)1), (conflict.Code, conflict.CurrentRevision));
        // A request timeout of 1 second is refused as request.invalid.
        initial.Settings.RequestTimeoutSeconds = 1;
        Assert.Equal("request.invalid", (await Assert.ThrowsAsync<LocalRemoteException>(() => client.UpdateSettingsAsync(initial.Settings, 1, Ct))).Code);

        // With no provider named, verification uses the configured one, fixture.
        var fixture = await client.VerifyProviderAsync(new VerifyProviderRequestDto(), Ct);
        Assert.Equal(("fixture", true), (fixture.ProviderId, fixture.Verified));
        var deepseek = await client.VerifyProviderAsync(new VerifyProviderRequestDto { ProviderId = "deepseek", ModelId = "deepseek-flash" }, Ct);
        // A missing credential is reported in the result rather than thrown.
        Assert.Equal((false, "provider.credential_missing"), (deepseek.Verified, deepseek.ErrorCode));

        var set = await client.SetCredentialAsync("deepseek.api_key", "sk-local", Ct);
        // Credentials keep their own revision, which is 1 after the first set.
        Assert.Equal((true, true, 1L), (set.Exists, set.Changed, set.Revision));
        Assert.False((await client.SetCredentialAsync("deepseek.api_key", "sk-local", Ct)).Changed);
        Assert.True((await client.HasCredentialAsync("deepseek.api_key", Ct)).Exists);
        // Delete returns the state after deleting, so Exists is false, and the revision moves on
        // to 2.
        Assert.False((await client.DeleteCredentialAsync("deepseek.api_key", Ct)).Exists);
        Assert.Equal((false, 2L), ((await client.HasCredentialAsync("deepseek.api_key", Ct)).Exists, (await client.HasCredentialAsync("deepseek.api_key", Ct)).Revision));
        // A name such as "Bad Name" is refused as request.invalid.
        Assert.Equal("request.invalid", (await Assert.ThrowsAsync<LocalRemoteException>(() => client.SetCredentialAsync("Bad Name", "x", Ct))).Code);
        // Reading as Latin-1 maps every byte to one character, so the check would find the value
        // if it were stored as plain ASCII bytes.
        Assert.DoesNotContain("sk-local", File.ReadAllText(Path.Combine(host.Directory, "credentials.dat"), System.Text.Encoding.Latin1));
    }

    [Fact]
    public async Task Knowledge_snapshot_reaches_the_worker_and_backups_list_what_was_made()
    {
        await using var host = HostRun.Create();
        var client = await host.StartAsync();
        await Samples.UseProviderAsync(client, "fixture", "core-console");
        var glossary = Path.Combine(host.Directory, "terms.csv");
        // A glossary CSV with a header row and one term pair.
        File.WriteAllText(glossary, "source_text,target_text\n楼层,Floor\n");
        var imported = await client.ImportKnowledgeAsync(new ImportKnowledgeRequestDto { SourcePath = glossary, Kind = KnowledgeAssetKinds.Glossary, Domain = "cad" }, Ct);
        Assert.True(imported.Imported);
        // Importing the same file again reports Imported false, and the listing below still holds
        // a single asset.
        Assert.False((await client.ImportKnowledgeAsync(new ImportKnowledgeRequestDto { SourcePath = glossary, Kind = KnowledgeAssetKinds.Glossary, Domain = "cad" }, Ct)).Imported);
        Assert.Equal(imported.Asset.AssetId, Assert.Single((await client.ListKnowledgeAsync(new ListKnowledgeRequestDto { Kind = KnowledgeAssetKinds.Glossary }, Ct)).Assets).AssetId);
        // The asset is listed only under its own kind.
        Assert.Empty((await client.ListKnowledgeAsync(new ListKnowledgeRequestDto { Kind = KnowledgeAssetKinds.ContextMemory }, Ct)).Assets);
        Assert.Equal("knowledge.not_found", (await Assert.ThrowsAsync<LocalRemoteException>(() =>
            client.ImportKnowledgeAsync(new ImportKnowledgeRequestDto { SourcePath = glossary + ".missing", Kind = KnowledgeAssetKinds.Glossary, Domain = "cad" }, Ct))).Code);
        // The snapshot fixes the chosen assets for later translations, and its id carries the
        // snapshot_ prefix.
        var snapshot = await client.CreateKnowledgeSnapshotAsync(new CreateKnowledgeSnapshotRequestDto { AssetIds = [imported.Asset.AssetId] }, Ct);
        Assert.StartsWith("snapshot_", snapshot.SnapshotId);

        // The drawing contains the glossary's source term, so the translation can match it
        // exactly.
        var created = await client.CreateWorkspaceAsync("operation_create", "ws-k", Samples.Drawing("instance-k", "楼层"), Ct);
        var translated = await client.TranslateScopeAsync("operation_translate", "ws-k", created.Revision, Samples.Translate(snapshot.SnapshotId), null, Ct);
        var candidate = Assert.Single(translated.Candidates);
        // The single candidate comes from the exact glossary match.
        Assert.Equal(("Floor", "glossary_exact"), (candidate.TargetText, candidate.Source));
        // A snapshot-form id that was never created is knowledge.not_found, while a string outside
        // that form is refused as local_data.invalid.
        Assert.Equal("knowledge.not_found", (await Assert.ThrowsAsync<LocalRemoteException>(() =>
            client.TranslateScopeAsync("operation_missing", "ws-k", translated.Revision, Samples.Translate("snapshot_000000000000000000000000"), null, Ct))).Code);
        Assert.Equal("local_data.invalid", (await Assert.ThrowsAsync<LocalRemoteException>(() =>
            client.TranslateScopeAsync("operation_bad", "ws-k", translated.Revision, Samples.Translate("not-a-snapshot"), null, Ct))).Code);

        var backup = (await client.CreateBackupAsync(Ct)).Backup;
        Assert.True(backup.DatabaseSizeBytes > 0);
        // The recorded hash must equal the SHA-256 of the catalog.db copy under backups/<id>.
        Assert.Equal(HostRun.Sha256File(Path.Combine(host.Directory, "backups", backup.BackupId, "catalog.db")), backup.DatabaseSha256);
        Assert.Equal(backup.BackupId, Assert.Single((await client.ListBackupsAsync(Ct)).Backups).BackupId);
    }
}
