/*
 * Holds an immutable translation workspace for one CAD drawing: the extracted text sources, the
 * translation units bound to them, the translation runs, per-unit review state with its history,
 * and planned or completed writebacks into the drawing. Each change validates its input against
 * the current instance and returns a new Workspace with the revision advanced by one. The one
 * exception is a repeated identical writeback receipt, which returns the same instance. Methods
 * that take an OperationScope require the scope's workspace ID and base revision to equal the
 * current ones, so a caller working from an older instance is refused. Candidate IDs are kept
 * unique across translation runs and manual candidates, so lookups can key on them.
 */
using System.Collections.ObjectModel;

namespace Pelrenor.Domain;

/// <summary>
/// Every field is set in the private constructor and never reassigned; changes produce a new
/// instance instead.
/// </summary>
public sealed class Workspace
{
    /// <summary>
    /// These lookups are built once per instance from Units, CadDocument.Sources and ReviewStates.
    /// Because instances are never modified, the lookups stay consistent with those lists.
    /// </summary>
    private readonly IReadOnlyDictionary<UnitId, TranslationUnit> _unitsById;
    private readonly IReadOnlyDictionary<SourceId, CadSourceSnapshot> _sourcesById;
    private readonly IReadOnlyDictionary<UnitId, WorkspaceReviewState> _reviewStatesByUnitId;

    /// <summary>
    /// The constructor is private, so every instance comes from Create or a change method that has
    /// already checked its inputs. Null review states fall back to defaults for the given units,
    /// and null history falls back to an empty list. The ToDictionary calls throw if two units,
    /// sources or review states share an ID.
    /// </summary>
    private Workspace(
        WorkspaceId id,
        CadLayoutDocument cadDocument,
        WorkspaceRevision revision,
        IReadOnlyList<TranslationUnit> units,
        IReadOnlyList<CompletedTranslationOperation> translationOperations,
        IReadOnlyList<CompletedCadWritebackOperation> cadWritebackOperations,
        IReadOnlyList<WorkspaceReviewState>? reviewStates = null,
        IReadOnlyList<ReviewHistoryEntry>? reviewHistory = null)
    {
        Id = id;
        CadDocument = cadDocument;
        Revision = revision;
        Units = units;
        TranslationOperations = translationOperations;
        CadWritebackOperations = cadWritebackOperations;
        ReviewStates = reviewStates ?? ReviewStateDefaults.Create(units);
        ReviewHistory = reviewHistory ?? Array.Empty<ReviewHistoryEntry>();
        _unitsById = units.ToDictionary(static unit => unit.Id);
        _sourcesById = cadDocument.Sources.ToDictionary(static source => source.Id);
        _reviewStatesByUnitId = ReviewStates.ToDictionary(static state => state.UnitId);
    }

    public WorkspaceId Id { get; }
    public CadLayoutDocument CadDocument { get; }
    /// <summary>
    /// Both drawing values are read through CadDocument. Because AttachCadScope swaps in a merged
    /// document, the instance ID reported here can change after a merge.
    /// </summary>
    public string DrawingIdentity => CadDocument.DrawingIdentity;
    public string DrawingInstanceId => CadDocument.DrawingInstanceId;
    public WorkspaceRevision Revision { get; }
    public IReadOnlyList<TranslationUnit> Units { get; }
    public IReadOnlyList<CompletedTranslationOperation> TranslationOperations { get; }
    public IReadOnlyList<CompletedCadWritebackOperation> CadWritebackOperations { get; }
    public IReadOnlyList<WorkspaceReviewState> ReviewStates { get; }
    public IReadOnlyList<ReviewHistoryEntry> ReviewHistory { get; }

    /// <summary>
    /// Starts a workspace at revision 1 with no translation runs, no writebacks, empty history and
    /// a default review state for each unit. The unit sequence is materialized once, so it is
    /// enumerated a single time.
    /// </summary>
    public static Workspace Create(
        WorkspaceId id,
        CadLayoutDocument cadDocument,
        IEnumerable<TranslationUnit> units)
    {
        ArgumentNullException.ThrowIfNull(cadDocument);
        ArgumentNullException.ThrowIfNull(units);

        var translationUnits = units.ToArray();
        // Duplicate unit IDs are rejected here with an ArgumentException naming the parameter,
        // instead of failing later in the constructor's ToDictionary.
        if (translationUnits
                .Select(static unit => unit.Id)
                .Distinct()
                .Count() != translationUnits.Length)
        {
            throw new ArgumentException("Workspace cannot contain duplicate unit IDs.", nameof(units));
        }

        var sourcesById = cadDocument.Sources.ToDictionary(static source => source.Id);
        // Each unit must point at a source in the document whose normalized text and fingerprint
        // equal the unit's under ordinal comparison. A single mismatching unit rejects the whole
        // set.
        foreach (var unit in translationUnits)
        {
            if (!sourcesById.TryGetValue(unit.SourceId, out var source) ||
                !string.Equals(unit.SourceText, source.NormalizedText, StringComparison.Ordinal) ||
                !string.Equals(
                    unit.SourceFingerprint,
                    source.SourceFingerprint,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Translation units must reference matching CAD source snapshots.",
                    nameof(units));
            }
        }

        return new Workspace(
            id,
            cadDocument,
            WorkspaceRevision.From(1),
            new ReadOnlyCollection<TranslationUnit>(translationUnits),
            [],
            [],
            ReviewStateDefaults.Create(translationUnits),
            []);
    }

