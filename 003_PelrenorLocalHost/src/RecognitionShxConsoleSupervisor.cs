using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

/// <summary>
/// Hashes are lowercase hex SHA-256, so they can be compared as plain strings with other values
/// from this class.
/// </summary>
internal sealed record RecognitionShxConsoleIdentity(
    string ConsolePath, string ConsoleSha256, string ConsoleVersion,
    string PluginPath, string PluginSha256);
internal sealed class RecognitionShxUnavailableException(string message) : IOException(message);

internal sealed class RecognitionShxConsoleSupervisor(string installationRoot)
{
    /// <summary>
    /// Trusted paths, SAVETIME and FILEDIA are each saved before the plugin loads and set back
    /// after the command, so the console session ends with its own settings again.
    /// </summary>
    internal const string Script = "(setq twShxTrust (getvar \"TRUSTEDPATHS\"))\n" +
        "(setq twShxSaveTime (getvar \"SAVETIME\"))\n(setvar \"SAVETIME\" 0)\n(setvar \"FILEDIA\" 0)\n" +
        "(setvar \"TRUSTEDPATHS\" (strcat twShxTrust \";\" (getenv \"PELRENOR_RECOGNITION_SHX_TRUST\")))\n" +
        "(command \"_.NETLOAD\" (getenv \"PELRENOR_RECOGNITION_SHX_PLUGIN\"))\nTW_INTERNAL_RECOGNITION_SHX\n" +
        "(setvar \"TRUSTEDPATHS\" twShxTrust)\n(setvar \"SAVETIME\" twShxSaveTime)\n(setvar \"FILEDIA\" 1)\n";

    private static readonly JsonSerializerOptions Strict = new(LocalJson.Options)
    {
	UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public async Task<RecognitionShxConsoleIdentity> VerifyAsync(CancellationToken token)
    {
	// Case-insensitive full paths, so one install found under both hives counts only once.
	var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
	{
	    using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
	    // Both 64-bit hives are searched; an install seen in only one of them still counts.
	    using var releases = root.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD\R25.1");
	    if (releases is null) continue;
	    foreach (var name in releases.GetSubKeyNames())
	    {
		using var installation = releases.OpenSubKey(name);
		if (installation?.GetValue("AcadLocation") is not string location || !Path.IsPathFullyQualified(location)) continue;
		var executable = Path.Combine(location, "accoreconsole.exe");
		if (!File.Exists(executable)) continue;
		var version = FileVersionInfo.GetVersionInfo(executable);
		// The registry key alone is not enough: the file's own version must be 25.1.
		if (version.FileMajorPart == 25 && version.FileMinorPart == 1) accepted.Add(Path.GetFullPath(executable));
	    }
	}
	// Exactly one host must remain; with none or several, SHX stops and the message says OCR still
	// works alone.
	if (accepted.Count != 1) throw new RecognitionShxUnavailableException(accepted.Count == 0
	    ? "SHX 需要已安装的 AutoCAD 2026 Core Console；本地 OCR 仍可单独使用。"
	    : "检测到多个不同的 AutoCAD 2026 Console 安装，尚不能唯一确定 SHX 宿主；请先单独使用 OCR。");
	var console = accepted.Single();
	var plugin = Path.Combine(installationRoot, "plugins", "autocad-2026", "Pelrenor.Plugin.AutoCAD.dll");
	if (!File.Exists(plugin)) throw new RecognitionShxUnavailableException("同套 AutoCAD 2026 插件缺失，无法执行 SHX；请检查完整运行包。");
	RecognitionWorkerFiles.NoReparse(console); RecognitionWorkerFiles.NoReparse(plugin);
	// If the file carries no version string, "25.1" is used, matching the check above.
	return new(console, await HashFileAsync(console, token),
		FileVersionInfo.GetVersionInfo(console).FileVersion ?? "25.1", plugin, await HashFileAsync(plugin, token));
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
	RecognitionWorkerFiles.NoReparse(path);
	await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
	var hash = await SHA256.HashDataAsync(stream, token);
	return Convert.ToHexString(hash).ToLowerInvariant();
    }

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
	    // Output over 2 MiB fails the whole read instead of returning a partial count and hash.
	    if (count > 2 * 1024 * 1024) throw new InvalidDataException("shx_output_budget");
	    hash.AppendData(buffer, 0, read);
	}
	return (count, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }
}
