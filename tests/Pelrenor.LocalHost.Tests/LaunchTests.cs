using System.Diagnostics;
using System.Text.Json;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// The client's auto-launch: with no host listening it finds &lt;root&gt;/host/host-manifest.json
/// from a caller in &lt;root&gt;/desktop, checks the executable's hash, starts it and meets the host
/// once its pipe is up. The launched executable is a script that runs this build's host with
/// development arguments, so the test owns the process and its endpoint.
/// </summary>
public sealed class LaunchTests
{
    [Fact]
    public async Task Client_starts_the_host_named_by_the_launch_manifest()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        await using var host = HostRun.Create();
        var hostDirectory = Directory.CreateDirectory(Path.Combine(host.Directory, "install", "host")).FullName;
        var pidFile = Path.Combine(host.Directory, "host.pid");
        var launcher = Path.Combine(hostDirectory, "launch-host");
        File.WriteAllText(launcher, $"#!/bin/sh\necho $$ > '{pidFile}'\nexec '{Path.Combine(AppContext.BaseDirectory, "Pelrenor.LocalHost")}' --development-store-path '{host.Options.Store.DatabasePath}' --development-endpoint-suffix {host.Suffix}\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(hostDirectory, LocalRuntimeLocator.HostManifestFileName), JsonSerializer.Serialize(new
        {
            schema_version = 1,
            executable_path = "launch-host",
            sha256 = HostRun.Sha256File(launcher),
            expected_host_build = LocalHostBuild.Current
        }));

        var options = LocalClientOptions.ForCurrentUser();
        options.PipeName = host.PipeName;
        options.LaunchRetryCount = 100;
        options.LaunchManifest = LocalRuntimeLocator.ResolveManifest(null!, Path.Combine(host.Directory, "install", "desktop", "Caller.dll"));
        try
        {
            var hello = await new LocalClient(options).ConnectAsync(CancellationToken.None);
            Assert.Equal(LocalHostBuild.Current, hello.HostBuild);
        }
        finally
        {
            if (File.Exists(pidFile))
            {
                using var launched = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim()));
                using (var interrupt = Process.Start("kill", ["-INT", launched.Id.ToString()]))
                {
                    await interrupt.WaitForExitAsync();
                }

                await launched.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            }
        }
    }
}