    /// <summary>
    /// Merges a newly extracted subset of the same drawing into this workspace. Units and sources
    /// already bound must come back with unchanged facts, and new ones are appended. The result
    /// keeps this workspace's ID, translation runs, writebacks, existing review states and history,
    /// and advances the revision by one.
    /// </summary>
    public Workspace AttachCadScope(CadLayoutDocument document, IReadOnlyList<TranslationUnit> units)
    {
        // Only the drawing identity must match. The drawing instance ID may differ, and the
        // incoming one is used for the merged document.
        if (document.DrawingIdentity != DrawingIdentity || units.Count == 0)
        {
            throw new ArgumentException("图纸身份不匹配或显式范围为空。");
        }

        // Building a throwaway workspace reuses Create's checks: no duplicate unit IDs, and every
        // unit matches its snapshot in the incoming document.
        var incoming = Create(Id, document, units);
        // Requires exactly one unit per incoming source. For example, three sources with units on
        // A, A and B pass Create, but give 2 distinct source IDs against 3 units and throw here.
        if (document.Sources.Count != units.Count ||
            units.Select(static unit => unit.SourceId).Distinct().Count() != units.Count)
        {
            throw new ArgumentException("显式 unit 与 CAD source 必须一一对应。");
        }

        foreach (var unit in incoming.Units)
        {
            // A unit ID already present must keep its source, fingerprint and text. Any difference
            // means the drawing changed under existing work, and the merge is refused instead of
            // overwriting it.
            if (TryGetUnit(unit.Id, out var existingUnit))
            {
                if (existingUnit.SourceId != unit.SourceId ||
                    existingUnit.SourceFingerprint != unit.SourceFingerprint ||
                    existingUnit.SourceText != unit.SourceText)
                {
                    throw new CadSourceChangedException("已绑定源对象发生变化，请明确重建工作区并重新审校。");
                }
            }

            // A unit ID new to the workspace may not reuse a source that any existing unit is
            // already bound to.
            if (!_unitsById.ContainsKey(unit.Id) &&
                Units.Any(existingUnit => existingUnit.SourceId == unit.SourceId))
            {
                throw new CadSourceChangedException("同一个源对象不能追加为另一 unit，请明确重建工作区。");
            }

            // For a source already known, the stored fingerprint must equal the unit's. The object
            // type must also match ordinally, and the object handle must match ignoring case.
            if (TryGetSource(unit.SourceId, out var existingSource))
            {
                var incomingSource = incoming.CadDocument.Sources.Single(item => item.Id == unit.SourceId);
                if (existingSource.SourceFingerprint != unit.SourceFingerprint ||
                    !string.Equals(
                        existingSource.ObjectHandle,
                        incomingSource.ObjectHandle,
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        existingSource.ObjectType,
                        incomingSource.ObjectType,
                        StringComparison.Ordinal))
                {
                    throw new CadSourceChangedException("已绑定 CAD 源身份或文字发生变化，不能自动覆盖。");
                }
            }
        }

        // Only units whose IDs are new here get fresh review states below; units already present
        // keep their existing state.
        var newUnits = incoming.Units.Where(unit => !_unitsById.ContainsKey(unit.Id)).ToArray();
        var incomingSources = incoming.CadDocument.Sources.ToDictionary(static source => source.Id);
        // Known sources keep their original position but take the incoming snapshot, and sources
        // new to the workspace are appended after them. Units are merged the same way just below.
        var mergedSources = CadDocument.Sources
            .Select(source => incomingSources.TryGetValue(source.Id, out var incomingSource)
                ? incomingSource
                : source)
            .Concat(incoming.CadDocument.Sources.Where(source => !_sourcesById.ContainsKey(source.Id)))
            .ToArray();
        var incomingUnits = incoming.Units.ToDictionary(static unit => unit.Id);
        var mergedUnits = Units
            .Select(unit => incomingUnits.TryGetValue(unit.Id, out var incomingUnit) ? incomingUnit : unit)
            .Concat(newUnits)
            .ToArray();
        // The merged document keeps this workspace's drawing identity. It takes the instance ID,
        // the skipped count and the extraction time from the incoming document.
        var mergedDocument = CadLayoutDocument.Create(
            DrawingIdentity,
            document.DrawingInstanceId,
            mergedSources,
            document.LegacyTranslationSkippedCount,
            document.ExtractedAt);

        return new Workspace(
            Id,
            mergedDocument,
            Revision.Next(),
            mergedUnits,
            TranslationOperations,
            CadWritebackOperations,
            ReviewStates.Concat(ReviewStateDefaults.Create(newUnits)
                .Select(state => state with { UpdatedRevision = Revision.Next() })).ToArray(),
            ReviewHistory);
    }

    /// <summary>
    /// These are constant-time lookups over the per-instance dictionaries. On a miss they return
    /// false and the out value is default, despite the non-nullable type.
    /// </summary>
    public bool TryGetUnit(UnitId unitId, out TranslationUnit unit) =>
        _unitsById.TryGetValue(unitId, out unit!);

