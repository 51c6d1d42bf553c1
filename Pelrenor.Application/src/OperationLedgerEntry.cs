/*
 * Holds the ledger record for one translation operation. Start rejects a null scope and a blank
 * target language, then builds an entry marked Running with only its start time set. The finish
 * time, result revision, error code, outcome and metrics are left null.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record OperationLedgerEntry(
    OperationId OperationId,
    OperationScope Scope,
    string TargetLanguage,
    OperationExecutionStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt = null,
    WorkspaceRevision? ResultRevision = null,
    string? ErrorCode = null,
    TranslationOperationOutcome? Outcome = null,
    TranslationOperationMetrics? Metrics = null)
{
    public static OperationLedgerEntry Start(
        OperationId operationId,
        OperationScope scope,
        string targetLanguage,
        DateTimeOffset startedAt)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // Whitespace-only languages are rejected as well. The stored value is trimmed, so " fr "
        // becomes "fr".
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("Target language cannot be empty.", nameof(targetLanguage));
        }

        return new OperationLedgerEntry(
            operationId,
            scope,
            targetLanguage.Trim(),
            OperationExecutionStatus.Running,
            startedAt);
    }
}
