/*
 * Runs one SHX text-recognition job in an external core console and turns its output into
 * candidate bytes. VerifyAsync must run first: it finds exactly one console of file version 25.1
 * and the bundled plug-in, and records their paths and SHA-256 hashes in an identity. RunAsync
 * takes that identity, hashes both files again, and writes input.dwg, shx-job.json and a script
 * into the job folder. It then starts the console with environment variables that name the plug-in
 * and the folder. It drains and hashes the console's output and hands the plug-in's
 * shx-native.json to RecognitionShxProjection. Every outcome returns the artifacts gathered so
 * far.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

/// <summary>
/// Hashes are lowercase hex SHA-256 values taken at verification, and RunAsync compares them again
/// before each run.
/// </summary>
internal sealed record RecognitionShxConsoleIdentity(
    string ConsolePath, string ConsoleSha256, string ConsoleVersion,
    string PluginPath, string PluginSha256);
/// <summary>
/// Its message is shown to the user as it stands, so each throw site carries its own wording.
/// </summary>
internal sealed class RecognitionShxUnavailableException(string message) : IOException(message);
/// <summary>
/// One SHX job's outcome: the projected candidates (shx-candidates.json) or an error code, and the
/// evidence gathered either way.
/// </summary>
internal sealed record RecognitionShxRun(byte[]? Candidates, string? ErrorCode, IReadOnlyList<RecognitionRunArtifactBytes> Artifacts);

internal sealed class RecognitionShxConsoleSupervisor(string installationRoot)
{
    /// <summary>
    /// The script saves TRUSTEDPATHS and SAVETIME, turns off autosave and file dialogs, and appends
    /// the plug-in folder to the trusted paths. It then NETLOADs the plug-in and runs its command,
    /// and finally restores the saved values.
    /// </summary>
    internal const string Script = "(setq twShxTrust (getvar \"TRUSTEDPATHS\"))\n" +
        "(setq twShxSaveTime (getvar \"SAVETIME\"))\n(setvar \"SAVETIME\" 0)\n(setvar \"FILEDIA\" 0)\n" +
        "(setvar \"TRUSTEDPATHS\" (strcat twShxTrust \";\" (getenv \"PELRENOR_RECOGNITION_SHX_TRUST\")))\n" +
        "(command \"_.NETLOAD\" (getenv \"PELRENOR_RECOGNITION_SHX_PLUGIN\"))\nTW_INTERNAL_RECOGNITION_SHX\n" +
        "(setvar \"TRUSTEDPATHS\" twShxTrust)\n(setvar \"SAVETIME\" twShxSaveTime)\n(setvar \"FILEDIA\" 1)\n";

    /// <summary>
    /// An unknown property in shx-native.json makes deserialization throw JsonException, which
    /// RunAsync reports as shx_result_invalid.
    /// </summary>
    private static readonly JsonSerializerOptions Strict = new(LocalJson.Options)
    {
	UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public async Task<RecognitionShxConsoleIdentity> VerifyAsync(CancellationToken token)
    {
	// Paths are normalised with GetFullPath and compared without case, so one install listed under
	// both hives counts once rather than as an ambiguous pair.
	var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	if (!OperatingSystem.IsWindows())
	{
	    // No registry outside Windows: the development setting PELRENOR_DEV_ACAD_LOCATION names the
	    // AcadLocation folder. Its console is the native launcher "accoreconsole", whose version is
	    // carried by the managed accoreconsole.dll beside it.
	    var location = Environment.GetEnvironmentVariable("PELRENOR_DEV_ACAD_LOCATION");
	    var executable = Path.Combine(location ?? string.Empty, "accoreconsole");
	    // Both the launcher and accoreconsole.dll must exist, and the version is read from the
	    // dll.
	    if (location is not null && Path.IsPathFullyQualified(location) && File.Exists(executable) && File.Exists(executable + ".dll") &&
		FileVersionInfo.GetVersionInfo(executable + ".dll") is { FileMajorPart: 25, FileMinorPart: 1 }) accepted.Add(Path.GetFullPath(executable));
	}
	else foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
	{
	    // The 64-bit view is opened explicitly, so the lookup does not depend on the bitness of
	    // this process.
	    using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
	    using var releases = root.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD\R25.1");
	    if (releases is null) continue;
	    foreach (var name in releases.GetSubKeyNames())
	    {
		using var installation = releases.OpenSubKey(name);
		// Subkeys without a string AcadLocation, or with a relative one, are skipped rather than
		// resolved against the current directory.
		if (installation?.GetValue("AcadLocation") is not string location || !Path.IsPathFullyQualified(location)) continue;
		var executable = Path.Combine(location, "accoreconsole.exe");
		if (!File.Exists(executable)) continue;
		var version = FileVersionInfo.GetVersionInfo(executable);
		if (version.FileMajorPart == 25 && version.FileMinorPart == 1) accepted.Add(Path.GetFullPath(executable));
	    }
	}
	// Zero matches means no console is installed, and two or more means the host is ambiguous;
	// each case has its own message.
	if (accepted.Count != 1) throw new RecognitionShxUnavailableException(accepted.Count == 0
	    ? "SHX 需要已安装的 AutoCAD 2026 Core Console；本地 OCR 仍可单独使用。"
	    : "检测到多个不同的 AutoCAD 2026 Console 安装，尚不能唯一确定 SHX 宿主；请先单独使用 OCR。");
	var console = accepted.Single();
	var plugin = Path.Combine(installationRoot, "plugins", "autocad-2026", "Pelrenor.Plugin.AutoCAD.dll");
	if (!File.Exists(plugin)) throw new RecognitionShxUnavailableException("同套 AutoCAD 2026 插件缺失，无法执行 SHX；请检查完整运行包。");
	RecognitionWorkerFiles.NoReparse(console); RecognitionWorkerFiles.NoReparse(plugin);
	// If the file has no version string, "25.1" is recorded in its place.
	return new(console, await HashFileAsync(console, token),
		FileVersionInfo.GetVersionInfo(console).FileVersion ?? "25.1", plugin, await HashFileAsync(plugin, token));
    }

    /// <summary>
    /// One isolated SHX job in folder (&lt;staging&gt;/&lt;job id&gt;/native-shx, the layout the plug-in
    /// checks): the snapshot as input.dwg and its shx-job.json, then the core console runs Script on
    /// input.dwg with PELRENOR_RECOGNITION_SHX_TRUST, _PLUGIN and _JOB, and the plug-in's
    /// TW_INTERNAL_RECOGNITION_SHX writes shx-native.json or shx-error.json. The console and the
    /// plug-in are hashed again first, so the files that run are the ones verified.
    /// </summary>
    public async Task<RecognitionShxRun> RunAsync(string folder, string jobId, RecognitionShxInputDto input, RecognitionShxSettingsDto settings,
	byte[] geometry, RecognitionShxConsoleIdentity identity, CancellationToken token)
    {
	var dwg = RecognitionShxValidation.DwgBytes(input);
	// input.dwg is added before any check, so even the shx_tool_changed result carries the
	// drawing.
	var artifacts = new List<RecognitionRunArtifactBytes> { RecognitionWorkerFiles.Artifact("input.dwg", dwg) };
	// If either file changed since VerifyAsync, the run returns before the folder is created or
	// any process starts.
	if (await HashFileAsync(identity.ConsolePath, token) != identity.ConsoleSha256 || await HashFileAsync(identity.PluginPath, token) != identity.PluginSha256)
	    return new(null, "shx_tool_changed", artifacts);
	Directory.CreateDirectory(folder);
	RecognitionWorkerFiles.NoReparse(folder);
	var job = new RecognitionShxConsoleJobDto
	{
	    JobId = jobId, DwgSha256 = input.DwgSha256, GeometrySha256 = RecognitionWorkerFiles.Hash(geometry),
	    CaptureSha256 = input.CaptureSha256, Settings = settings, Members = input.Members
	};
	// These exact bytes are written to disk and passed to the projection, which requires
	// native.JobSha256 to equal their hash.
	var jobBytes = JsonSerializer.SerializeToUtf8Bytes(job, LocalJson.Options);
	var drawing = Path.Combine(folder, "input.dwg");
	var script = Path.Combine(folder, "shx.scr");
	await File.WriteAllBytesAsync(drawing, dwg, token);
	await File.WriteAllBytesAsync(Path.Combine(folder, "shx-job.json"), jobBytes, token);
	await File.WriteAllTextAsync(script, Script, token);
	var start = new ProcessStartInfo(identity.ConsolePath)
	{
	    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder,
	    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
	};
	// ArgumentList quotes each path itself, so folders with spaces reach the console intact.
	foreach (var argument in new[] { "/i", drawing, "/s", script, "/l", "en-US" }) start.ArgumentList.Add(argument);
	// The trust folder is the plug-in's own directory, which the script appends to TRUSTEDPATHS
	// before NETLOAD.
	start.Environment["PELRENOR_RECOGNITION_SHX_TRUST"] = Path.GetDirectoryName(identity.PluginPath);
	start.Environment["PELRENOR_RECOGNITION_SHX_PLUGIN"] = identity.PluginPath;
	start.Environment["PELRENOR_RECOGNITION_SHX_JOB"] = folder;
	using var console = Process.Start(start) ?? throw new RecognitionShxUnavailableException("AutoCAD 2026 Core Console 未能启动；本地 OCR 仍可单独使用。");
	(long, string) output, error;
	try
	{
	    // The console reads only the script; its output is hashed for the record and drained so
	    // it never blocks on a full pipe.
	    console.StandardInput.Close();
	    // Both pipes are read at the same time while the process runs; reading one after the other
	    // could stall if the other pipe filled.
	    var draining = DrainAsync(console.StandardOutput.BaseStream, token);
	    var errors = DrainAsync(console.StandardError.BaseStream, token);
	    await console.WaitForExitAsync(token);
	    (output, error) = (await draining, await errors);
	}
	finally
	{
	    // Reached on cancellation or a drain failure as well. The whole process tree is killed,
	    // with up to 3000 ms to exit, and InvalidOperationException from a process that cannot be
	    // queried is ignored.
	    try { if (!console.HasExited) { console.Kill(true); console.WaitForExit(3000); } } catch (InvalidOperationException) { }
	}
	// The tool record holds the exit code, the byte counts and hashes of both streams, and the
	// verified identity, not the text itself.
	artifacts.Add(RecognitionWorkerFiles.Artifact("shx-tool.json", JsonSerializer.SerializeToUtf8Bytes(new
	{
	    schema = "pelrenor.recognition-shx-tool.v1", console_sha256 = identity.ConsoleSha256, console_version = identity.ConsoleVersion,
	    plugin_sha256 = identity.PluginSha256, exit_code = console.ExitCode, output_bytes = output.Item1, output_sha256 = output.Item2,
	    error_bytes = error.Item1, error_sha256 = error.Item2
	})));
	var native = Path.Combine(folder, "shx-native.json");
	var failure = Path.Combine(folder, "shx-error.json");
	// No native result means the job failed. The code is shx_native_failed when the plug-in left
	// shx-error.json, which is kept with a 64 KiB read limit, and shx_native_missing otherwise.
	if (!File.Exists(native))
	{
	    if (File.Exists(failure)) artifacts.Add(RecognitionWorkerFiles.Artifact("shx-error.json", RecognitionWorkerFiles.Read(failure, 64 * 1024)));
	    return new(null, File.Exists(failure) ? "shx_native_failed" : "shx_native_missing", artifacts);
	}
	try
	{
	    var nativeBytes = RecognitionWorkerFiles.Read(native, 8 * 1024 * 1024);
	    artifacts.Add(RecognitionWorkerFiles.Artifact("shx-native.json", nativeBytes));
	    // A JSON null binds to no job and raises shx_result_binding.
	    var candidates = RecognitionShxProjection.Candidates(
		JsonSerializer.Deserialize<RecognitionShxNativeResultDto>(nativeBytes, Strict) ?? throw new InvalidDataException("shx_result_binding"),
		job, jobBytes, geometry);
	    artifacts.Add(RecognitionWorkerFiles.Artifact("shx-candidates.json", candidates));
	    return new(candidates, null, artifacts);
	}
	// A result that does not bind to this job or fails its bounds is kept as evidence and ends the
	// run with the check's own code.
	catch (Exception exception) when (exception is InvalidDataException or JsonException)
	{ return new(null, exception is JsonException ? "shx_result_invalid" : exception.Message, artifacts); }
    }

    /// <summary>
    /// The result is 64 lowercase hex characters, so it compares equal as a string with values from
    /// an earlier call.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
	RecognitionWorkerFiles.NoReparse(path);
	await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
	var hash = await SHA256.HashDataAsync(stream, token);
	return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the byte count and lowercase SHA-256 hex of the stream. The limit is tested before
    /// hashing: exactly 2,097,152 bytes pass, but one more byte throws shx_output_budget and that
    /// chunk is never hashed.
    /// </summary>
    private static async Task<(long, string)> DrainAsync(Stream input, CancellationToken token)
    {
	using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
	var buffer = new byte[8192];
	long count = 0;
	while (true)
	{
	    var read = await input.ReadAsync(buffer, token);
	    if (read == 0) break;
	    count += read;
	    if (count > 2 * 1024 * 1024) throw new InvalidDataException("shx_output_budget");
	    hash.AppendData(buffer, 0, read);
	}
	return (count, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }
}
