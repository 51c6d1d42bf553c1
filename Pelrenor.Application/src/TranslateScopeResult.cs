/*
 * Output of a scope translation: workspace revision, produced candidates, overall outcome and
 * metrics.
 */
using System.Collections.Generic;
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record TranslateScopeResult(
    WorkspaceRevision Revision,
    IReadOnlyList<TranslationCandidate> Candidates,
    TranslationOperationOutcome Outcome,
    TranslationOperationMetrics Metrics);
