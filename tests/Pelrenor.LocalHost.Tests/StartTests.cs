/*
 * Runs the host's entry point and checks its exit codes: 2 for two refused argument forms, 3 while
 * another host serves the same options, 0 on a stop, and 4 when the catalog fails its integrity
 * check. The second test opens the SQLite store directly between two host runs. It leaves an
 * operation in its running state and checks that the next start reports it as interrupted. It then
 * damages the catalog's schema so the following start ends with 4.
 */
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Client.Local;
using Pelrenor.Domain;
using Pelrenor.Infrastructure.LocalStore;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// The host's start as Program.cs runs it: argument forms, one host per endpoint, operations left
/// running by a previous process, a damaged catalog, and a clean stop on Ctrl+C.
/// </summary>
public sealed class StartTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Host_starts_refuses_a_second_instance_and_stops_on_cancel()
    {
        // Both argument forms are refused with exit code 2 without a HostRun, so no endpoint or
        // store is needed for these two calls.
        Assert.Equal(2, await LocalHostProgram.RunAsync(["--development-store-path", "x.db"]));
        Assert.Equal(2, await LocalHostProgram.RunAsync(["--development-store-path", "x.db", "--development-endpoint-suffix", "a", "--fixture"]));
        await using var host = HostRun.Create();
        var client = await host.StartAsync();
        var hello = await client.ConnectAsync(Ct);
        Assert.StartsWith("host_", hello.HostInstanceId);
        // A second run with the very same options, and so the same endpoint and store, returns 3
        // while the first host still serves.
        Assert.Equal(3, await LocalHostProgram.RunAsync(host.Options, Ct));
        Assert.Equal(0, await host.StopAsync());
        // Once StopAsync has returned 0, the client that connected earlier can no longer reach the
        // endpoint.
        await Assert.ThrowsAsync<LocalClientException>(() => client.ConnectAsync(Ct));
    }

    [Fact]
    public async Task Restart_marks_left_running_operations_interrupted_and_a_damaged_catalog_stops_with_4()
    {
        await using var host = HostRun.Create();
        var client = await host.StartAsync();
        await client.CreateWorkspaceAsync("operation_create", "ws-r", Samples.Drawing("instance-r"), Ct);
        Assert.Equal(0, await host.StopAsync());

        // No host is running here, so the entry accepted below stays in its running state with no
        // process left to finish it.
        var store = new SqliteLocalStore(host.Options.Store);
        await store.InitializeAsync(Ct);
        var scope = OperationScope.Create(ScopeId.Parse("scope-r"), WorkspaceId.Parse("ws-r"), WorkspaceRevision.From(1), [UnitId.Parse("unit-1")], ScopeOrigin.Selection, DateTimeOffset.UtcNow);
        var started = await store.TryStartRunningOperationAsync(OperationLedgerEntry.Start(OperationId.Parse("operation_left"), scope, "en", DateTimeOffset.UtcNow), Ct);
        Assert.Equal(OperationStartStatus.Accepted, started.Status);

        client = await host.StartAsync();
        // The restarted host turns the left-running entry into "interrupted", and the ordinary
        // status call reports it.
        Assert.Equal("interrupted", (await client.GetStatusAsync("operation_left", "ws-r", 0, Ct)).Status);
        Assert.Equal(0, await host.StopAsync());

        // Two indexes swap their root pages: the file still opens, but the integrity check fails.
        await using (var connection = new SqliteConnection($"Data Source={host.Options.Store.DatabasePath};Pooling=False"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // writable_schema lets the UPDATE rewrite sqlite_master. The first operations index by
            // name is given the workspaces table's root page.
            command.CommandText = """
                PRAGMA writable_schema=ON;
                UPDATE sqlite_master SET rootpage = (SELECT rootpage FROM sqlite_master WHERE type = 'table' AND name = 'workspaces')
                WHERE name = (SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = 'operations' ORDER BY name LIMIT 1);
                """;
            await command.ExecuteNonQueryAsync();
        }

        // The same options that started cleanly a moment ago now end with 4, so only the damaged
        // catalog accounts for the code.
        Assert.Equal(4, await LocalHostProgram.RunAsync(host.Options, Ct));
    }
}