    public bool TryGetSource(SourceId sourceId, out CadSourceSnapshot source) =>
        _sourcesById.TryGetValue(sourceId, out source!);
    public bool TryGetReviewState(UnitId unitId, out WorkspaceReviewState state) =>
        _reviewStatesByUnitId.TryGetValue(unitId, out state!);

    /// <summary>
    /// Collects a unit's candidates from every translation run, followed by manual candidates
    /// recorded in review history. Grouping by ID keeps the first occurrence, so a run candidate
    /// wins over a manual one with the same ID. The order otherwise follows run order, then history
    /// order.
    /// </summary>
    public IReadOnlyList<TranslationCandidate> GetCandidates(UnitId unitId)
    {
        return new ReadOnlyCollection<TranslationCandidate>(TranslationOperations
            .SelectMany(static operation => operation.Candidates)
            .Where(candidate => candidate.UnitId == unitId)
            .Concat(ReviewHistory
                .Where(entry => entry.UnitId == unitId && entry.ManualCandidate is not null)
                .Select(static entry => entry.ManualCandidate!))
            .GroupBy(static candidate => candidate.Id)
            .Select(static group => group.First())
            .ToArray());
    }

    /// <summary>
    /// Picks one candidate per unit in an ordered explicit scope, either an existing candidate or a
    /// new manual one. Each pick resets the unit's decision to Undecided, keeps its protection and
    /// appends a history entry. A manual candidate is stored only inside that history entry, which
    /// is where GetCandidates and PlanCadWriteback find it later.
    /// </summary>
    public Workspace ApplyCandidate(
        OperationId operationId,
        OperationScope scope,
        IEnumerable<CandidateSelection> selections,
        DateTimeOffset appliedAt)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(selections);

        // A scope based on revision 4 is rejected once the workspace is at 5, even if the
        // intervening change touched other units.
        if (scope.WorkspaceId != Id || scope.BaseRevision != Revision)
        {
            throw new InvalidOperationException(
                "Review scope does not match the current workspace revision.");
        }

        // Operation IDs are single-use across review history, so replaying the same request throws
        // instead of applying twice.
        if (ReviewHistory.Any(entry => entry.OperationId == operationId))
        {
            throw new InvalidOperationException("Review operation ID has already been applied.");
        }

        var ordered = selections.ToArray();
        if (ordered.Length == 0)
        {
            throw new InvalidOperationException("Candidate selection cannot be empty.");
        }

        // Selections must list the scope's units in the same order with no repeats. Scope [A, B]
        // accepts selections for A then B, but not B then A.
        if (ordered.Length != scope.ExplicitUnitIds.Count ||
            ordered.Select(static item => item.UnitId).Distinct().Count() != ordered.Length ||
            !scope.ExplicitUnitIds.SequenceEqual(ordered.Select(static item => item.UnitId)))
        {
            throw new InvalidOperationException(
                "Candidate selections must exactly match the ordered explicit scope.");
        }

        // Two manual candidates in one request sharing an ID are refused here. The check against
        // existing IDs further down only sees candidates already in the workspace.
        var manualCandidateIds = ordered
            .Where(static item => item.ManualCandidate is not null)
            .Select(static item => item.ManualCandidate!.Id)
            .ToArray();
        if (manualCandidateIds.Distinct().Count() != manualCandidateIds.Length)
        {
            throw new InvalidOperationException(
                "Manual candidate IDs must be unique within the review operation.");
        }

