/*
 * Immutable record holding one knowledge asset's identity, kind, SHA-256 digest, byte size and
 * managed path.
 */
namespace Pelrenor.Application;

public sealed record TranslationWorkerKnowledgeAsset(
    string AssetId,
    string Kind,
    string ContentSha256,
    long ContentSizeBytes,
    string ManagedContentPath);
