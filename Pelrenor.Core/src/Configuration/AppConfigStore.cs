/*
 * Stores settings as a JSON file with "translation" and "telemetry" sections. Loading reads only
 * telemetry: malformed JSON or a read error gives a false result, and a missing file gives
 * defaults. Saving rewrites both sections, keeps other top-level keys and the quick translation
 * settings already on disk, and writes through a temporary file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelrenor.Core.Translation;

namespace Pelrenor.Core.Configuration;

public static class AppConfigStore
{
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static TelemetryPreferences LoadTelemetryPreferences(string path) =>
        TryLoadTelemetryPreferences(path, out var preferences) ? preferences : TelemetryPreferences.Default;

    public static bool TryLoadTelemetryPreferences(string path, out TelemetryPreferences preferences)
    {
        preferences = TelemetryPreferences.Default;
        if (!File.Exists(path)) return true;
        try
        {
            // Valid JSON whose root is not an object fails, while a root object with no
            // "telemetry" key, or a null one, succeeds with defaults.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) return false;
            preferences = root["telemetry"] is JsonNode section
                ? JsonSerializer.Deserialize<TelemetryPreferences>(section, JsonOptions) ?? TelemetryPreferences.Default
                : TelemetryPreferences.Default;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static void Save(string path, TranslatorConfig translation, TelemetryPreferences telemetry)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // Starting from the file's current root keeps unrelated top-level keys; unlike loading, a
        // root that is not an object throws here rather than being overwritten.
        var root = LoadRoot(path);
        // The passed quick translation settings are used only when "translation.quick_translation"
        // is missing from the file or fails to deserialize; otherwise the on-disk value replaces
        // them in the record written back.
        var latestQuick = ReadLatestQuickTranslation(root, translation.QuickTranslation);
        root["translation"] = JsonSerializer.SerializeToNode(translation with { QuickTranslation = latestQuick }, JsonOptions);
        root["telemetry"] = JsonSerializer.SerializeToNode(telemetry, JsonOptions);
        WriteAtomically(path, root.ToJsonString(JsonOptions));
    }

    static QuickTranslationSettings ReadLatestQuickTranslation(JsonObject root, QuickTranslationSettings fallback)
    {
        if (root["translation"]?["quick_translation"] is not JsonNode node) return fallback;
        try { return JsonSerializer.Deserialize<QuickTranslationSettings>(node, JsonOptions) ?? fallback; }
        catch (JsonException) { return fallback; }
    }

    static JsonObject LoadRoot(string path) =>
        File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new JsonException("Pelrenor 配置根节点必须是 JSON 对象。")
            : [];

    static void WriteAtomically(string path, string content)
    {
        // The random suffix gives each save its own temp file beside the target, and the finally
        // block deletes it if the write or the swap failed.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, content);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

public sealed record TelemetryPreferences
{
    public static TelemetryPreferences Default { get; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;
}
