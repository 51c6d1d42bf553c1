/*
 * Immutable inputs for importing one knowledge source: path, asset kind, languages and domain.
 */
namespace Pelrenor.Infrastructure.LocalData;

public sealed record KnowledgeImportRequest(
    string SourcePath,
    KnowledgeAssetKind Kind,
    string SourceLanguage,
    string TargetLanguage,
    string Domain);
