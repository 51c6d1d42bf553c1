/*
 * Loads the workspace for the command's scope and builds a grouping policy from the auto-merge
 * threshold. It passes both, with the source language and overrides, to the grouping service and
 * returns the analysis as the result value. A load that yields no workspace returns the loader's
 * error unchanged. Argument or invalid-operation exceptions from the policy or the analysis become
 * "grouping.invalid", and cancellation through this call's token becomes a canceled result.
 * Anything else becomes the store-failure error.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record AnalyzeCadGroupingCommand(
    OperationScope Scope,
    string SourceLanguage,
    double AutoMergeThreshold,
    IReadOnlyList<CadGroupingOverride> Overrides);

/// <summary>
/// Groups the scope's CAD objects at the workspace's current revision; nothing is written.
/// </summary>
public sealed class AnalyzeCadGroupingHandler
{
    private readonly IWorkspaceStore _store;
    private readonly CadGroupingService _groupingService;

    public AnalyzeCadGroupingHandler(IWorkspaceStore store, CadGroupingService? groupingService = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A null service argument gets a default CadGroupingService, so a caller passes one only
        // to replace it.
        _groupingService = groupingService ?? new CadGroupingService();
    }

    public async Task<ApplicationResult<CadGroupingAnalysis>> HandleAsync(
        AnalyzeCadGroupingCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var loaded = await WorkspaceErrors.LoadScopeAsync(_store, command.Scope, cancellationToken).ConfigureAwait(false);
            if (loaded.Value is not { } workspace)
            {
                return ApplicationResult<CadGroupingAnalysis>.Failure(loaded.Error!);
            }

            // Only the policy and the analysis sit in this inner try. The same exception types
            // thrown while loading reach the outer catch-all and become a store failure, not
            // "grouping.invalid".
            try
            {
                return ApplicationResult<CadGroupingAnalysis>.Success(_groupingService.Analyze(
                    workspace,
                    command.Scope,
                    command.SourceLanguage,
                    command.Overrides,
                    CadGroupingPolicy.Create(command.AutoMergeThreshold)));
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                return ApplicationResult<CadGroupingAnalysis>.Failure(
                    new ApplicationError("grouping.invalid", exception.Message));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<CadGroupingAnalysis>.Canceled();
        }
        catch
        {
            return ApplicationResult<CadGroupingAnalysis>.Failure(WorkspaceErrors.StoreFailed());
        }
    }
}
