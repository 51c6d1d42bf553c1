/*
 * Checks that cancel_operation ends a translation that is blocked on its provider call. A loopback
 * listener accepts the connection but never replies. The provider origin variable points the
 * in-process host at that listener, so the translation stays running until the cancel arrives.
 */
using System.Net;
using System.Net.Sockets;
using Pelrenor.Client.Local;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// cancel_operation reaches a translation in flight: the provider (a local endpoint that never
/// answers) is abandoned, the client hears canceled and the ledger records it.
/// </summary>
public sealed class CancellationTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Cancel_operation_stops_a_running_translation()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // Accept starts before the translation so the test can wait until the host has connected,
        // which shows the request is in flight.
        var accepted = silent.AcceptTcpClientAsync();
        // Environment variables are process-wide, so the old value is restored in finally.
        var previous = Environment.GetEnvironmentVariable("PELRENOR_DEV_PROVIDER_ORIGIN");
        Environment.SetEnvironmentVariable("PELRENOR_DEV_PROVIDER_ORIGIN", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        try
        {
            await using var host = HostRun.Create();
            var client = await host.StartAsync();
            await client.SetCredentialAsync("deepseek.api_key", "sk-local", Ct);
            await Samples.UseProviderAsync(client, "deepseek", "deepseek-flash");
            var created = await client.CreateWorkspaceAsync("operation_create", "ws-c", Samples.Drawing("instance-c"), Ct);
            // Before the operation exists, cancel reports false.
            Assert.False(await client.CancelAsync("operation_slow", "ws-c", 0, "user", Ct));

            var translation = client.TranslateScopeAsync("operation_slow", "ws-c", created.Revision, Samples.Translate(), null, Ct);
            using var held = await accepted.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal("running", (await client.GetStatusAsync("operation_slow", "ws-c", 0, Ct)).Status);
            // The cancel is sent through a separate client, not the one awaiting the translation.
            Assert.True(await host.Client().CancelAsync("operation_slow", "ws-c", 0, "user", Ct));
            var canceled = await Assert.ThrowsAsync<LocalOperationCanceledException>(() => translation.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Equal("operation_slow", canceled.OperationId);
            Assert.Equal("canceled", (await client.GetStatusAsync("operation_slow", "ws-c", 0, Ct)).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELRENOR_DEV_PROVIDER_ORIGIN", previous);
        }
    }
}