        // All items share one new revision and work on copied states and history. A throw anywhere
        // in the loop discards these copies, so the request applies to all units or to none.
        var newRevision = Revision.Next();
        var nextStates = ReviewStates.ToDictionary(static state => state.UnitId);
        var nextHistory = ReviewHistory.ToList();
        foreach (var item in ordered)
        {
            if (!TryGetUnit(item.UnitId, out var unit) ||
                !TryGetSource(unit.SourceId, out var source))
            {
                throw new InvalidOperationException("Review unit does not exist in the workspace.");
            }

            TranslationCandidate? candidate;
            TranslationCandidate? manualCandidate = null;
            // A manual candidate must name this unit, carry the unit's current fingerprint, have
            // the source tag manual, and reproduce the source's protected runs exactly.
            if (item.ManualCandidate is not null)
            {
                if (item.ExistingCandidateId is not null)
                {
                    throw new InvalidOperationException(
                        "Candidate selection cannot contain both existing and manual candidates.");
                }

                candidate = item.ManualCandidate;
                manualCandidate = candidate;
                if (candidate.UnitId != unit.Id ||
                    !string.Equals(candidate.SourceFingerprint, unit.SourceFingerprint, StringComparison.Ordinal) ||
                    !string.Equals(candidate.Source, "manual", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Manual candidate does not match the workspace source facts.");
                }

                if (!HasExactProtectedRuns(candidate.TargetText, source.ProtectedRuns))
                {
                    throw new InvalidOperationException(
                        "Manual candidate did not preserve protected CAD runs.");
                }

                // The same pool of IDs that CompleteTranslation checks is searched here, so manual
                // and run candidates never share an ID.
                if (TranslationOperations
                        .SelectMany(static operation => operation.Candidates)
                        .Concat(ReviewHistory
                            .Where(static entry => entry.ManualCandidate is not null)
                            .Select(static entry => entry.ManualCandidate!))
                        .Any(existing => existing.Id == candidate.Id))
                {
                    throw new InvalidOperationException("Candidate ID already exists in the workspace.");
                }
            }
            else if (item.ExistingCandidateId is { } existingCandidateId)
            {
                // An existing candidate is found through GetCandidates, so it may come from a
                // translation run or an earlier manual entry. Its fingerprint must still equal the
                // unit's current one.
                candidate = GetCandidates(unit.Id).SingleOrDefault(existing => existing.Id == existingCandidateId) ??
                    throw new InvalidOperationException(
                        "Selected candidate does not exist for the unit.");
                if (!string.Equals(
                        candidate.SourceFingerprint,
                        unit.SourceFingerprint,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Selected candidate is stale for the current source.");
                }
            }
            else
            {
                throw new InvalidOperationException(
                    "Candidate selection must name an existing or manual candidate.");
            }

            // The state is replaced wholesale. The decision returns to Undecided, so a newly
            // picked candidate must be decided again, while protection is copied from the prior
            // state.
            nextStates[unit.Id] = new WorkspaceReviewState(
                unit.Id,
                candidate.Id,
                ReviewDecision.Undecided,
                nextStates[unit.Id].Protection,
                newRevision);
            nextHistory.Add(new ReviewHistoryEntry(
                operationId,
                scope,
                ReviewAction.ApplyCandidate,
                unit.Id,
                candidate.Id,
                ManualCandidate: manualCandidate,
                Decision: null,
                Reason: null,
                Protection: null,
                newRevision,
                appliedAt));
        }

        // Review states are re-sorted by each unit's index in Units, so ReviewStates lists them in
        // unit order rather than dictionary order.
        var unitOrder = Units.Select(static (unit, index) => (unit.Id, index)).ToDictionary(
            static item => item.Id,
            static item => item.index);
        return new Workspace(
            Id,
            CadDocument,
            newRevision,
            Units,
            TranslationOperations,
            CadWritebackOperations,
            new ReadOnlyCollection<WorkspaceReviewState>(
                nextStates.Values.OrderBy(state => unitOrder[state.UnitId]).ToArray()),
            new ReadOnlyCollection<ReviewHistoryEntry>(nextHistory));
    }

    /// <summary>
    /// Records Approved, Rejected, Ignored or NeedsExpert, with a reason, for each unit of an
    /// ordered scope. The selected candidate and the protection stay as they were, and Undecided
    /// cannot be set through this method.
    /// </summary>
    public Workspace SetReviewDecision(
        OperationId operationId,
        OperationScope scope,
        IEnumerable<ReviewDecisionSelection> selections,
        DateTimeOffset decidedAt)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(selections);

        if (scope.WorkspaceId != Id || scope.BaseRevision != Revision)
        {
            throw new InvalidOperationException(
                "Review scope does not match the current workspace revision.");
        }

        if (ReviewHistory.Any(entry => entry.OperationId == operationId))
        {
            throw new InvalidOperationException("Review operation ID has already been applied.");
        }

        var items = selections.ToArray();
        // Applies the shared scope check: the selection is non-empty, has no repeats, follows the
        // scope order exactly and names only existing units.
        ValidateReviewMutationScope(scope, items.Select(static item => item.UnitId));

        var newRevision = Revision.Next();
        var nextStates = ReviewStates.ToDictionary(static state => state.UnitId);
        var nextHistory = ReviewHistory.ToList();
        foreach (var item in items)
        {
            // Any value outside these four is refused, including Undecided and integers cast to
            // the enum.
            if (item.Decision is not (ReviewDecision.Approved or ReviewDecision.Rejected
                or ReviewDecision.Ignored or ReviewDecision.NeedsExpert))
            {
                throw new InvalidOperationException("Review decision is invalid.");
            }
            // A reason needs non-whitespace content, at most 1024 characters counted before
            // trimming, and no NUL character. The trimmed form is what goes into history.
            if (string.IsNullOrWhiteSpace(item.Reason) || item.Reason.Length > 1024 || item.Reason.IndexOf('\0') >= 0)
            {
                throw new InvalidOperationException("Review decision reason is invalid.");
            }
            if (!nextStates.TryGetValue(item.UnitId, out var state))
            {
                throw new InvalidOperationException("Review unit does not exist in the workspace.");
            }
            nextStates[item.UnitId] = state with { Decision = item.Decision, UpdatedRevision = newRevision };
            nextHistory.Add(new ReviewHistoryEntry(
                operationId,
                scope,
                ReviewAction.SetReviewDecision,
                item.UnitId,
                CandidateId: null,
                ManualCandidate: null,
                item.Decision,
                item.Reason.Trim(),
                Protection: null,
                newRevision,
                decidedAt));
        }

        return RebuildWithReviewState(newRevision, nextStates, nextHistory);
    }

    /// <summary>
    /// Sets None, ManualLocked or ExcludedFromAuto per unit under the same scope rules as
    /// decisions, keeping the selected candidate and the decision.
    /// </summary>
    public Workspace SetProtection(
        OperationId operationId,
        OperationScope scope,
        IEnumerable<ProtectionSelection> selections,
        DateTimeOffset changedAt)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(selections);

        if (scope.WorkspaceId != Id || scope.BaseRevision != Revision)
        {
            throw new InvalidOperationException(
                "Review scope does not match the current workspace revision.");
        }

        if (ReviewHistory.Any(entry => entry.OperationId == operationId))
        {
            throw new InvalidOperationException("Review operation ID has already been applied.");
        }

