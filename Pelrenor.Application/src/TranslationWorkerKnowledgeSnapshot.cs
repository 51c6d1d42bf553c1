/*
 * Immutable record grouping a list of knowledge assets under one snapshot id.
 */
using System.Collections.Immutable;

namespace Pelrenor.Application;

public sealed record TranslationWorkerKnowledgeSnapshot(
    string SnapshotId,
    IReadOnlyList<TranslationWorkerKnowledgeAsset> Assets)
{
    /// <summary>
    /// One instance with no assets, created once and returned on every access.
    /// </summary>
    public static TranslationWorkerKnowledgeSnapshot Empty { get; } = new("snapshot_empty", []);
}
