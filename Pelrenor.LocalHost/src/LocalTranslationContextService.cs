/*
 * Builds the languages, domain and knowledge snapshot that a local translation run works from,
 * using the runtime settings and, when a real snapshot id is given, the knowledge repository.
 * ResolveAsync reads the settings before it loads any snapshot, so a settings failure ends the
 * call first. Verified assets are copied into worker assets, and KindName turns each asset's kind
 * into its contract string.
 */
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Infrastructure.LocalData;

namespace Pelrenor.LocalHost;

/// <summary>
/// The resolved context: the three strings after defaulting, plus the snapshot that the worker
/// reads.
/// </summary>
internal sealed record LocalTranslationContext(
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    TranslationWorkerKnowledgeSnapshot KnowledgeSnapshot);

/// <summary>
/// Completes a translate_scope request from the host's own data: blank languages and domain take
/// the defaults of the current settings, and the knowledge snapshot id becomes the verified
/// snapshot the worker reads ("snapshot_empty", the request default, is the empty snapshot).
/// </summary>
internal sealed class LocalTranslationContextService
{
    private readonly RuntimeSettingsStore _settings;
    private readonly KnowledgeRepository _knowledge;

    public LocalTranslationContextService(RuntimeSettingsStore settings, KnowledgeRepository knowledge)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _knowledge = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
    }

    /// <summary>
    /// A snapshot that is missing surfaces as FileNotFoundException or
    /// DirectoryNotFoundException; one that fails its checks as a LocalData exception.
    /// </summary>
    public async Task<LocalTranslationContext> ResolveAsync(
        string? sourceLanguage,
        string? targetLanguage,
        string? domain,
        string? knowledgeSnapshotId,
        CancellationToken cancellationToken)
    {
        var settings = (await _settings.GetAsync(cancellationToken).ConfigureAwait(false)).Settings;
        var snapshot = TranslationWorkerKnowledgeSnapshot.Empty;
        // A blank id, or the empty snapshot's own id, skips the repository, so the empty snapshot
        // needs no stored data. The comparison is ordinal, so an id that differs from it only in
        // case is looked up.
        if (!string.IsNullOrWhiteSpace(knowledgeSnapshotId) &&
            !string.Equals(knowledgeSnapshotId, TranslationWorkerKnowledgeSnapshot.Empty.SnapshotId, StringComparison.Ordinal))
        {
            var verified = await _knowledge.LoadVerifiedSnapshotForWorkerAsync(knowledgeSnapshotId, cancellationToken)
                .ConfigureAwait(false);
            // Assets keep the verified order. A kind that KindName does not know throws and fails
            // the whole resolve.
            snapshot = new TranslationWorkerKnowledgeSnapshot(
                verified.SnapshotId,
                verified.Assets.Select(asset => new TranslationWorkerKnowledgeAsset(
                    asset.AssetId,
                    KindName(asset.Kind),
                    asset.ContentSha256,
                    asset.ContentSizeBytes,
                    asset.ManagedContentPath)).ToArray());
        }

        // Whitespace-only values count as blank. For example, a source language of "  " takes
        // settings.DefaultSourceLanguage, while "fr" is kept as given.
        return new LocalTranslationContext(
            string.IsNullOrWhiteSpace(sourceLanguage) ? settings.DefaultSourceLanguage : sourceLanguage,
            string.IsNullOrWhiteSpace(targetLanguage) ? settings.DefaultTargetLanguage : targetLanguage,
            string.IsNullOrWhiteSpace(domain) ? settings.DefaultDomain : domain,
            snapshot);
    }

    /// <summary>
    /// ParseKind is the inverse of this mapping, so the two switches must list the same kinds.
    /// </summary>
    internal static string KindName(KnowledgeAssetKind kind) => kind switch
    {
        KnowledgeAssetKind.Glossary => KnowledgeAssetKinds.Glossary,
        KnowledgeAssetKind.TranslationMemory => KnowledgeAssetKinds.TranslationMemory,
        KnowledgeAssetKind.ContextMemory => KnowledgeAssetKinds.ContextMemory,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Null, or any string other than the three constants,
    /// throws ArgumentException.
    /// </summary>
    internal static KnowledgeAssetKind ParseKind(string kind) => kind switch
    {
        KnowledgeAssetKinds.Glossary => KnowledgeAssetKind.Glossary,
        KnowledgeAssetKinds.TranslationMemory => KnowledgeAssetKind.TranslationMemory,
        KnowledgeAssetKinds.ContextMemory => KnowledgeAssetKind.ContextMemory,
        _ => throw new ArgumentException("Knowledge asset kind is unknown.", nameof(kind))
    };
}
