using System.Security.Cryptography;
using Pelrenor.Infrastructure.LocalStore;

namespace Pelrenor.Infrastructure.LocalData;

public sealed record KnowledgeAsset(
    string AssetId,
    KnowledgeAssetKind Kind,
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    string ContentSha256,
    long ContentSizeBytes,
    string OriginalFileName,
    string ManagedContentPath,
    DateTimeOffset ImportedAt);

/// <summary>
/// Imported is false when no new asset was stored; Asset then holds the asset returned instead of a
/// newly created one.
/// </summary>
public sealed record KnowledgeImportResult(KnowledgeAsset Asset, bool Imported);

public sealed record KnowledgeSnapshotAsset(
    string AssetId,
    KnowledgeAssetKind Kind,
    string ContentSha256,
    long ContentSizeBytes);

/// <summary>
/// Assets lists only id, kind, hash and size per asset, not paths or languages.
/// </summary>
public sealed record KnowledgeSnapshot(
    string SnapshotId,
    DateTimeOffset CreatedAt,
    IReadOnlyList<KnowledgeSnapshotAsset> Assets);

/// <summary>
/// A snapshot whose every asset was rehashed against its manifest and the snapshot record; Assets
/// carry their managed content paths for the translation worker.
/// </summary>
internal sealed record VerifiedKnowledgeSnapshot(
    string SnapshotId,
    DateTimeOffset CreatedAt,
    IReadOnlyList<KnowledgeAsset> Assets);
