/*
 * Reads and writes the workspace editor preferences as JSON, by default under a Pelrenor folder in
 * the user's Documents directory. Load does not throw: a missing file, a JSON null or any read or
 * parse error gives default preferences, and errors are logged as warnings. Save writes to a
 * sibling .tmp file, flushes it to disk, then replaces or moves it over the target, and rethrows
 * any error after logging it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using Pelrenor.Contracts.Local;
using Pelrenor.Contracts.Pipe;
namespace Pelrenor.Plugin.AutoCAD.ViewModels;
internal static class WorkspaceEditorPreferencesStore
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(WorkspaceEditorPreferencesStore));

    public static string GetPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Pelrenor",
            "workspace-editor.json");
    }

    public static WorkspaceEditorPreferences Load(string? pathOverride = null)
    {
        try
        {
            // A null, empty or whitespace override falls back to the default path.
            var path = string.IsNullOrWhiteSpace(pathOverride) ? GetPath() : pathOverride;
            if (!File.Exists(path))
            {
                return new WorkspaceEditorPreferences();
            }

            return JsonSerializer.Deserialize<WorkspaceEditorPreferences>(File.ReadAllText(path))
                ?? new WorkspaceEditorPreferences();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Workspace editor preferences could not be loaded; defaults will be used");
            return new WorkspaceEditorPreferences();
        }
    }

    public static void Save(WorkspaceEditorPreferences preferences, string? pathOverride = null)
    {
        var path = string.IsNullOrWhiteSpace(pathOverride) ? GetPath() : pathOverride;
        var directory = Path.GetDirectoryName(path);
        // GetDirectoryName returns null or empty for a bare file name, and then no directory is
        // created.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var tempPath = path + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true });
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)))
            {
                writer.Write(json);
                writer.Flush();
                // Pushes the bytes to the physical disk before the swap, so the target is only
                // replaced once the new content is fully written.
                stream.Flush(flushToDisk: true);
            }

            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, path);
            }

            Log.Debug("Workspace editor preferences saved atomically");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Workspace editor preferences atomic save failed");
            throw;
        }
        finally
        {
            // Also runs after a successful save. A completed Replace or Move has already consumed
            // the temp file, so this only removes leftovers from a failed save.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }
}
