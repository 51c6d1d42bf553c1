using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Compat;

namespace Pelrenor.Core.Sessions;

/// <summary>
/// Stores translation sessions in a workspace-local JSON directory.
/// </summary>
public sealed class SessionJsonStore
{
    /// <summary>
    /// Workspace-local configuration directory used by the application.
    /// </summary>
    public const string WorkspaceDirectoryName = ".pelrenor";

    /// <summary>
    /// Workspace-local directory containing session JSON files.
    /// </summary>
    public const string SessionsDirectoryName = "sessions";

    private static readonly ILogger Log = Serilog.Log.ForContext<SessionJsonStore>();
    /// <summary>
    /// Built once and shared by every save and load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    /// <summary>
    /// Creates a store for the selected workspace.
    /// </summary>
    /// <param name="workspaceRoot">Selected workspace root path.</param>
    public SessionJsonStore(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            throw new ArgumentException("Workspace root is required.", nameof(workspaceRoot));
        }

        // Resolved once to an absolute path, so a later change of the current directory does not
        // move the store.
        WorkspaceRoot = Path.GetFullPath(workspaceRoot);
        RootDirectory = Path.Combine(WorkspaceRoot, WorkspaceDirectoryName);
        SessionsDirectory = Path.Combine(RootDirectory, SessionsDirectoryName);
    }

    /// <summary>
    /// Selected workspace root path.
    /// </summary>
    public string WorkspaceRoot { get; }

    /// <summary>
    /// Workspace-local configuration directory.
    /// </summary>
    public string RootDirectory { get; }

    /// <summary>
    /// Directory containing session JSON files.
    /// </summary>
    public string SessionsDirectory { get; }

    /// <summary>
    /// Saves a session to its own JSON file, creating directories as needed.
    /// </summary>
    /// <param name="session">Session to save.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task SaveAsync(TranslationSession session, CancellationToken cancellationToken = default)
    {
        Throw.IfNull(session, nameof(session));
        // CreateDirectory succeeds when the folder already exists, so every save can call it; it
        // also creates the hidden workspace folder.
        Directory.CreateDirectory(SessionsDirectory);
        string path = GetSessionPath(session.SessionId);
        string tempPath = path + ".tmp";
        long size;
        using (FileStream stream = File.Create(tempPath))
        {
            await JsonSerializer
                .SerializeAsync(stream, session, JsonOptions, cancellationToken);
            // Read while the stream is still open; since File.Create truncates, the length equals the
            // bytes just written, e.g. 2048 for a 2 KB session.
            size = stream.Length;
        }

        File.Move(tempPath, path, overwrite: true);
        Log.Information("Session saved: id={SessionId}, path={Path}, size={Size} bytes", session.SessionId, path, size);
    }

    /// <summary>
    /// Loads a session by session id.
    /// </summary>
    /// <param name="sessionId">Session id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<TranslationSession> LoadAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        string path = GetSessionPath(sessionId);
        // Checked up front so the error names the session id rather than only the path.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Session file was not found for '{sessionId}'.", path);
        }

        using FileStream stream = File.OpenRead(path);
        TranslationSession session;
        try
        {
            session = await JsonSerializer
                .DeserializeAsync<TranslationSession>(stream, JsonOptions, cancellationToken)
                ?? throw new InvalidDataException($"Session file '{path}' is empty.");
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            Log.Error(ex, "Failed to deserialize session file: {Path}", path);
            throw;
        }

        // Ordinal comparison means a file copied or renamed under another id, or whose id differs
        // only in case, is rejected instead of being returned as the requested session.
        if (!string.Equals(session.SessionId, sessionId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Session file '{path}' contains session '{session.SessionId}', expected '{sessionId}'.");
        }

        Log.Information("Session loaded: id={SessionId}, path={Path}, units={UnitCount}", session.SessionId, path, session.Units.Count);
        return session;
    }

    /// <summary>
    /// Gets the JSON path for a session id.
    /// </summary>
    /// <param name="sessionId">Session id.</param>
    public string GetSessionPath(string sessionId)
    {
        // Validation runs before the path is built, so both save and load reject a bad id before
        // any disk access.
        return Path.Combine(SessionsDirectory, ValidateSessionId(sessionId) + ".json");
    }

    private static string ValidateSessionId(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("Session id is required.", nameof(sessionId));
        }

        // Session ids are used as file names; reject path separators and
        // other filesystem-reserved characters before touching the disk.
        foreach (char ch in sessionId)
        {
            // Separators are checked explicitly because GetInvalidFileNameChars differs per
            // platform; on Unix it omits the backslash, so an id like "a\b" would otherwise pass
            // there.
            if (ch is '/' or '\\' || Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0)
            {
                throw new ArgumentException($"Session id '{sessionId}' cannot be used as a file name.", nameof(sessionId));
            }
        }

        return sessionId;
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // Copies the shared pipe options so naming and converters match the pipe format; only
        // indentation is added, and the shared instance is left as it is.
        return new JsonSerializerOptions(PipeJson.Options)
        {
            WriteIndented = true
        };
    }
}
