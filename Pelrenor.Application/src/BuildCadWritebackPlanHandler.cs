/*
 * Turns adopted layouts into a writeback plan. Each adoption is resolved against the loaded
 * workspace, its layout candidates are rebuilt, and the solver runs again on that adoption's probe
 * set. The checked selections go to PlanCadWriteback with one timestamp. The store saves the
 * updated workspace as a new plan for the operation ID, passing the loaded revision. The plan
 * returned is the one in the updated workspace whose OperationId equals the command's. Validation
 * failures become "writeback.plan_invalid", with the usual cancel and store-failure mapping around
 * them.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// The layout candidate chosen for one unit and who chose it.
/// </summary>
public sealed record CadLayoutAdoption(
    UnitId UnitId,
    CandidateId TranslationCandidateId,
    string LayoutCandidateId,
    CadLayoutAdoptionSource Source);

/// <summary>
/// Adoptions follow Scope.ExplicitUnitIds exactly, in the same order; LayoutEvidence holds one
/// probe set per adopted unit and translation.
/// </summary>
public sealed record BuildCadWritebackPlanCommand(
    OperationId OperationId,
    OperationScope Scope,
    IReadOnlyList<CadLayoutProbeSet> LayoutEvidence,
    IReadOnlyList<CadLayoutAdoption> Adoptions,
    string Mode,
    string TargetLanguage,
    string TargetLayer,
    string DeliveryPolicy);

/// <summary>
/// Freezes a writeback plan from adopted layouts. Each adoption must be accepted by its native
/// evidence, and an adoption made by a policy must be the solver's recommendation. The plan is
/// stored as a new workspace revision.
/// </summary>
public sealed class BuildCadWritebackPlanHandler
{
    private readonly IWorkspaceStore _store;
    private readonly CadLayoutCandidateFactory _factory;
    private readonly CadLayoutSolver _solver;

    public BuildCadWritebackPlanHandler(
        IWorkspaceStore store,
        CadLayoutCandidateFactory? factory = null,
        CadLayoutSolver? solver = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _factory = factory ?? new CadLayoutCandidateFactory();
        _solver = solver ?? new CadLayoutSolver();
    }

    public async Task<ApplicationResult<CadWritebackPlan>> HandleAsync(
        BuildCadWritebackPlanCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var loaded = await WorkspaceErrors.LoadScopeAsync(_store, command.Scope, cancellationToken).ConfigureAwait(false);
            if (loaded.Value is not { } workspace)
            {
                return ApplicationResult<CadWritebackPlan>.Failure(loaded.Error!);
            }

            Workspace updated;
            try
            {
                // No RequireScopeOrder call is made here; the adoptions reach PlanCadWriteback in
                // the order given. ToArray runs every Select check inside this try.
                var selections = command.Adoptions.Select(adoption => Select(workspace, command, adoption)).ToArray();
                updated = workspace.PlanCadWriteback(
                    command.OperationId,
                    command.Scope,
                    selections,
                    command.Mode,
                    command.TargetLanguage,
                    command.TargetLayer,
                    command.DeliveryPolicy,
                    DateTimeOffset.UtcNow);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                return ApplicationResult<CadWritebackPlan>.Failure(
                    new ApplicationError("writeback.plan_invalid", exception.Message));
            }

            // The loaded revision is passed, not the updated one, together with the operation ID
            // the plan was built under.
            var write = await _store.SaveNewWritebackPlanAsync(
                command.OperationId,
                updated,
                workspace.Revision,
                cancellationToken).ConfigureAwait(false);
            // Single throws if no operation, or more than one, carries this OperationId. That
            // throw is outside the inner try, so it becomes the store-failure error rather than
            // "writeback.plan_invalid".
            return WorkspaceErrors.FromWrite(write) is { } error
                ? ApplicationResult<CadWritebackPlan>.Failure(error)
                : ApplicationResult<CadWritebackPlan>.Success(updated.CadWritebackOperations
                    .Single(operation => operation.Plan.OperationId == command.OperationId)
                    .Plan);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<CadWritebackPlan>.Canceled();
        }
        catch
        {
            return ApplicationResult<CadWritebackPlan>.Failure(WorkspaceErrors.StoreFailed());
        }
    }

    private CadWritebackSelection Select(Workspace workspace, BuildCadWritebackPlanCommand command, CadLayoutAdoption adoption)
    {
        var (unit, source, candidate) = CadLayoutInputs.Resolve(workspace, adoption.UnitId, adoption.TranslationCandidateId);
        // Evidence is matched on both unit and translation candidate. A pair with no probe set
        // fails, and so does a pair with two.
        var evidence = command.LayoutEvidence
            .Where(item => item.UnitId == adoption.UnitId && item.TranslationCandidateId == adoption.TranslationCandidateId)
            .ToArray();
        if (evidence.Length != 1)
        {
            throw new InvalidOperationException($"Unit '{adoption.UnitId}' needs exactly one layout evidence set.");
        }

        // Candidates are rebuilt from the current workspace, so an ID taken from a build over
        // earlier text or source state is not found and counts as not current.
        var layouts = _factory.Create(unit, source, candidate);
        var layout = layouts.SingleOrDefault(item => string.Equals(item.CandidateId, adoption.LayoutCandidateId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"Layout candidate '{adoption.LayoutCandidateId}' is not current.");
        var decision = CadLayoutInputs.Decide(_solver, workspace, source, candidate, layouts, evidence[0]);
        // Since && binds tighter than ||, this reads: not accepted, or adopted by a non-user
        // source and not the recommendation. Example: a user may adopt an accepted candidate the
        // solver did not recommend, but a policy adoption of that same candidate is rejected.
        // Single also throws if the solver returned no evaluation for this candidate.
        if (!decision.Evaluations.Single(item => item.CandidateId == layout.CandidateId).Accepted ||
            adoption.Source != CadLayoutAdoptionSource.User &&
            decision.RecommendedCandidate?.CandidateId != layout.CandidateId)
        {
            throw new InvalidOperationException($"Layout candidate '{layout.CandidateId}' is not authorized by its native evidence.");
        }

        // The probe is picked by the layout's CandidateHash. If the evidence does not hold exactly
        // one probe with that hash, Single throws and the plan fails as "writeback.plan_invalid".
        return new CadWritebackSelection(
            unit.Id,
            candidate.Id,
            layout,
            evidence[0].Probes.Single(probe => probe.CandidateHash == layout.CandidateHash),
            adoption.Source);
    }
}
