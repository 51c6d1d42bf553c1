using System.Security.Cryptography;
using System.Text.Json;
using Pelrenor.Application;

namespace Pelrenor.LocalHost;

/// <summary>
/// Identity of a verified recognition worker bundle: the manifest's build id and the SHA-256 of
/// the manifest file itself.
/// </summary>
internal sealed record RecognitionWorkerIdentity(string BuildId, string ManifestSha256);

/// <summary>
/// File helpers shared by the recognition services. Paths that leave their root or pass through a
/// symbolic link or junction, files over their size budget and malformed JSON are all refused as
/// InvalidDataException, so a tampered bundle or staging folder never reaches the parsers.
/// </summary>
internal static class RecognitionWorkerFiles
{
    /// <summary>
    /// Lowercase hex SHA-256, the form every recorded hash in the recognition stores uses.
    /// </summary>
    public static string Hash(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Parses strict JSON (no comments, no trailing commas, at most 64 levels deep); malformed
    /// input throws JsonException. The caller disposes the document.
    /// </summary>
    public static JsonDocument Json(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
    }

    /// <summary>
    /// Refuses a path whose file or folder is a reparse point (symbolic link, junction).
    /// </summary>
    public static void NoReparse(string path)
    {
        var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
        if (info.Exists && (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null))
        {
            throw new InvalidDataException("recognition_reparse_point");
        }
    }

    /// <summary>
    /// Reads a whole file of at most maxBytes.
    /// </summary>
    public static byte[] Read(string path, int maxBytes)
    {
        NoReparse(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maxBytes)
        {
            throw new InvalidDataException("recognition_file_budget");
        }

        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// The full path of a relative '/'-separated name inside root; absolute names, '..' segments
    /// and anything else that resolves outside root are refused.
    /// </summary>
    public static string Child(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.Split('/', '\\').Any(static part => part is "" or "." or ".."))
        {
            throw new InvalidDataException("recognition_path_invalid");
        }

        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('\\', '/')));
        if (!full.StartsWith(fullRoot, StringComparison.Ordinal))
        {
            throw new InvalidDataException("recognition_path_invalid");
        }

        return full;
    }

    /// <summary>
    /// A run artifact with its descriptor: media type from the extension, length and hash.
    /// </summary>
    public static RecognitionRunArtifactBytes Artifact(string name, byte[] bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(bytes);
        var mediaType = Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".json" => "application/json",
            ".png" => "image/png",
            _ => "application/octet-stream"
        };
        return new RecognitionRunArtifactBytes(new RecognitionRunArtifact(name, mediaType, bytes.Length, Hash(bytes)), bytes);
    }
}
