/*
 * Loads the scoped workspace and handles each selection in scope order. For each one it resolves
 * the unit, its CAD source snapshot and the chosen translation candidate, then has the layout
 * factory build that translation's layout candidates. The result carries the workspace revision,
 * drawing identity, drawing instance and current layout policy version next to the candidate sets.
 * CadLayoutInputs holds the scope-order check, the lookup and the solver call that the evaluation
 * and writeback handlers also use. Each caller turns that class's InvalidOperationException into
 * its own error code.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Builds the layout candidates of each selected translation against the current CAD source
/// snapshot; nothing is written.
/// </summary>
public sealed class BuildCadLayoutCandidatesHandler
{
    private readonly IWorkspaceStore _store;
    private readonly CadLayoutCandidateFactory _factory;

    public BuildCadLayoutCandidatesHandler(IWorkspaceStore store, CadLayoutCandidateFactory? factory = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _factory = factory ?? new CadLayoutCandidateFactory();
    }

    public async Task<ApplicationResult<BuildCadLayoutCandidatesResult>> HandleAsync(
        BuildCadLayoutCandidatesCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var loaded = await WorkspaceErrors.LoadScopeAsync(_store, command.Scope, cancellationToken).ConfigureAwait(false);
            if (loaded.Value is not { } workspace)
            {
                return ApplicationResult<BuildCadLayoutCandidatesResult>.Failure(loaded.Error!);
            }

            try
            {
                // The order check runs before any lookup. For example, scope [A, B] with
                // selections [B, A] or [A] fails as "layout.invalid" before the factory is called.
                CadLayoutInputs.RequireScopeOrder(command.Scope, command.Selections.Select(static item => item.UnitId));
                // Select is lazy; ToArray forces every lookup and factory call inside this try, so
                // their exceptions are caught here. The first failing selection fails the whole
                // call with no partial result.
                var items = command.Selections.Select(selection =>
                {
                    var (unit, source, candidate) = CadLayoutInputs.Resolve(
                        workspace, selection.UnitId, selection.TranslationCandidateId);
                    return new CadLayoutCandidateSet(unit, candidate, source, _factory.Create(unit, source, candidate));
                }).ToArray();
                return ApplicationResult<BuildCadLayoutCandidatesResult>.Success(new BuildCadLayoutCandidatesResult(
                    workspace.Revision,
                    workspace.DrawingIdentity,
                    workspace.DrawingInstanceId,
                    CadLayoutPolicy.CurrentVersion,
                    items));
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                return ApplicationResult<BuildCadLayoutCandidatesResult>.Failure(
                    new ApplicationError("layout.invalid", exception.Message));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<BuildCadLayoutCandidatesResult>.Canceled();
        }
        catch
        {
            return ApplicationResult<BuildCadLayoutCandidatesResult>.Failure(WorkspaceErrors.StoreFailed());
        }
    }
}

/// <summary>
/// Lookups shared by the layout and writeback handlers; a failed lookup throws
/// InvalidOperationException, which the handlers turn into an error result.
/// </summary>
internal static class CadLayoutInputs
{
    public static void RequireScopeOrder(OperationScope scope, IEnumerable<UnitId> unitIds)
    {
        var ordered = unitIds.ToArray();
        // An empty list is always rejected, even when the scope's explicit list is empty.
        // Otherwise the match is element by element, so duplicates must appear in the same
        // positions in both lists.
        if (ordered.Length == 0 || !scope.ExplicitUnitIds.SequenceEqual(ordered))
        {
            throw new InvalidOperationException("Layout items must exactly match the ordered explicit scope.");
        }
    }

    public static (TranslationUnit Unit, CadSourceSnapshot Source, TranslationCandidate Candidate) Resolve(
        Workspace workspace,
        UnitId unitId,
        CandidateId candidateId)
    {
        // The lookup short-circuits. A missing unit and a unit whose source is missing give the
        // same message.
        if (!workspace.TryGetUnit(unitId, out var unit) || !workspace.TryGetSource(unit.SourceId, out var source))
        {
            throw new InvalidOperationException($"Unit '{unitId}' is not in the workspace.");
        }

        // SingleOrDefault throws InvalidOperationException on its own when two candidates share
        // the ID. That case therefore reaches callers the same way as a missing candidate.
        var candidate = workspace.GetCandidates(unitId).SingleOrDefault(item => item.Id == candidateId)
            ?? throw new InvalidOperationException($"Candidate '{candidateId}' does not exist for unit '{unitId}'.");
        return (unit, source, candidate);
    }

    /// <summary>
    /// Runs the solver for one probe set against the workspace's drawing instance and the unit's
    /// current source fingerprint. A shortened translation that still does not fit asks for manual
    /// layout rather than another shortening.
    /// </summary>
    public static CadLayoutDecision Decide(
        CadLayoutSolver solver,
        Workspace workspace,
        CadSourceSnapshot source,
        TranslationCandidate candidate,
        IReadOnlyList<CadLayoutCandidate> layouts,
        CadLayoutProbeSet evidence)
    {
        // Checked before the solver runs, so an unsupported probe set is rejected without any
        // evaluation.
        if (!CadLayoutProbeVersions.IsSupported(evidence.ProbeVersion))
        {
            throw new InvalidOperationException("Layout probe version is unsupported.");
        }

        // The set's own DrawingInstanceId and SourceFingerprint fields are not passed. The solver
        // gets the workspace's drawing instance and the source's current fingerprint instead,
        // while the style and geometry fingerprints come from the evidence. The last flag is true
        // only for an exact, case-sensitive match of the shorten-for-layout intent.
        return solver.Select(
            layouts,
            evidence.Probes,
            evidence.ProbeVersion,
            workspace.DrawingInstanceId,
            source.SourceFingerprint,
            evidence.StyleFingerprint,
            evidence.GeometryFingerprint,
            string.Equals(candidate.Intent, TranslationIntents.ShortenForLayout, StringComparison.Ordinal));
    }
}
