/*
 * Pairs a stage's resulting value with the snapshot describing that stage.
 */
namespace Pelrenor.AgentWorkflow;

internal sealed record TranslationWorkflowStep<T>(
    T Value,
    TranslationStageSnapshot Snapshot);
