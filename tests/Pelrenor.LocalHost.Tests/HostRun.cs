/*
 * Runs one development host inside the test process, with its own temporary folder and pipe, and
 * hands out clients for it. Create picks a random folder and a 12-character endpoint suffix.
 * StartAsync launches the host on a thread-pool task and polls until a client connects. StopAsync
 * cancels the host's token and awaits its exit code, and DisposeAsync stops a running host and
 * removes the folder. PipeName derives the pipe from the user name, "development" and the suffix.
 */
using System.Security.Cryptography;
using System.Text;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Infrastructure.LocalStore;
using Pelrenor.LocalHost;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// One development host run in this process (LocalHostProgram.RunAsync with development options)
/// on a temporary folder and its own endpoint, and Pelrenor.Client.Local clients for it.
/// </summary>
internal sealed class HostRun : IAsyncDisposable
{
    /// <summary>
    /// A new source is made on each StartAsync, so StopAsync cancels the latest run.
    /// </summary>
    private CancellationTokenSource _stop = new();

    private HostRun(string directory, string suffix)
    {
        Directory = directory;
        Suffix = suffix;
        Options = LocalHostRuntimeOptions.ForDevelopment(new LocalStoreOptions(Path.Combine(directory, "catalog.db")), suffix, allowFixtureProvider: true);
    }

    public string Directory { get; }

    public string Suffix { get; }

    public LocalHostRuntimeOptions Options { get; }

    /// <summary>
    /// Starts as a completed task returning 0, so StopAsync and DisposeAsync work even before
    /// StartAsync.
    /// </summary>
    public Task<int> Run { get; private set; } = Task.FromResult(0);

    public string PipeName => LocalEndpointNames.FromSid(Environment.UserName + "|development|" + Suffix).PipeName;

    public static HostRun Create()
    {
        var directory = Path.Combine(Path.GetTempPath(), "pelrenor-host-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(directory);
        return new HostRun(directory, Guid.NewGuid().ToString("N")[..12]);
    }

    /// <summary>
    /// Starts the host and waits until its pipe answers hello.
    /// </summary>
    public async Task<LocalClient> StartAsync()
    {
        _stop = new CancellationTokenSource();
        var stop = _stop.Token;
        Run = Task.Run(() => LocalHostProgram.RunAsync(Options, stop));
        var client = Client();
        // While the host runs, the loop retries up to 100 times at 100 ms. Once Run has finished,
        // the failure is reported with its exit code. After 100 failed attempts with the host
        // still running, neither filter matches and the LocalClientException propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await client.ConnectAsync(CancellationToken.None);
                return client;
            }
            catch (LocalClientException) when (attempt < 100 && !Run.IsCompleted)
            {
                await Task.Delay(100);
            }
            catch (LocalClientException) when (Run.IsCompleted)
            {
                // Awaiting the finished Run yields its exit code, or rethrows if the host faulted.
                throw new InvalidOperationException($"Host ended with exit code {await Run}.");
            }
        }
    }

    public LocalClient Client(string? clientBuild = null)
    {
        var options = LocalClientOptions.ForCurrentUser();
        options.PipeName = PipeName;
        // LaunchRetryCount 0 makes connection failures surface at once, so the retrying is left to
        // StartAsync's loop.
        options.LaunchRetryCount = 0;
        options.ConnectTimeout = TimeSpan.FromSeconds(2);
        if (clientBuild is not null)
        {
            options.ClientBuild = clientBuild;
        }

        return new LocalClient(options);
    }

    /// <summary>
    /// Stops the host as Ctrl+C does and returns its exit code.
    /// </summary>
    public async Task<int> StopAsync()
    {
        _stop.Cancel();
        // The 30-second bound makes a host that ignores cancellation fail the test instead of
        // hanging it.
        return await Run.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async ValueTask DisposeAsync()
    {
        if (!Run.IsCompleted)
        {
            await StopAsync();
        }

        try
        {
            // An IOException is ignored so that a failed cleanup does not fail the test.
            System.IO.Directory.Delete(Directory, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Lowercase hex, the form these tests compare against hashes the host reports.
    /// </summary>
    public static string Sha256File(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    public static string Sha(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