        var items = selections.ToArray();
        ValidateReviewMutationScope(scope, items.Select(static item => item.UnitId));

        var newRevision = Revision.Next();
        var nextStates = ReviewStates.ToDictionary(static state => state.UnitId);
        var nextHistory = ReviewHistory.ToList();
        foreach (var item in items)
        {
            // Values outside these three, such as an integer cast to the enum, are refused.
            if (item.Protection is not (ProtectionPolicy.None or ProtectionPolicy.ManualLocked
                or ProtectionPolicy.ExcludedFromAuto))
            {
                throw new InvalidOperationException("Protection policy is invalid.");
            }
            if (!nextStates.TryGetValue(item.UnitId, out var state))
            {
                throw new InvalidOperationException("Review unit does not exist in the workspace.");
            }
            nextStates[item.UnitId] = state with { Protection = item.Protection, UpdatedRevision = newRevision };
            nextHistory.Add(new ReviewHistoryEntry(
                operationId,
                scope,
                ReviewAction.SetProtection,
                item.UnitId,
                null,
                ManualCandidate: null,
                Decision: null,
                Reason: null,
                item.Protection,
                newRevision,
                changedAt));
        }

        return RebuildWithReviewState(newRevision, nextStates, nextHistory);
    }

    /// <summary>
    /// SequenceEqual makes the scope's unit list and the selection identical in length and order,
    /// so the scope cannot name extra units that the selection omits.
    /// </summary>
    private void ValidateReviewMutationScope(OperationScope scope, IEnumerable<UnitId> unitIds)
    {
        var unitsInSelection = unitIds.ToArray();
        if (unitsInSelection.Length == 0 ||
            unitsInSelection.Distinct().Count() != unitsInSelection.Length ||
            !scope.ExplicitUnitIds.SequenceEqual(unitsInSelection) ||
            unitsInSelection.Any(unitId => !TryGetUnit(unitId, out _)))
        {
            throw new InvalidOperationException(
                "Review selections must exactly match the ordered explicit scope.");
        }
    }

    /// <summary>
    /// Shared final step of SetReviewDecision and SetProtection. It keeps units, document, runs and
    /// writebacks, and replaces only the revision, the review states (sorted into unit order) and
    /// the history.
    /// </summary>
    private Workspace RebuildWithReviewState(
        WorkspaceRevision newRevision,
        IReadOnlyDictionary<UnitId, WorkspaceReviewState> nextStates,
        IReadOnlyList<ReviewHistoryEntry> nextHistory)
    {
        var unitOrder = Units.Select(static (unit, index) => (unit.Id, index)).ToDictionary(
            static item => item.Id,
            static item => item.index);
        return new Workspace(
            Id,
            CadDocument,
            newRevision,
            Units,
            TranslationOperations,
            CadWritebackOperations,
            new ReadOnlyCollection<WorkspaceReviewState>(
                nextStates.Values.OrderBy(state => unitOrder[state.UnitId]).ToArray()),
            new ReadOnlyCollection<ReviewHistoryEntry>(nextHistory.ToArray()));
    }

    /// <summary>
    /// Delegates to the same protected-run check that PlanCadWriteback uses, so manual candidates
    /// meet the rule writeback later enforces.
    /// </summary>
    private static bool HasExactProtectedRuns(
        string targetText, IReadOnlyList<CadProtectedRun> protectedRuns)
    {
        return CadWritebackValidation.HasExactProtectedRuns(targetText, protectedRuns);
    }

    /// <summary>
    /// Records the result of a translation run: exactly one candidate per scope unit, each bound to
    /// that unit's current fingerprint. The run is appended with the new revision. Review states
    /// are untouched, so new candidates take effect only after ApplyCandidate selects them.
    /// </summary>
    public Workspace CompleteTranslation(
        OperationId operationId,
        OperationScope scope,
        IEnumerable<TranslationCandidate> candidates,
        DateTimeOffset completedAt,
        TranslationOperationOutcome outcome = TranslationOperationOutcome.Passed,
        TranslationOperationMetrics? metrics = null)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(candidates);

        if (scope.WorkspaceId != Id || scope.BaseRevision != Revision)
        {
            throw new InvalidOperationException(
                "Scope does not match the current workspace revision.");
        }

        // Unlike the review methods, this checks operation IDs against earlier translation runs,
        // not against review history.
        if (TranslationOperations.Any(operation => operation.OperationId == operationId))
        {
            throw new InvalidOperationException("Translation operation ID has already been completed.");
        }

        var candidateArray = candidates.ToArray();
        var existingCandidateIds = TranslationOperations
            .SelectMany(static operation => operation.Candidates)
            .Concat(ReviewHistory.Where(static entry => entry.ManualCandidate is not null)
                .Select(static entry => entry.ManualCandidate!))
            .Select(static candidate => candidate.Id)
            .ToHashSet();
        // IDs must be unique inside the batch and must not already be used by any run or manual
        // candidate.
        if (candidateArray.Select(static candidate => candidate.Id).Distinct().Count() !=
                candidateArray.Length ||
            candidateArray.Any(candidate => existingCandidateIds.Contains(candidate.Id)))
        {
            throw new InvalidOperationException("Candidate IDs must be unique within the workspace.");
        }

        // Matching here is by set, so candidate order need not follow the scope, but each unit
        // gets exactly one candidate. Scope {A, B} with candidates for A and A fails the distinct
        // check.
        var explicitUnits = scope.ExplicitUnitIds.ToHashSet();
        var candidateUnits = candidateArray.Select(static candidate => candidate.UnitId).ToArray();
        if (candidateUnits.Distinct().Count() != candidateUnits.Length ||
            !explicitUnits.SetEquals(candidateUnits))
        {
            throw new InvalidOperationException(
                "Candidates must exactly match the explicit operation scope.");
        }

        foreach (var candidate in candidateArray)
        {
            if (!TryGetUnit(candidate.UnitId, out var unit) ||
                !string.Equals(
                    unit.SourceFingerprint,
                    candidate.SourceFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Candidate source facts do not match the workspace.");
            }
        }

        // When no metrics are given, Empty is used and must still pass validation and both counts.
        // The input count must equal the scope size, and the output count must equal the number of
        // candidates.
        var operationMetrics = metrics ?? TranslationOperationMetrics.Empty;
        operationMetrics.Validate();
        if (operationMetrics.InputUnitCount != scope.ExplicitUnitIds.Count ||
            operationMetrics.OutputUnitCount != candidateArray.Length)
        {
            throw new InvalidOperationException(
                "Operation metrics do not match the explicit scope.");
        }

        var newRevision = Revision.Next();
        var completedOperation = new CompletedTranslationOperation(
            operationId,
            scope,
            new ReadOnlyCollection<TranslationCandidate>(candidateArray),
            newRevision,
            completedAt,
            outcome,
            operationMetrics);
        var operations = TranslationOperations
            .Concat([completedOperation])
            .ToArray();

        return new Workspace(
            Id, CadDocument, newRevision, Units,
            new ReadOnlyCollection<CompletedTranslationOperation>(operations),
            CadWritebackOperations, ReviewStates, ReviewHistory);
    }

    /// <summary>
    /// Builds a plan to write chosen candidates into the drawing as clones on a target layer. Each
    /// choice is checked against the current sources, the delivery policy and a layout probe. The
    /// plan is stored as a writeback with no receipt yet, and CompleteCadWriteback attaches the
    /// receipt later.
    /// </summary>
    public Workspace PlanCadWriteback(
        OperationId operationId,
        OperationScope scope,
        IEnumerable<CadWritebackSelection> selections,
        string mode,
        string targetLanguage,
        string targetLayer,
        string deliveryPolicy,
        DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(selections);
        if (scope.WorkspaceId != Id || scope.BaseRevision != Revision)
        {
            throw new InvalidOperationException("Writeback scope does not match the current workspace revision.");
        }
        // Only clone_to_layer is accepted. The length limits apply to the untrimmed language and
        // layer strings, while the plan stores their trimmed forms.
        if (!string.Equals(mode, "clone_to_layer", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Phase 5 only supports clone_to_layer.");
        }
        if (string.IsNullOrWhiteSpace(targetLanguage) || targetLanguage.Length > 64)
        {
            throw new ArgumentException("Target language is invalid.", nameof(targetLanguage));
        }
        if (string.IsNullOrWhiteSpace(targetLayer) || targetLayer.Length > 255)
        {
            throw new ArgumentException("Target layer is invalid.", nameof(targetLayer));
        }
        if (deliveryPolicy is not ("quick" or "formal" or "development_fixture"))
        {
            throw new ArgumentException("Delivery policy is invalid.", nameof(deliveryPolicy));
        }
        if (CadWritebackOperations.Any(operation => operation.Plan.OperationId == operationId))
        {
            throw new InvalidOperationException("Writeback operation ID already exists.");
        }

        // Besides matching the ordered scope, two units may not select the same candidate ID.
        var ordered = selections.ToArray();
        if (ordered.Length == 0 ||
            ordered.Select(static item => item.UnitId).Distinct().Count() != ordered.Length ||
            ordered.Select(static item => item.CandidateId).Distinct().Count() != ordered.Length ||
            !scope.ExplicitUnitIds.SequenceEqual(ordered.Select(static item => item.UnitId)))
        {
            throw new InvalidOperationException("Writeback selections must exactly match the ordered explicit scope.");
        }

        // ToDictionary throws if two candidates share an ID; CompleteTranslation and ApplyCandidate
        // keep IDs unique, so this should not happen. Candidates from translation runs and manual
        // candidates recorded in ReviewHistory are both looked up here.
        var candidatesById = TranslationOperations
            .SelectMany(static operation => operation.Candidates)
            .Concat(ReviewHistory
                .Where(static entry => entry.ManualCandidate is not null)
                .Select(static entry => entry.ManualCandidate!))
            .ToDictionary(static candidate => candidate.Id);
        var items = new List<CadWritebackPlanItem>(ordered.Length);
        foreach (var selection in ordered)
        {
            ArgumentNullException.ThrowIfNull(selection.LayoutCandidate);
            ArgumentNullException.ThrowIfNull(selection.LayoutProbe);
            // Each delivery policy accepts layouts from one adoption source only; see
            // MatchesDeliveryPolicy.
            if (!MatchesDeliveryPolicy(deliveryPolicy, selection.AdoptionSource))
            {
                throw new InvalidOperationException("Layout adoption source does not match the delivery policy.");
            }
            if (!TryGetUnit(selection.UnitId, out var unit) ||
                !TryGetSource(unit.SourceId, out var source) ||
                !candidatesById.TryGetValue(selection.CandidateId, out var candidate) ||
                candidate.UnitId != unit.Id ||
                !string.Equals(candidate.SourceFingerprint, source.SourceFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Writeback selection does not match current source facts.");
            }
            // Sources on locked layers are refused outright, whatever the policy.
            if (source.LayerLocked)
            {
                throw new InvalidOperationException("Locked-layer source cannot enter automatic writeback.");
            }
            // The language comparison ignores case, so en-US matches en-us.
            if (!string.Equals(candidate.TargetLanguage, targetLanguage, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("候选目标语言与写回语言不一致，请重新翻译或明确提交对应语言的人工候选。");
            }
            if (source.ObjectType is not ("DBText" or "MText"))
            {
                throw new InvalidOperationException("Phase 5 writeback only supports DBText and MText.");
            }
            // Candidates whose text starts with [mock: or whose source tag starts with mock are
            // refused under every policy. Fixture candidates are allowed only under
            // development_fixture.
            if (candidate.TargetText.StartsWith("[mock:", StringComparison.OrdinalIgnoreCase) ||
                candidate.Source.StartsWith("mock", StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(candidate.Source, "fixture", StringComparison.OrdinalIgnoreCase) &&
                    deliveryPolicy != "development_fixture"))
            {
                throw new InvalidOperationException("Synthetic candidate cannot enter this delivery policy.");
            }
            if (!CadWritebackValidation.HasExactProtectedRuns(
                    candidate.TargetText, source.ProtectedRuns))
            {
                throw new InvalidOperationException(
                    "Candidate did not preserve protected CAD runs exactly.");
            }

            // The null checks above guarantee both values. The layout must tie to this unit,
            // candidate, fingerprint and text under cad-layout.v1 and preserve_anchor. The probe
            // must be a supported version for this drawing instance and fingerprint, measure the
            // same candidate hash, fit its region and report no blocking collision.
            var candidateLayout = selection.LayoutCandidate!;
            var probe = selection.LayoutProbe!;
            if (candidateLayout.UnitId != unit.Id ||
                candidateLayout.TranslationCandidateId != candidate.Id ||
                !string.Equals(candidateLayout.SourceFingerprint, source.SourceFingerprint, StringComparison.Ordinal) ||
                !string.Equals(candidateLayout.TargetText, candidate.TargetText, StringComparison.Ordinal) ||
                !string.Equals(candidateLayout.PolicyVersion, "cad-layout.v1", StringComparison.Ordinal) ||
                !string.Equals(
                    candidateLayout.PositionPolicy,
                    "preserve_anchor",
                    StringComparison.Ordinal) ||
                !CadLayoutProbeVersions.IsSupported(probe.ProbeVersion) ||
                !string.Equals(probe.DrawingInstanceId, DrawingInstanceId, StringComparison.Ordinal) ||
                !string.Equals(probe.SourceFingerprint, source.SourceFingerprint, StringComparison.Ordinal) ||
                !string.Equals(probe.CandidateHash, candidateLayout.CandidateHash, StringComparison.Ordinal) ||
                !probe.MeasurementSucceeded ||
                probe.Measurement is null ||
                probe.FitEvidence is null ||
                !probe.FitEvidence.FitsAvailableRegion ||
                probe.Collisions.Any(static item => item.Blocking))
            {
                throw new InvalidOperationException(
                    "Writeback requires a fresh, safe native layout decision.");
            }

            // The plan item carries the adopted layout together with the probe's style and
            // geometry fingerprints, measurement and fit evidence, next to the source handle and
            // target text.
            var writebackLayout = new CadWritebackLayout(
                candidateLayout.CandidateId,
                candidateLayout.CandidateHash,
                selection.AdoptionSource,
                candidateLayout.Strategy,
                candidateLayout.Priority,
                candidateLayout.TextHeight,
                candidateLayout.WidthFactor,
                candidateLayout.MTextWidth,
                candidateLayout.PositionPolicy,
                candidateLayout.PolicyVersion,
                probe.ProbeVersion,
                probe.StyleFingerprint,
                probe.GeometryFingerprint,
                probe.Measurement,
                probe.FitEvidence,
                probe.MeasuredAt);
            items.Add(new CadWritebackPlanItem(
                unit.Id,
                candidate.Id,
                source.Id,
                source.ObjectHandle,
                source.ObjectType,
                source.SourceFingerprint,
                candidate.TargetText,
                targetLayer.Trim(),
                source.ProtectedRuns,
                writebackLayout));
        }

        // Compares every pair of items, but only pairs sharing space, layout name and owner handle
        // (ignoring case) are tested. Their measured bounds may not overlap; ten items give 45
        // pair comparisons.
        for (var firstIndex = 0; firstIndex < items.Count; firstIndex++)
        {
            for (var secondIndex = firstIndex + 1; secondIndex < items.Count; secondIndex++)
            {
                var first = _sourcesById[items[firstIndex].SourceId];
                var second = _sourcesById[items[secondIndex].SourceId];
                if (!string.Equals(first.Space, second.Space, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        first.LayoutName,
                        second.LayoutName,
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(first.OwnerHandle, second.OwnerHandle, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (Intersects2d(items[firstIndex].Layout.Measurement.Bounds,
                    items[secondIndex].Layout.Measurement.Bounds))
                {
                    throw new InvalidOperationException(
                        "Adopted layout candidates overlap each other in the writeback batch.");
                }
            }
        }

        // The plan records Revision.Next() as its result revision, and the returned workspace
        // takes that value.
        var plan = new CadWritebackPlan(
            operationId,
            scope,
            Revision.Next(),
            DrawingIdentity,
            DrawingInstanceId,
            mode,
            targetLanguage.Trim(),
            targetLayer.Trim(),
            deliveryPolicy,
            new ReadOnlyCollection<CadWritebackPlanItem>(items),
            createdAt);
        // The new entry has no receipt and no completion revision, which marks it as planned but
        // not yet written.
        var operations = CadWritebackOperations
            .Concat([new CompletedCadWritebackOperation(plan, null, null)])
            .ToArray();
        return new Workspace(
            Id, CadDocument, plan.ResultRevision, Units, TranslationOperations,
            new ReadOnlyCollection<CompletedCadWritebackOperation>(operations),
            ReviewStates, ReviewHistory);
    }

    /// <summary>
    /// Tests overlap on X and Y only, ignoring Z, with a 1e-8 margin so boxes that merely touch do
    /// not count. With left Max.X 10 and right Min.X 10, the test 10 &gt; 10 + 1e-8 is false, so
    /// there is no overlap.
    /// </summary>
    private static bool Intersects2d(CadBounds3 left, CadBounds3 right)
    {
        return left.Min.X < right.Max.X - 1e-8 &&
               left.Max.X > right.Min.X + 1e-8 &&
               left.Min.Y < right.Max.Y - 1e-8 &&
               left.Max.Y > right.Min.Y + 1e-8;
    }

    /// <summary>
    /// Maps each policy to its one allowed adoption source; any other policy string yields false.
    /// </summary>
    private static bool MatchesDeliveryPolicy(
        string deliveryPolicy, CadLayoutAdoptionSource adoptionSource)
    {
        return deliveryPolicy switch
        {
            "formal" => adoptionSource is CadLayoutAdoptionSource.User,
            "quick" => adoptionSource is CadLayoutAdoptionSource.QuickPolicy,
            "development_fixture" => adoptionSource is CadLayoutAdoptionSource.DevelopmentFixture,
            _ => false
        };
    }

    /// <summary>
    /// Attaches a CAD receipt to its planned writeback and advances the revision. A repeat with the
    /// same facts returns this instance unchanged, and a different second receipt throws. No scope
    /// is taken, so the current revision does not need to equal the plan's result revision.
    /// </summary>
    public Workspace CompleteCadWriteback(CadWritebackReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // With no match, SingleOrDefault yields a default tuple whose operation is null, which the
        // next line turns into an exception. The index is kept so the entry can be replaced in
        // place.
        var found = CadWritebackOperations.Select(static (operation, index) => (operation, index))
            .SingleOrDefault(item => item.operation.Plan.OperationId == receipt.OperationId);
        var operation = found.operation ??
            throw new InvalidOperationException("Writeback operation is missing.");
        if (operation.Receipt is not null)
        {
            return operation.Receipt.HasSameFacts(receipt)
                ? this
                : throw new InvalidOperationException(
                    "Writeback operation already has a different receipt.");
        }

        var plan = operation.Plan;
        // The plan hash and both drawing identifiers must match exactly under ordinal comparison.
        if (!string.Equals(plan.PlanHash, receipt.PlanHash, StringComparison.Ordinal) ||
            !string.Equals(plan.DrawingIdentity, receipt.DrawingIdentity, StringComparison.Ordinal) ||
            !string.Equals(plan.DrawingInstanceId, receipt.DrawingInstanceId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Writeback receipt identity does not match the current plan.");
        }

        // ToDictionary throws on two receipt items with one unit ID. Because plan unit IDs are
        // distinct, equal counts plus every planned unit found below mean the receipt covers
        // exactly the planned units.
        var receiptItems = receipt.Items.ToDictionary(static item => item.UnitId);
        if (receiptItems.Count != plan.Items.Count)
        {
            throw new InvalidOperationException("Writeback receipt must cover every planned unit.");
        }
        // One item reporting a changed source entity rejects the whole receipt.
        if (receipt.Items.Any(static item => !item.SourceUnchanged))
        {
            throw new InvalidOperationException("Writeback receipt cannot claim a mutated source entity.");
        }
        foreach (var planned in plan.Items)
        {
            // Each planned source handle must equal its receipt item's handle, ignoring case.
            if (!receiptItems.TryGetValue(planned.UnitId, out var receiptItem) ||
                !string.Equals(planned.SourceHandle, receiptItem.SourceHandle, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Writeback receipt item does not match its plan.");
            }
        }

        var newRevision = Revision.Next();
        var operations = CadWritebackOperations.ToArray();
        // Replacing the entry at its stored index keeps writebacks in their original order.
        operations[found.index] = new CompletedCadWritebackOperation(plan, receipt, newRevision);
        return new Workspace(
            Id, CadDocument, newRevision, Units, TranslationOperations,
            new ReadOnlyCollection<CompletedCadWritebackOperation>(operations), ReviewStates, ReviewHistory);
    }
}
