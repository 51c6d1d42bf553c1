using System.Reflection;
using System.Text.Json;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Core.Projects;

/// <summary>
/// A translation project: its name, languages, glossary files and drawings.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ProjectManifest
{
    public string ProjectId { get; init; } = string.Empty;

    public string ProjectName { get; init; } = string.Empty;

    public string? SourceLanguage { get; init; }

    public string? TargetLanguage { get; init; }

    public string[] GlossaryRefs { get; init; } = [];

    public IReadOnlyList<ProjectDrawing> Drawings { get; init; } = [];

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// A drawing of a project: the DWG file it is bound to and the session last registered as active.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ProjectDrawing
{
    public string DrawingId { get; init; } = string.Empty;

    public string DwgFilePath { get; init; } = string.Empty;

    public string ActiveSessionId { get; init; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// Projects on disk, by default under Documents/Pelrenor/projects:
/// &lt;project&gt;/project.json, &lt;project&gt;/drawings/&lt;drawing&gt;/session.json and task.json. Files
/// use the pipe's snake_case JSON and are replaced whole on each write.
/// </summary>
public sealed class ProjectStore
{
    private const string ManifestFileName = "project.json";
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<ProjectStore>();
    private static readonly JsonSerializerOptions JsonOptions = new(PipeJson.Options) { WriteIndented = true };

    public ProjectStore(string? rootDirectory = null)
    {
        RootDirectory = Path.GetFullPath(rootDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pelrenor", "projects"));
    }

    public string RootDirectory { get; }

    /// <summary>
    /// Every project with a readable manifest; unreadable ones are logged and skipped.
    /// </summary>
    public IReadOnlyList<ProjectManifest> ScanProjects()
    {
        if (!Directory.Exists(RootDirectory))
        {
            return [];
        }

        var projects = new List<ProjectManifest>();
        foreach (var directory in Directory.EnumerateDirectories(RootDirectory).Order(StringComparer.Ordinal))
        {
            try
            {
                if (LoadManifest(Path.GetFileName(directory)) is { } manifest)
                {
                    projects.Add(manifest);
                }
            }
            catch (Exception exception) when (exception is JsonException or IOException or ArgumentException)
            {
                Log.Warning(exception, "Skipping unreadable project {Directory}", directory);
            }
        }

        return projects;
    }

    public IReadOnlyList<ProjectDrawing> GetDrawings(string projectId) => LoadManifest(projectId)?.Drawings ?? [];

    /// <summary>
    /// Null when the project has no manifest.
    /// </summary>
    public ProjectManifest? LoadManifest(string projectId)
        => Read<ProjectManifest>(Path.Combine(ProjectDirectory(projectId), ManifestFileName));

    /// <exception cref="FileNotFoundException">The drawing has no session.</exception>
    public TranslationSession LoadSession(string projectId, string drawingId)
    {
        var path = SessionPath(projectId, drawingId);
        return Read<TranslationSession>(path) ?? throw new FileNotFoundException($"Session file was not found for drawing '{drawingId}'.", path);
    }

    public TranslationSession? TryLoadSession(string projectId, string drawingId)
        => Read<TranslationSession>(SessionPath(projectId, drawingId));

    /// <summary>
    /// Stores the session as the drawing's session and records the drawing in the manifest (a
    /// missing project is created). With bindActiveDwg the drawing is bound to the session's DWG
    /// file and the session becomes its active one.
    /// </summary>
    public ProjectManifest RegisterSession(string projectId, string drawingId, TranslationSession session, bool bindActiveDwg = false)
    {
        ArgumentNullException.ThrowIfNull(session);
        Write(SessionPath(projectId, drawingId), session);
        var now = DateTimeOffset.UtcNow;
        var manifest = LoadManifest(projectId) ?? new ProjectManifest { ProjectId = projectId, ProjectName = projectId, CreatedAt = now };
        var drawings = manifest.Drawings.ToList();
        var index = drawings.FindIndex(drawing => string.Equals(drawing.DrawingId, drawingId, StringComparison.Ordinal));
        var entry = index >= 0 ? drawings[index] : new ProjectDrawing { DrawingId = drawingId, DwgFilePath = session.DwgFilePath ?? string.Empty };
        if (bindActiveDwg)
        {
            entry = entry with
            {
                DwgFilePath = string.IsNullOrWhiteSpace(session.DwgFilePath) ? entry.DwgFilePath : session.DwgFilePath,
                ActiveSessionId = session.SessionId
            };
        }

        entry = entry with { UpdatedAt = now };
        if (index >= 0) drawings[index] = entry; else drawings.Add(entry);
        manifest = manifest with { Drawings = drawings, UpdatedAt = now };
        Write(Path.Combine(ProjectDirectory(projectId), ManifestFileName), manifest);
        return manifest;
    }

    /// <summary>
    /// A drawing without task settings gets the defaults, stored on first read.
    /// </summary>
    public TaskConfig GetOrCreateTaskConfig(string projectId, string drawingId)
    {
        if (Read<TaskConfig>(TaskConfigPath(projectId, drawingId)) is { } config)
        {
            return config;
        }

        var created = TaskConfig.CreateDefault(drawingId);
        SaveTaskConfig(projectId, drawingId, created);
        return created;
    }

    public void SaveTaskConfig(string projectId, string drawingId, TaskConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        Write(TaskConfigPath(projectId, drawingId), config);
    }

    private string ProjectDirectory(string projectId) => Path.Combine(RootDirectory, ValidateId(projectId, nameof(projectId)));

    private string DrawingDirectory(string projectId, string drawingId)
        => Path.Combine(ProjectDirectory(projectId), "drawings", ValidateId(drawingId, nameof(drawingId)));

    private string SessionPath(string projectId, string drawingId) => Path.Combine(DrawingDirectory(projectId, drawingId), "session.json");

    private string TaskConfigPath(string projectId, string drawingId) => Path.Combine(DrawingDirectory(projectId, drawingId), "task.json");

    private static T? Read<T>(string path) where T : class
        => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : null;

    /// <summary>
    /// Written to a temporary file beside the target first, so a failed write leaves the old file.
    /// </summary>
    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, JsonOptions));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Ids are directory names: blank ids, separators and reserved characters are rejected.
    /// </summary>
    private static string ValidateId(string id, string name)
    {
        if (string.IsNullOrWhiteSpace(id) || id is "." or ".." ||
            id.Any(static ch => ch is '/' or '\\' || Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0))
        {
            throw new ArgumentException($"'{id}' cannot be used as a project or drawing id.", name);
        }

        return id;
    }
}
