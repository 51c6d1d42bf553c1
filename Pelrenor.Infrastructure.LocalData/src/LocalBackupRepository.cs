using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelrenor.Infrastructure.LocalStore;

namespace Pelrenor.Infrastructure.LocalData;

/// <summary>
/// One backup of the catalog database: its id, the store schema it was taken at, and the size and
/// SHA-256 of the copied file.
/// </summary>
public sealed record LocalBackup(
    string BackupId,
    int StoreSchemaVersion,
    long DatabaseSizeBytes,
    string DatabaseSha256,
    DateTimeOffset CreatedAt);

/// <summary>
/// Backups of the catalog database under backups/&lt;backup id&gt;/ (catalog.db and backup.json).
/// A backup is written in backups/.staging and moved into place only when complete.
/// </summary>
public sealed class LocalBackupRepository
{
    private const int ManifestSchemaVersion = 1;
    /// <summary>
    /// This is exactly the id CreateAsync makes: "yyyyMMdd" gives 8 digits, "HHmmssfff" gives 9,
    /// and Guid "N" is lowercase hex, so the tail is 8 of [a-f0-9]. ".staging" never matches.
    /// </summary>
    private static readonly Regex BackupIdPattern = new("^backup_[0-9]{8}T[0-9]{9}Z_[a-f0-9]{8}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly string _root;
    private readonly string _stagingRoot;
    private readonly SqliteLocalStore _store;
    /// <summary>
    /// Serialises create and list within this instance, so a listing never sees one of this
    /// instance's own backups half-moved.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalBackupRepository(string backupsRoot, SqliteLocalStore store)
    {
        if (string.IsNullOrWhiteSpace(backupsRoot))
        {
            throw new ArgumentException("backups 根目录不能为空。", nameof(backupsRoot));
        }

        // Resolved once at construction, so a relative path does not follow later changes of the
        // current directory.
        _root = Path.GetFullPath(backupsRoot.Trim());
        _stagingRoot = Path.Combine(_root, ".staging");
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<LocalBackup> CreateAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var createdAt = DateTimeOffset.UtcNow;
            // The id sorts by time and stays unique within one millisecond through its random tail.
            var backupId = "backup_" + createdAt.ToString("yyyyMMdd'T'HHmmssfff'Z'", System.Globalization.CultureInfo.InvariantCulture)
                + "_" + Guid.NewGuid().ToString("N")[..8];
            // Staging sits under the root so the final Directory.Move is a rename on the same
            // volume.
            Directory.CreateDirectory(_stagingRoot);
            var staging = Path.Combine(_stagingRoot, backupId);
            Directory.CreateDirectory(staging);
            try
            {
                var databasePath = Path.Combine(staging, "catalog.db");
                await _store.BackupToAsync(databasePath, cancellationToken).ConfigureAwait(false);
                string hash;
                await using (var stream = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous))
                {
                    // Lower-case hex, 64 characters, as stored in the manifest.
                    hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
                }

                var manifest = new BackupManifest
                {
                    SchemaVersion = ManifestSchemaVersion,
                    BackupId = backupId,
                    StoreSchemaVersion = _store.SchemaVersion,
                    DatabaseSizeBytes = new FileInfo(databasePath).Length,
                    DatabaseSha256 = hash,
                    CreatedAt = createdAt
                };
                // The manifest is written last, once size and hash are known, so a published
                // folder always holds both files.
                await AtomicFileWriter.WriteAsync(
                    Path.Combine(staging, "backup.json"),
                    JsonSerializer.SerializeToUtf8Bytes(manifest, StrictLocalJson.Options),
                    cancellationToken).ConfigureAwait(false);
                // This is the publishing step. After it the staging path no longer exists, and the
                // finally block has nothing to delete.
                Directory.Move(staging, Path.Combine(_root, backupId));
                return ToBackup(manifest);
            }
            finally
            {
                // On failure or cancellation before the move, the partial copy is removed.
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Newest first. A folder that is not a backup id is skipped (staging among them); a backup
    /// whose manifest does not parse fails the listing.
    /// </summary>
    public async Task<IReadOnlyList<LocalBackup>> ListAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_root))
            {
                return Array.Empty<LocalBackup>();
            }

            var backups = new List<LocalBackup>();
            foreach (var directory in Directory.EnumerateDirectories(_root))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var backupId = Path.GetFileName(directory);
                if (!BackupIdPattern.IsMatch(backupId))
                {
                    continue;
                }

                BackupManifest manifest;
                try
                {
                    // Only JsonException is wrapped. A missing backup.json propagates the file
                    // error and also fails the listing.
                    var bytes = await File.ReadAllBytesAsync(Path.Combine(directory, "backup.json"), cancellationToken).ConfigureAwait(false);
                    manifest = JsonSerializer.Deserialize<BackupManifest>(bytes, StrictLocalJson.Options)
                        ?? throw new LocalDataFormatException($"备份 '{backupId}' 的 backup.json 为空。");
                }
                catch (JsonException exception)
                {
                    throw new LocalDataFormatException($"备份 '{backupId}' 的 backup.json 不符合严格 schema。", exception);
                }

                // The id inside must equal the folder name, so a renamed or copied folder is
                // rejected rather than listed under the wrong id.
                if (manifest.SchemaVersion != ManifestSchemaVersion || !string.Equals(manifest.BackupId, backupId, StringComparison.Ordinal))
                {
                    throw new LocalDataFormatException($"备份 '{backupId}' 的 manifest 身份或 schema 无效。");
                }

                backups.Add(ToBackup(manifest));
            }

            // Ties on CreatedAt fall back to ordinal id order, so the listing order is stable.
            return backups.OrderByDescending(backup => backup.CreatedAt)
                .ThenBy(backup => backup.BackupId, StringComparer.Ordinal)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    private static LocalBackup ToBackup(BackupManifest manifest) => new(
        manifest.BackupId,
        manifest.StoreSchemaVersion,
        manifest.DatabaseSizeBytes,
        manifest.DatabaseSha256,
        manifest.CreatedAt);

    private sealed class BackupManifest
    {
        public int SchemaVersion { get; init; }
        public string BackupId { get; init; } = string.Empty;
        public int StoreSchemaVersion { get; init; }
        public long DatabaseSizeBytes { get; init; }
        public string DatabaseSha256 { get; init; } = string.Empty;
        public DateTimeOffset CreatedAt { get; init; }
    }
}
