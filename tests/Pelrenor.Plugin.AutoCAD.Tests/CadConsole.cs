/*
 * Builds, in a temporary folder, the install layout the plug-in expects. It copies the plug-in's
 * build output, the internal config and a host manifest holding the host executable's hash and
 * product version. It then starts a development LocalHost there with the fixture provider on a
 * pipe of its own. The constructor blocks until that pipe answers. Run then starts accoreconsole
 * with the plug-in or a script, pointed at that pipe and at a fresh user data folder per call.
 * Dispose kills the host and deletes the folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.Tests;

/// <summary>
/// xUnit creates one CadConsole for every test class in the "cad" collection and disposes it after
/// the last, so these tests share one host and one temporary root.
/// </summary>
[CollectionDefinition("cad")]
public sealed class CadCollection : ICollectionFixture<CadConsole>;

/// <summary>
/// The plug-in laid out as installed (local-output/build/install with plugins/autocad-2026,
/// host/host-manifest.json and configs/pelrenor.internal.json) in a temporary folder, a development
/// LocalHost with the fixture provider on an endpoint of its own, and the stand-in accoreconsole
/// that loads the plug-in and runs its commands.
/// </summary>
public sealed class CadConsole : IDisposable
{
    private static readonly string Repo = FindRepo();
    /// <summary>
    /// The parent of the test output folder is the build configuration. For example, a base folder
    /// of bin/Debug/net10.0-windows gives "Debug", so Output reads the other projects' builds of
    /// the same configuration.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    private readonly Process _host;
    /// <summary>
    /// Counter for NewPath, raised with Interlocked so parallel callers still get distinct run
    /// folders.
    /// </summary>
    private int _runs;

    public CadConsole()
    {
        Root = Directory.CreateTempSubdirectory("pelrenor-cad-").FullName;
        Install = Path.Combine(Root, "local-output", "build", "install");
        // The plug-in's whole build output, subfolders included, goes into plugins/autocad-2026,
        // the folder that Plugin points into.
        Copy(Output("Pelrenor.Plugin.AutoCAD", "net10.0-windows"), Path.GetDirectoryName(Plugin)!);
        Directory.CreateDirectory(Path.Combine(Install, "configs"));
        File.Copy(Path.Combine(Repo, "Pelrenor.Plugin.AutoCAD", "configs", "pelrenor.internal.json"), Path.Combine(Install, "configs", "pelrenor.internal.json"));
        var host = Path.Combine(Output("Pelrenor.LocalHost", "net10.0"), "Pelrenor.LocalHost");
        Directory.CreateDirectory(Path.Combine(Install, "host"));
        // The manifest records the host's path, its SHA-256 in lowercase hex and the product
        // version of its .dll. Rebuilding the host after this point would leave the hash stale.
        File.WriteAllText(Path.Combine(Install, "host", "host-manifest.json"), JsonSerializer.Serialize(new
        {
            schema_version = 1,
            executable_path = host,
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(host))).ToLowerInvariant(),
            expected_host_build = FileVersionInfo.GetVersionInfo(host + ".dll").ProductVersion
        }));
        // A new GUID suffix per fixture keeps this host's endpoint apart from any other
        // development host of the same user.
        EndpointSuffix = Guid.NewGuid().ToString("N");
        // The pipe name comes from the user name, the "development" marker and the suffix.
        // WaitForHost and every Run use this name to reach the host started below.
        PipeName = LocalEndpointNames.FromSid(Environment.UserName + "|development|" + EndpointSuffix).PipeName;
        Directory.CreateDirectory(Path.Combine(Root, "host"));
        // Both output streams are redirected but never read.
        _host = Process.Start(new ProcessStartInfo(host)
        {
            ArgumentList = { "--development-store-path", Path.Combine(Root, "host", "catalog.db"), "--development-endpoint-suffix", EndpointSuffix, "--development-allow-fixture-provider" },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        WaitForHost();
    }

    public string Root { get; }
    public string Install { get; }
    public string EndpointSuffix { get; }
    public string PipeName { get; }
    public string Plugin => Path.Combine(Install, "plugins", "autocad-2026", "Pelrenor.Plugin.AutoCAD.dll");
    public static string ConsolePath => Path.Combine(Output(Path.Combine("stubs", "AutoCAD", "accoreconsole"), "net10.0-windows"), "accoreconsole");

    /// <summary>A fresh path under the temporary root (the folder exists).</summary>
    public string NewPath(string name)
    {
        // The first call gives run1, the next run2, and so on; each folder is created before its
        // path is returned.
        var folder = Path.Combine(Root, "run" + Interlocked.Increment(ref _runs));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    public string CopyTestData(string name, string? destination = null)
    {
        // Without a destination the file goes to a fresh run folder under its own name. An
        // existing destination file makes File.Copy throw.
        destination ??= NewPath(name);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "TestData", name), destination);
        return destination;
    }

    /// <summary>
    /// Opens the drawing in accoreconsole with the plug-in loaded, runs the commands (or else the
    /// script, which loads the plug-in itself) and ends at the end of input. The user data folder
    /// (logs, update cache) is appData, by default a new one.
    /// </summary>
    public (string Output, string AppData) Run(string drawing, Dictionary<string, string> environment, string[] commands, string? appData = null, string? script = null)
    {
        appData ??= NewPath("appdata");
        Directory.CreateDirectory(appData);
        var start = new ProcessStartInfo(ConsolePath)
        {
            ArgumentList = { "/i", drawing, script is null ? "/ld" : "/s", script ?? Plugin },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(drawing)!
        };
        foreach (var command in commands)
        {
            start.ArgumentList.Add("/c");
            start.ArgumentList.Add(command);
        }
        // Both variables point at appData, so logs and caches land in the given folder on either
        // platform's lookup.
        start.Environment["XDG_DATA_HOME"] = appData;
        start.Environment["LOCALAPPDATA"] = appData;
        start.Environment["PELRENOR_DEV_LOCALHOST_PIPE"] = PipeName;
        // The caller's variables are applied last and can override the three set above.
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Closing input at once means the console reaches end of input after its commands and
        // exits.
        process.StandardInput.Close();
        // Error is read asynchronously while output is read to its end. This way neither pipe can
        // fill up and stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // A console still running after 120 seconds fails the test instead of hanging it.
        Assert.True(process.WaitForExit(120_000), "accoreconsole did not end");
        return (output + error.Result, appData);
    }

    /// <summary>
    /// Joins every pelrenor-*.log under appData/Pelrenor/logs. If that logs folder is missing,
    /// Directory.GetFiles throws.
    /// </summary>
    public static string Log(string appData) =>
        string.Concat(Directory.GetFiles(Path.Combine(appData, "Pelrenor", "logs"), "pelrenor-*.log").Select(File.ReadAllText));

    public static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the host has already exited, which is ignored
        // here.
        try { _host.Kill(); _host.WaitForExit(10_000); } catch (InvalidOperationException) { }
        _host.Dispose();
        // An IOException during the delete leaves the temporary root in place instead of failing
        // teardown.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private void WaitForHost()
    {
        // Each attempt is a single connect on the fixture's pipe with launch retries set to zero.
        var options = LocalClientOptions.ForCurrentUser();
        options.PipeName = PipeName;
        options.LaunchRetryCount = 0;
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                new LocalClient(options).ConnectAsync(CancellationToken.None).GetAwaiter().GetResult();
                return;
            }
            catch (LocalClientException) when (DateTime.UtcNow < deadline && !_host.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    private static string Output(string project, string framework) =>
        Path.Combine(Repo, project, "bin", Configuration, framework);

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Walks up from the test output folder to the first folder holding Pelrenor.sln and fails if
    /// none is found.
    /// </summary>
    private static string FindRepo()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "Pelrenor.sln"))) return directory.FullName;
        }
        throw new InvalidOperationException("Pelrenor.sln not found above the test folder.");
    }
}
