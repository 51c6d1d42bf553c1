/*
 * Stores imported knowledge files as immutable assets and groups them into snapshots, each
 * described by a JSON manifest. Import and snapshot creation build their output in a fresh folder
 * under .staging and then rename it into place, and they reuse an existing folder that already has
 * the same ID. Both kinds of ID are truncated SHA-256 digests of normalized metadata and content
 * hashes, so repeating the same request yields the same ID. Every public and internal entry point
 * holds one semaphore, so operations on an instance run one at a time. Loading re-validates each
 * manifest and, where asked, rehashes the stored content.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelrenor.Infrastructure.LocalData;

/// <summary>
/// 管理不可变知识资产与运行时快照。
/// </summary>
public sealed class KnowledgeRepository
{
    /// <summary>
    /// Written into every asset manifest and required to match exactly when one is loaded; any
    /// other value makes the load fail with a format error.
    /// </summary>
    private const int AssetSchemaVersion = 1;
    private const int SnapshotSchemaVersion = 1;
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes; it bounds both the source file at import and the size
    /// recorded in a manifest at load.
    /// </summary>
    private const long MaxAssetBytes = 64L * 1024 * 1024;
    /// <summary>
    /// An asset ID is "asset_" plus exactly 24 lowercase hex characters, which is the shape
    /// CreateAssetId produces; directory names under assets must match it.
    /// </summary>
    private static readonly Regex AssetIdPattern = new("^asset_[a-f0-9]{24}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SnapshotIdPattern = new("^snapshot_[a-f0-9]{24}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The root is stored as a trimmed full path, so a relative root is resolved once against the
    /// current directory at construction time.
    /// </summary>
    private readonly string _root;
    private readonly string _assetsRoot;
    private readonly string _snapshotsRoot;
    private readonly string _stagingRoot;
    /// <summary>
    /// Held by ImportAsync, ListAsync, CreateSnapshotAsync and LoadVerifiedSnapshotForWorkerAsync,
    /// so the check-then-create steps on the asset and snapshot folders do not interleave within
    /// this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// 初始化知识仓储。
    /// </summary>
    public KnowledgeRepository(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("knowledge 根目录不能为空。", nameof(rootPath));
        }

        // Only paths are computed here; no directory is created until an import or snapshot
        // actually needs one.
        _root = Path.GetFullPath(rootPath.Trim());
        _assetsRoot = Path.Combine(_root, "assets");
        _snapshotsRoot = Path.Combine(_root, "snapshots");
        _stagingRoot = Path.Combine(_root, ".staging");
    }

    /// <summary>
    /// 导入知识资产。重复导入相同语义 + 内容时幂等返回既有资产。
    /// </summary>
    public async Task<KnowledgeImportResult> ImportAsync(KnowledgeImportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validates the untrimmed values, so the 32- and 128-character limits count surrounding
        // spaces, while the ID and manifest later use trimmed values.
        ValidateMetadata(request.SourceLanguage, request.TargetLanguage, request.Domain);

        string sourcePath = Path.GetFullPath(request.SourcePath);
        FileInfo sourceInfo = new(sourcePath);
        if (!sourceInfo.Exists)
        {
            throw new FileNotFoundException("知识资产源文件不存在。", sourcePath);
        }

        // An empty file is rejected as well as one over MaxAssetBytes, which matches the size rule
        // LoadAssetAsync enforces on manifests.
        if (sourceInfo.Length <= 0L || sourceInfo.Length > MaxAssetBytes)
        {
            throw new ArgumentException("知识资产必须非空且不能超过 64 MiB。", nameof(request));
        }

        string extension = NormalizeAndValidateExtension(request.Kind, sourceInfo.Extension);
        // The hash is taken from the source file before the gate is entered, so the slow read of a
        // large file does not block other repository calls.
        string hash = await ComputeFileSha256Async(sourcePath, cancellationToken).ConfigureAwait(false);
        // The ID depends only on kind, normalized languages, domain and content hash, so the same
        // file imported under a different domain produces a different asset.
        string assetId = CreateAssetId(request, hash);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_assetsRoot);
            string finalDirectory = Path.Combine(_assetsRoot, assetId);
            // A final folder only comes into being through the rename below, so an existing one
            // already has its manifest.
            if (Directory.Exists(finalDirectory))
            {
                // The existing asset is fully rehashed, and AssertSameImport then checks that it
                // really holds the same request; the stored ImportedAt is returned unchanged, not
                // the current time.
                KnowledgeAsset existing = await LoadAssetAsync(assetId, verifyContent: true, cancellationToken).ConfigureAwait(false);
                AssertSameImport(existing, request, hash, sourceInfo.Length);
                return new KnowledgeImportResult(existing, Imported: false);
            }

            Directory.CreateDirectory(_stagingRoot);
            // A new GUID per call keeps concurrent or abandoned staging folders apart; the "N"
            // format gives 32 hex digits with no dashes.
            string stagingDirectory = Path.Combine(_stagingRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDirectory);
            try
            {
                // The stored file name is fixed as "content" plus the normalized extension, for
                // example "content.csv", so the original name is kept only in the manifest.
                string contentFileName = "content" + extension;
                string stagingContentPath = Path.Combine(stagingDirectory, contentFileName);
                await CopyFileAsync(sourcePath, stagingContentPath, cancellationToken).ConfigureAwait(false);

                DateTimeOffset importedAt = DateTimeOffset.UtcNow;
                AssetManifest manifest = new()
                {
                    SchemaVersion = AssetSchemaVersion,
                    AssetId = assetId,
                    Kind = request.Kind,
                    SourceLanguage = NormalizeOptional(request.SourceLanguage),
                    TargetLanguage = NormalizeOptional(request.TargetLanguage),
                    Domain = request.Domain.Trim(),
                    ContentSha256 = hash,
                    ContentSizeBytes = sourceInfo.Length,
                    OriginalFileName = ValidateOriginalFileName(sourceInfo.Name),
                    ContentFile = contentFileName,
                    ImportedAt = importedAt,
                };
                await WriteJsonAsync(Path.Combine(stagingDirectory, "asset.json"), manifest, cancellationToken).ConfigureAwait(false);

                // 发布时只暴露已经写完整的 asset.json；目录改名是原子的。
                Directory.Move(stagingDirectory, finalDirectory);
                // The returned asset points at the content file in the final folder, not at the
                // staging path, which no longer exists after the rename.
                return new KnowledgeImportResult(ToAsset(manifest, Path.Combine(finalDirectory, contentFileName)), Imported: true);
            }
            finally
            {
                // After a successful rename the staging path is gone and this returns early; if
                // any step failed, it removes the partial copy and manifest.
                DeleteStagingDirectory(stagingDirectory);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 按 (kind, source, target, domain) 过滤并列出托管知识资产。三个语言/领域参数为
    /// null 或空白时该维度不过滤；<paramref name="kind"/> 为 null 时不按类型过滤。
    /// 不修改已托管资产。
    /// </summary>
    public async Task<IReadOnlyList<KnowledgeAsset>> ListAsync(
        KnowledgeAssetKind? kind,
        string? sourceLanguage,
        string? targetLanguage,
        string? domain,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With nothing ever imported, the assets folder does not exist yet and the result is
            // empty rather than an error.
            if (!Directory.Exists(_assetsRoot))
            {
                return Array.Empty<KnowledgeAsset>();
            }

            List<KnowledgeAsset> assets = new();
            // Directories are visited in ordinal name order so that the load order does not depend
            // on how the file system enumerates them.
            foreach (string directory in Directory.EnumerateDirectories(_assetsRoot)
                         .OrderBy(path => path, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string assetId = Path.GetFileName(directory);
                // Any folder whose name is not a valid asset ID makes the whole listing fail
                // instead of being skipped.
                if (!AssetIdPattern.IsMatch(assetId))
                {
                    throw new LocalDataFormatException("knowledge/assets 包含不受支持的目录。");
                }

                // Listing skips rehashing for speed; LoadAssetAsync still checks the manifest and
                // that the content file exists with the recorded size.
                KnowledgeAsset asset = await LoadAssetAsync(assetId, verifyContent: false, cancellationToken)
                    .ConfigureAwait(false);
                if (kind.HasValue && asset.Kind != kind.Value)
                {
                    continue;
                }

                // Filters compare case-insensitively against the stored values, so "EN" matches
                // "en"; an asset with no source language never matches a non-blank language
                // filter.
                if (!Matches(asset.SourceLanguage, sourceLanguage)
                    || !Matches(asset.TargetLanguage, targetLanguage)
                    || !Matches(asset.Domain, domain))
                {
                    continue;
                }

                assets.Add(asset);
            }

            // Newest imports come first; assets with the same ImportedAt are ordered by ID so the
            // output order stays stable.
            return assets.OrderByDescending(asset => asset.ImportedAt)
                .ThenBy(asset => asset.AssetId, StringComparer.Ordinal)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 创建不可变快照；快照资产集合与内容 hash 都进入稳定 id，作为 session 的稳定锚点。
    /// </summary>
    public async Task<KnowledgeSnapshot> CreateSnapshotAsync(IReadOnlyCollection<string> assetIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(assetIds);
        // Sorting and removing duplicates makes the snapshot ID independent of input order:
        // ["asset_b…", "asset_a…", "asset_a…"] becomes ["asset_a…", "asset_b…"]. An ID that does
        // not match the pattern throws ArgumentException before the gate is entered.
        string[] normalizedIds = assetIds
            .Select(ValidateAssetId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        if (normalizedIds.Length == 0)
        {
            throw new ArgumentException("知识快照必须包含至少一个 asset。", nameof(assetIds));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<KnowledgeAsset> assets = new(normalizedIds.Length);
            foreach (string id in normalizedIds)
            {
                // Every member asset is rehashed before the snapshot is built, so a snapshot is
                // only recorded over content that currently matches its manifest.
                assets.Add(await LoadAssetAsync(id, verifyContent: true, cancellationToken).ConfigureAwait(false));
            }

            string snapshotId = CreateSnapshotId(assets);
            string finalDirectory = Path.Combine(_snapshotsRoot, snapshotId);
            // The same asset set with the same content hashes maps to an existing snapshot, which
            // is returned as stored, keeping its original CreatedAt.
            if (Directory.Exists(finalDirectory))
            {
                return await LoadSnapshotAsync(snapshotId, cancellationToken).ConfigureAwait(false);
            }

            Directory.CreateDirectory(_stagingRoot);
            // The snapshots folder must exist before the rename, because Directory.Move does not
            // create missing parent directories.
            Directory.CreateDirectory(_snapshotsRoot);
            string stagingDirectory = Path.Combine(_stagingRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDirectory);
            try
            {
                SnapshotManifest manifest = new()
                {
                    SchemaVersion = SnapshotSchemaVersion,
                    SnapshotId = snapshotId,
                    CreatedAt = DateTimeOffset.UtcNow,
                    Assets = assets.Select(asset => new SnapshotAssetManifest
                    {
                        AssetId = asset.AssetId,
                        Kind = asset.Kind,
                        ContentSha256 = asset.ContentSha256,
                        ContentSizeBytes = asset.ContentSizeBytes,
                    }).ToList(),
                };
                await WriteJsonAsync(Path.Combine(stagingDirectory, "snapshot.json"), manifest, cancellationToken).ConfigureAwait(false);

                Directory.Move(stagingDirectory, finalDirectory);
                return ToSnapshot(manifest);
            }
            finally
            {
                DeleteStagingDirectory(stagingDirectory);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the snapshot only after rehashing every member and checking that its kind, hash and
    /// size still equal what the snapshot recorded; a mismatch raises LocalDataIntegrityException
    /// instead of returning partial data.
    /// </summary>
    internal async Task<VerifiedKnowledgeSnapshot> LoadVerifiedSnapshotForWorkerAsync(
        string snapshotId,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            KnowledgeSnapshot snapshot = await LoadSnapshotAsync(snapshotId, cancellationToken).ConfigureAwait(false);
            List<KnowledgeAsset> assets = new(snapshot.Assets.Count);
            foreach (KnowledgeSnapshotAsset snapshotAsset in snapshot.Assets)
            {
                KnowledgeAsset asset = await LoadAssetAsync(snapshotAsset.AssetId, verifyContent: true, cancellationToken)
                    .ConfigureAwait(false);
                if (asset.Kind != snapshotAsset.Kind
                    || !string.Equals(asset.ContentSha256, snapshotAsset.ContentSha256, StringComparison.Ordinal)
                    || asset.ContentSizeBytes != snapshotAsset.ContentSizeBytes)
                {
                    throw new LocalDataIntegrityException($"知识快照 '{snapshotId}' 与托管 asset 不一致。");
                }

                assets.Add(asset);
            }

            return new VerifiedKnowledgeSnapshot(snapshot.SnapshotId, snapshot.CreatedAt, assets);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Checks run from cheap to expensive: ID shape, manifest schema and identity, metadata,
    /// recorded size and hash format, file presence and length, and finally a full rehash only when
    /// verifyContent is true.
    /// </summary>
    private async Task<KnowledgeAsset> LoadAssetAsync(string assetId, bool verifyContent, CancellationToken cancellationToken)
    {
        ValidateAssetId(assetId);
        string directory = Path.Combine(_assetsRoot, assetId);
        AssetManifest manifest = await ReadJsonAsync<AssetManifest>(Path.Combine(directory, "asset.json"), cancellationToken).ConfigureAwait(false);
        // The manifest must name the same ID as its folder, so a manifest copied into another
        // asset folder is rejected.
        if (manifest.SchemaVersion != AssetSchemaVersion || !string.Equals(manifest.AssetId, assetId, StringComparison.Ordinal))
        {
            throw new LocalDataFormatException($"知识资产 '{assetId}' 的 manifest 身份或 schema 无效。");
        }

        ValidateMetadata(manifest.SourceLanguage, manifest.TargetLanguage, manifest.Domain);
        if (manifest.ContentSizeBytes <= 0L || manifest.ContentSizeBytes > MaxAssetBytes || !IsSha256(manifest.ContentSha256))
        {
            throw new LocalDataFormatException($"知识资产 '{assetId}' 的大小或 hash 无效。");
        }

        // The content file name comes from the manifest, so it is resolved through
        // ResolveChildFile to keep it inside this asset's folder.
        string contentPath = ResolveChildFile(directory, manifest.ContentFile);
        FileInfo contentInfo = new(contentPath);
        if (!contentInfo.Exists || contentInfo.Length != manifest.ContentSizeBytes)
        {
            throw new LocalDataIntegrityException($"知识资产 '{assetId}' 的托管内容缺失或大小变化。");
        }

        if (verifyContent)
        {
            string actualHash = await ComputeFileSha256Async(contentPath, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actualHash, manifest.ContentSha256, StringComparison.Ordinal))
            {
                throw new LocalDataIntegrityException($"知识资产 '{assetId}' 的内容 hash 不匹配。");
            }
        }

        return ToAsset(manifest, contentPath);
    }

    private async Task<KnowledgeSnapshot> LoadSnapshotAsync(string snapshotId, CancellationToken cancellationToken)
    {
        // The ID shape is checked before it is used in a path, so values such as "../x" never
        // reach Path.Combine.
        if (!SnapshotIdPattern.IsMatch(snapshotId))
        {
            throw new LocalDataFormatException("知识快照 ID 无效。");
        }

        string manifestPath = Path.Combine(_snapshotsRoot, snapshotId, "snapshot.json");
        SnapshotManifest manifest = await ReadJsonAsync<SnapshotManifest>(manifestPath, cancellationToken).ConfigureAwait(false);
        // A snapshot with no assets is treated as malformed, matching the rule in
        // CreateSnapshotAsync that a snapshot needs at least one asset.
        if (manifest.SchemaVersion != SnapshotSchemaVersion
            || !string.Equals(manifest.SnapshotId, snapshotId, StringComparison.Ordinal)
            || manifest.Assets.Count == 0)
        {
            throw new LocalDataFormatException($"知识快照 '{snapshotId}' 的 manifest 无效。");
        }

        return ToSnapshot(manifest);
    }

    private static KnowledgeAsset ToAsset(AssetManifest manifest, string contentPath)
    {
        return new KnowledgeAsset(
            manifest.AssetId,
            manifest.Kind,
            manifest.SourceLanguage,
            manifest.TargetLanguage,
            manifest.Domain,
            manifest.ContentSha256,
            manifest.ContentSizeBytes,
            manifest.OriginalFileName,
            contentPath,
            manifest.ImportedAt);
    }

    /// <summary>
    /// Entries are copied in manifest order, which for snapshots created here is ordinal asset ID
    /// order.
    /// </summary>
    private static KnowledgeSnapshot ToSnapshot(SnapshotManifest manifest)
    {
        return new KnowledgeSnapshot(
            manifest.SnapshotId,
            manifest.CreatedAt,
            manifest.Assets.Select(asset => new KnowledgeSnapshotAsset(
                asset.AssetId,
                asset.Kind,
                asset.ContentSha256,
                asset.ContentSizeBytes)).ToArray());
    }

    /// <summary>
    /// Because the asset ID keeps only 96 bits of the digest, a matching ID is confirmed field by
    /// field here; any difference is reported as an ID collision.
    /// </summary>
    private static void AssertSameImport(KnowledgeAsset existing, KnowledgeImportRequest request, string hash, long size)
    {
        if (existing.Kind != request.Kind
            || !string.Equals(existing.SourceLanguage, NormalizeOptional(request.SourceLanguage), StringComparison.Ordinal)
            || !string.Equals(existing.TargetLanguage, NormalizeOptional(request.TargetLanguage), StringComparison.Ordinal)
            || !string.Equals(existing.Domain, request.Domain.Trim(), StringComparison.Ordinal)
            || !string.Equals(existing.ContentSha256, hash, StringComparison.Ordinal)
            || existing.ContentSizeBytes != size)
        {
            throw new LocalDataIntegrityException("知识资产内容寻址 ID 发生冲突。");
        }
    }

    private static string CreateAssetId(KnowledgeImportRequest request, string contentHash)
    {
        // The NUL separator cannot occur inside the fields, since validation rejects '\0' in
        // languages and domain, so shifting text between fields changes the material. A missing
        // language becomes an empty field, and that cannot clash with a given language, because
        // blank values fail validation.
        string material = string.Join(
            "\0",
            request.Kind.ToString(),
            NormalizeOptional(request.SourceLanguage) ?? string.Empty,
            NormalizeOptional(request.TargetLanguage) ?? string.Empty,
            request.Domain.Trim(),
            contentHash);
        // The first 24 hex characters of the lowercase SHA-256 digest give a 30-character ID that
        // matches AssetIdPattern.
        return "asset_" + ComputeTextSha256(material)[..24];
    }

    private static string CreateSnapshotId(IReadOnlyList<KnowledgeAsset> assets)
    {
        // Each line is "assetId:contentHash", joined by newlines in the sorted ID order set up by
        // the caller.
        string material = string.Join("\n", assets.Select(asset => $"{asset.AssetId}:{asset.ContentSha256}"));
        return "snapshot_" + ComputeTextSha256(material)[..24];
    }

    private static string ComputeTextSha256(string value)
    {
        // Lowercase hex is required, because IsSha256 and both ID patterns accept only 'a' to 'f'
        // and digits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static async Task<string> ComputeFileSha256Async(string path, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers open the file while it is hashed, but blocks writers
        // from opening it during the read.
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static async Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        await using FileStream source = new(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // CreateNew makes the copy fail if the destination already exists rather than overwrite
        // it; WriteThrough plus the disk flush below push the bytes to storage before the manifest
        // is written.
        await using FileStream destination = new(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        destination.Flush(flushToDisk: true);
    }

    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        // The same StrictLocalJson options are used when reading, so manifests written here can be
        // read back by ReadJsonAsync.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, StrictLocalJson.Options);
        await AtomicFileWriter.WriteAsync(path, payload, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<T> ReadJsonAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            byte[] payload = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            // A JSON document that is just null deserializes to null and is turned into a format
            // error here.
            return JsonSerializer.Deserialize<T>(payload, StrictLocalJson.Options)
                ?? throw new LocalDataFormatException($"'{Path.GetFileName(path)}' 不能为空。");
        }
        catch (JsonException exception)
        {
            throw new LocalDataFormatException($"'{Path.GetFileName(path)}' 不符合严格 schema。", exception);
        }
    }

    private void DeleteStagingDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        string full = Path.GetFullPath(path);
        // A trailing separator is added so that a sibling such as ".staging2" does not count as
        // inside ".staging"; the comparison ignores case.
        string stagingRoot = Path.GetFullPath(_stagingRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("拒绝删除 knowledge staging 根之外的目录。");
        }

        Directory.Delete(full, recursive: true);
    }

    private static string ResolveChildFile(string parent, string childFile)
    {
        // Path.GetFileName returns its input unchanged only for a bare name, so values like
        // "sub/file" or "../file" are rejected here.
        if (string.IsNullOrWhiteSpace(childFile) || Path.GetFileName(childFile) != childFile)
        {
            throw new LocalDataFormatException("知识资产 content_file 不是安全文件名。");
        }

        string prefix = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(Path.Combine(parent, childFile));
        // This second check is on the resolved full path, with a trailing separator on the prefix
        // so "abc" does not pass as a child of "ab".
        if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new LocalDataFormatException("知识资产 content_file 越过托管目录。");
        }

        return candidate;
    }

    private static string ValidateAssetId(string assetId)
    {
        // Whitespace and null are rejected explicitly before the pattern is applied.
        if (string.IsNullOrWhiteSpace(assetId) || !AssetIdPattern.IsMatch(assetId))
        {
            throw new ArgumentException("知识资产 ID 无效。", nameof(assetId));
        }

        return assetId;
    }

    private static void ValidateMetadata(string? sourceLanguage, string? targetLanguage, string domain)
    {
        ValidateOptionalToken(sourceLanguage, 32, nameof(sourceLanguage));
        ValidateOptionalToken(targetLanguage, 32, nameof(targetLanguage));
        // Domain is required and limited to 128 characters with no CR, LF or NUL, whereas each
        // language may be null.
        if (string.IsNullOrWhiteSpace(domain) || domain.Length > 128 || domain.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new ArgumentException("知识资产 domain 无效。", nameof(domain));
        }
    }

    private static void ValidateOptionalToken(string? value, int maxLength, string name)
    {
        // Null means "not given" and is allowed; an empty or blank string is rejected instead of
        // being treated as missing.
        if (value is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(value)
            || value.Length > maxLength
            || value.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new ArgumentException($"{name} 无效。", name);
        }
    }

    /// <summary>
    /// Null stays null; other values are trimmed, so " en " and "en" produce the same asset ID.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        return value?.Trim();
    }

    private static string ValidateOriginalFileName(string value)
    {
        string fileName = Path.GetFileName(value);
        // Accepts 1 to 260 characters with no line breaks or NUL; a name that is empty after
        // taking the file-name part is rejected.
        if (fileName.Length is > 260 or <= 0 || fileName.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new ArgumentException("知识资产原始文件名无效。", nameof(value));
        }

        return fileName;
    }

    private static string NormalizeAndValidateExtension(KnowledgeAssetKind kind, string extension)
    {
        // Matching ignores case: ".CSV" becomes ".csv" and is accepted for Glossary, and the
        // lowercase form names the stored content file. A file with no extension yields "" and is
        // rejected.
        string normalized = extension.ToLowerInvariant();
        string[] accepted = kind switch
        {
            KnowledgeAssetKind.Glossary => [".csv", ".json", ".tsv"],
            KnowledgeAssetKind.TranslationMemory => [".tmx", ".json", ".jsonl", ".csv"],
            KnowledgeAssetKind.ContextMemory => [".md", ".txt", ".json", ".jsonl"],
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

        if (!accepted.Contains(normalized, StringComparer.Ordinal))
        {
            throw new ArgumentException($"{kind} 不支持扩展名 '{normalized}'。", nameof(extension));
        }

        return normalized;
    }

    private static bool Matches(string? actual, string? filter)
    {
        // A null, empty or blank filter matches everything; otherwise the trimmed filter is
        // compared ignoring case.
        return string.IsNullOrWhiteSpace(filter)
            || string.Equals(actual, filter.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSha256(string value)
    {
        // Exactly 64 lowercase hex characters, the form ComputeFileSha256Async produces; uppercase
        // digests are rejected.
        return value is not null
            && value.Length == 64
            && value.All(character => character is (>= 'a' and <= 'f') or (>= '0' and <= '9'));
    }

    /// <summary>
    /// Persisted as asset.json inside each asset folder; LoadAssetAsync checks SchemaVersion and
    /// AssetId against the folder name.
    /// </summary>
    private sealed class AssetManifest
    {
        public int SchemaVersion { get; init; }
        public string AssetId { get; init; } = string.Empty;
        public KnowledgeAssetKind Kind { get; init; }
        public string? SourceLanguage { get; init; }
        public string? TargetLanguage { get; init; }
        public string Domain { get; init; } = string.Empty;
        public string ContentSha256 { get; init; } = string.Empty;
        public long ContentSizeBytes { get; init; }
        public string OriginalFileName { get; init; } = string.Empty;
        public string ContentFile { get; init; } = string.Empty;
        public DateTimeOffset ImportedAt { get; init; }
    }

    /// <summary>
    /// Persisted as snapshot.json; it holds each member's kind, hash and size as they were when the
    /// snapshot was created.
    /// </summary>
    private sealed class SnapshotManifest
    {
        public int SchemaVersion { get; init; }
        public string SnapshotId { get; init; } = string.Empty;
        public DateTimeOffset CreatedAt { get; init; }
        /// <summary>
        /// Defaults to an empty list, so a manifest without assets deserializes and is then
        /// rejected by the count check in LoadSnapshotAsync.
        /// </summary>
        public List<SnapshotAssetManifest> Assets { get; init; } = [];
    }

    private sealed class SnapshotAssetManifest
    {
        public string AssetId { get; init; } = string.Empty;
        public KnowledgeAssetKind Kind { get; init; }
        public string ContentSha256 { get; init; } = string.Empty;
        public long ContentSizeBytes { get; init; }
    }
}
