/*
 * Loads the settings for internal GUI acceptance runs from a JSON file found relative to the
 * plugin's install layout. Load resolves the path from the caller assembly and returns defaults
 * (Enabled false) when the file cannot be located or does not exist. LoadFromPath parses and
 * normalizes an existing file. Commands call EnsureEnabled on the result before doing anything
 * that is meant only for acceptance runs.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Client.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Settings for internal GUI acceptance runs, read from configs\pelrenor.internal.json under the
/// install root; absent file yields defaults with Enabled false.
/// </summary>
internal sealed class CadInternalConfiguration
{
    public const string FileName = "pelrenor.internal.json";

    public int SchemaVersion { get; set; } = 1;
    public bool Enabled { get; set; }
    public bool AllowFixture { get; set; }
    public bool RunFaultProbe { get; set; }
    public bool UseAllSupported { get; set; }
    public bool AutoApply { get; set; }
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string TargetLayer { get; set; } = "PELRENOR_TRANSLATION_EN";
    public string ConfigPath { get; set; } = string.Empty;

    public static CadInternalConfiguration Load(Assembly callerAssembly)
    {
        ArgumentNullException.ThrowIfNull(callerAssembly);
        var path = ResolvePath(callerAssembly);
        if (path is null || !File.Exists(path))
        {
            // When no path can be resolved, ConfigPath holds a placeholder message instead, so the
            // EnsureEnabled error text still shows something readable.
            return new CadInternalConfiguration { ConfigPath = path ?? "<无法从插件安装布局定位>" };
        }
        return LoadFromPath(path);
    }

    internal static CadInternalConfiguration LoadFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("配置文件路径不能为空。", nameof(path));
        }
        // The path is trimmed and made absolute first, so ConfigPath and the error messages always
        // carry a full path.
        path = Path.GetFullPath(path.Trim());
        try
        {
            // Keys must be exact snake_case names such as schema_version or target_layer because
            // matching is case-sensitive. A JSON null literal deserializes to null and is turned
            // into an "empty" error.
            var value = JsonSerializer.Deserialize<CadInternalConfiguration>(File.ReadAllText(path, System.Text.Encoding.UTF8), CreateJsonOptions())
                        ?? throw new InvalidDataException("pelrenor.internal.json 为空。");
            // Only version 1 is accepted. This InvalidDataException is not a JsonException, so it
            // passes through the catch below unchanged.
            if (value.SchemaVersion != 1)
            {
                throw new InvalidDataException("pelrenor.internal.json schema_version 不受支持。");
            }
            // Any config_path value in the file is overwritten, so ConfigPath always names the
            // file that was actually read.
            value.ConfigPath = path;
            // Explicit JSON nulls can leave these strings null, so each one is coalesced to empty
            // after trimming.
            value.SourceLanguage = value.SourceLanguage?.Trim() ?? string.Empty;
            value.TargetLanguage = value.TargetLanguage?.Trim() ?? string.Empty;
            value.Domain = value.Domain?.Trim() ?? string.Empty;
            // A missing, null or blank target_layer falls back to the same default as the property
            // initializer.
            value.TargetLayer = string.IsNullOrWhiteSpace(value.TargetLayer)
                ? "PELRENOR_TRANSLATION_EN"
                : value.TargetLayer.Trim();
            return value;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("pelrenor.internal.json 格式无效：" + path, exception);
        }
    }

    /// <summary>
    /// Throws unless the file set enabled=true. A missing file therefore always fails this check.
    /// </summary>
    public void EnsureEnabled()
    {
        if (!Enabled)
        {
            throw new InvalidOperationException("此命令仅用于已启用的内部 GUI 验收；请在安装根目录 configs\\pelrenor.internal.json 中设置 enabled=true。当前路径：" + ConfigPath);
        }
    }

    /// <summary>
    /// The install root is taken to be the parent of the directory holding the bundled manifest.
    /// For example, &lt;root&gt;\&lt;runtime&gt;\&lt;manifest&gt; gives
    /// &lt;root&gt;\configs\pelrenor.internal.json. Null is returned if there is no manifest or no
    /// parent directory.
    /// </summary>
    private static string? ResolvePath(Assembly callerAssembly)
    {
        var manifest = LocalRuntimeLocator.FindBundledManifest(callerAssembly.Location);
        if (string.IsNullOrWhiteSpace(manifest))
        {
            return null;
        }
        var runtimeDirectory = Path.GetDirectoryName(manifest);
        var installationRoot = runtimeDirectory is null
            ? null
            : Directory.GetParent(runtimeDirectory)?.FullName;
        return installationRoot is null
            ? null
            : Path.Combine(installationRoot, "configs", FileName);
    }

    /// <summary>
    /// A new options instance is built on each call. It uses snake_case for property names and for
    /// enum values.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };
}
