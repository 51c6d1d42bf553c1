/*
 * Decides each scoped unit's layout from caller-supplied native probes. For every item in scope
 * order, the unit, source and translation are resolved, the factory rebuilds that translation's
 * layout candidates, and the shared solver step chooses among them. Each result item pairs the
 * evidence as received with the rebuilt candidates and the decision. The whole result carries the
 * workspace revision, drawing identity and drawing instance.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Native measurements of one unit's layout candidates, taken in the drawing state the
/// fingerprints and DrawingInstanceId describe.
/// </summary>
public sealed record CadLayoutProbeSet(
    UnitId UnitId,
    CandidateId TranslationCandidateId,
    string ProbeVersion,
    string DrawingInstanceId,
    string SourceFingerprint,
    string StyleFingerprint,
    string GeometryFingerprint,
    IReadOnlyList<CadLayoutProbeResult> Probes);

/// <summary>
/// Items follow Scope.ExplicitUnitIds exactly, in the same order.
/// </summary>
public sealed record EvaluateCadLayoutCommand(
    OperationScope Scope,
    IReadOnlyList<CadLayoutProbeSet> Items);

/// <summary>
/// Candidates are the list rebuilt from the workspace, the same list the decision was made over,
/// not anything the caller sent.
/// </summary>
public sealed record CadLayoutEvaluation(
    CadLayoutProbeSet Evidence,
    IReadOnlyList<CadLayoutCandidate> Candidates,
    CadLayoutDecision Decision);

/// <summary>
/// Revision and drawing fields come from the workspace as loaded for this call.
/// </summary>
public sealed record EvaluateCadLayoutResult(
    WorkspaceRevision Revision,
    string DrawingIdentity,
    string DrawingInstanceId,
    IReadOnlyList<CadLayoutEvaluation> Items);

/// <summary>
/// Decides each unit's layout from its native probes: the candidates are rebuilt from the current
/// workspace, so a probe for other text or another source state is stale. Nothing is written.
/// </summary>
public sealed class EvaluateCadLayoutHandler
{
    private readonly IWorkspaceStore _store;
    private readonly CadLayoutCandidateFactory _factory;
    private readonly CadLayoutSolver _solver;

    public EvaluateCadLayoutHandler(
        IWorkspaceStore store,
        CadLayoutCandidateFactory? factory = null,
        CadLayoutSolver? solver = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _factory = factory ?? new CadLayoutCandidateFactory();
        _solver = solver ?? new CadLayoutSolver();
    }

    public async Task<ApplicationResult<EvaluateCadLayoutResult>> HandleAsync(
        EvaluateCadLayoutCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var loaded = await WorkspaceErrors.LoadScopeAsync(_store, command.Scope, cancellationToken).ConfigureAwait(false);
            if (loaded.Value is not { } workspace)
            {
                return ApplicationResult<EvaluateCadLayoutResult>.Failure(loaded.Error!);
            }

            try
            {
                // Item order must equal the scope's explicit unit order exactly, and an empty item
                // list is rejected as "layout.invalid".
                CadLayoutInputs.RequireScopeOrder(command.Scope, command.Items.Select(static item => item.UnitId));
                // ToArray forces every lookup and decision inside this try, so the first item that
                // fails ends the call with "layout.invalid" and no partial results.
                var items = command.Items.Select(item =>
                {
                    var (unit, source, candidate) = CadLayoutInputs.Resolve(
                        workspace, item.UnitId, item.TranslationCandidateId);
                    // The same candidate list goes to the result and to the solver, so the
                    // reported candidates are exactly the ones that were judged.
                    var layouts = _factory.Create(unit, source, candidate);
                    // An unsupported probe version in any item throws from Decide and fails the
                    // whole evaluation.
                    return new CadLayoutEvaluation(
                        item,
                        layouts,
                        CadLayoutInputs.Decide(_solver, workspace, source, candidate, layouts, item));
                }).ToArray();
                return ApplicationResult<EvaluateCadLayoutResult>.Success(new EvaluateCadLayoutResult(
                    workspace.Revision,
                    workspace.DrawingIdentity,
                    workspace.DrawingInstanceId,
                    items));
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                return ApplicationResult<EvaluateCadLayoutResult>.Failure(
                    new ApplicationError("layout.invalid", exception.Message));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<EvaluateCadLayoutResult>.Canceled();
        }
        catch
        {
            // Any other exception, including a cancellation not requested through this token,
            // becomes the store-failure error.
            return ApplicationResult<EvaluateCadLayoutResult>.Failure(WorkspaceErrors.StoreFailed());
        }
    }
}
