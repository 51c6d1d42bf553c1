/*
 * Converts between the local host's wire DTOs and domain objects, in both directions. Inbound maps
 * turn string ids into typed ids with their Parse methods and enum strings into members with Enum,
 * then hand the parts to domain factories. Outbound maps copy domain results into DTO lists,
 * writing enums through Wire and layout strategies through Strategy. Small private helpers for
 * vectors, bounds, runs, candidates, probes and evidence are shared by several outbound maps. The
 * class keeps no state, so its methods can be called in any order and from any thread.
 */
using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;

namespace Pelrenor.LocalHost;

/// <summary>
/// Wire DTOs of the workspace commands to the domain and back. Enum values travel as the
/// snake_case of their names ("needs_expert", "quick_policy"), except the layout strategies, whose
/// wire names are CadLayoutStrategyValues. Anything the domain refuses surfaces as
/// ArgumentException.
/// </summary>
internal static class WorkspaceContractMapper
{
    /// <summary>
    /// The scope a workspace request names: its id and origin from the payload, the workspace
    /// from the envelope's scope and the base revision from its expected revision.
    /// </summary>
    public static OperationScope Scope(LocalRequestEnvelope request, string scopeId, string createdFrom, IEnumerable<string> unitIds) =>
        OperationScope.Create(
            ScopeId.Parse(scopeId),
            WorkspaceId.Parse(request.Scope.Id),
            WorkspaceRevision.From(request.ExpectedRevision),
            unitIds.Select(UnitId.Parse),
            Enum<ScopeOrigin>(createdFrom),
            DateTimeOffset.UtcNow);

    /// <summary>
    /// Builds a domain drawing snapshot from the extracted DTO, converting each source's anchor,
    /// normal, bounds, style and protected runs. The sources and their runs are passed to the
    /// factory as lazy Select sequences, so a bad source id only throws when those sequences are
    /// enumerated.
    /// </summary>
    public static CadLayoutDocument Document(CadLayoutDocumentDto value)
    {
        // Rejects a null document with ArgumentNullException before any nested member is read.
        ArgumentNullException.ThrowIfNull(value);
        // Bounds returns null for absent bounds DTOs. The ! after it only silences the nullable
        // warning and performs no runtime check, so a source without bounds reaches
        // CadSourceSnapshot.Create as null.
        return CadLayoutDocument.Create(
            value.DrawingIdentity,
            value.DrawingInstanceId,
            value.Sources.Select(source => CadSourceSnapshot.Create(
                SourceId.Parse(source.SourceId),
                source.ObjectHandle,
                source.ObjectType,
                source.Space,
                source.LayoutName,
                source.OwnerHandle,
                source.LayerName,
                source.LayerLocked,
                source.LayerVisible,
                source.RawText,
                source.NormalizedText,
                source.SourceFingerprint,
                Vector(source.Anchor),
                source.Rotation,
                Vector(source.Normal),
                Bounds(source.Bounds)!,
                new CadTextStyleSnapshot(source.Style.StyleName, source.Style.Height, source.Style.WidthFactor, source.Style.Color, source.Style.Alignment),
                source.MTextWidth,
                source.ProtectedRuns.Select(run => CadProtectedRun.Create(run.Token, run.Kind, run.OriginalText)),
                source.ExtractedAt)),
            value.LegacyTranslationSkippedCount,
            value.ExtractedAt);
    }

    /// <summary>
    /// Seeds translation units from the wire, giving each one its source id, fingerprint, protected
    /// runs and neighbouring-text context. ToArray forces the Select chain here, so an unparsable
    /// unit or source id throws inside this call rather than later. A null sequence fails at Select
    /// with ArgumentNullException.
    /// </summary>
    public static IReadOnlyList<TranslationUnit> Units(IEnumerable<WorkspaceUnitSeedDto> units) =>
        units.Select(unit => TranslationUnit.Create(
            UnitId.Parse(unit.UnitId),
            SourceId.Parse(unit.SourceId),
            unit.SourceText,
            unit.SourceFingerprint,
            unit.ProtectedRuns.Select(run => ProtectedRun.Create(run.Token, run.Kind)),
            new TranslationUnitContext(unit.Context.PreviousText, unit.Context.NextText))).ToArray();

    /// <summary>
    /// The set-level probe version, drawing instance and three fingerprints are copied into every
    /// probe result. Each result therefore carries the same values as its set, whatever the
    /// individual probe DTOs hold. Measurement and fit evidence become null when the probe omits
    /// them. Candidate and available bounds are handled differently: only AvailableBounds may stay
    /// null, while the others are forced non-null with !. ToArray makes parsing errors surface
    /// inside this call.
    /// </summary>
    public static CadLayoutProbeSet ProbeSet(CadLayoutProbeSetDto value) => new(
        UnitId.Parse(value.UnitId),
        CandidateId.Parse(value.TranslationCandidateId),
        value.ProbeVersion,
        value.DrawingInstanceId,
        value.SourceFingerprint,
        value.StyleFingerprint,
        value.GeometryFingerprint,
        value.Probes.Select(probe => CadLayoutProbeResult.Create(
            value.ProbeVersion,
            value.DrawingInstanceId,
            value.SourceFingerprint,
            value.StyleFingerprint,
            value.GeometryFingerprint,
            probe.CandidateHash,
            probe.MeasurementSucceeded,
            probe.Measurement is { } measurement
                ? new CadNativeTextMeasurement(Bounds(measurement.Bounds)!, measurement.LineCount, measurement.Width, measurement.Height)
                : null,
            probe.FitEvidence is { } fit
                ? CadLayoutFitEvidence.Create(fit.CoordinateSystem, Bounds(fit.CandidateBounds)!, fit.RegionKind, Bounds(fit.AvailableBounds), fit.Clearance, fit.BoundaryIds)
                : null,
            probe.Collisions.Select(collision => new CadCollisionEvidence(collision.ObstacleId, collision.ObstacleKind, collision.Blocking, collision.Reason)),
            probe.MeasuredAt)).ToArray());

    /// <summary>
    /// Builds a grouping override. The action string must be the exact snake_case name of a
    /// CadGroupingOverrideAction member, or Enum throws ArgumentException. The unit ids are parsed
    /// lazily as the factory enumerates them.
    /// </summary>
    public static CadGroupingOverride Override(CadGroupingOverrideDto value) =>
        CadGroupingOverride.Create(
            value.OverrideId,
            Enum<CadGroupingOverrideAction>(value.Action),
            value.UnitIds.Select(UnitId.Parse),
            value.Reason);

    /// <summary>
    /// Rebuilds a writeback receipt reported by the host. Each item's outcome must be a wire name
    /// of CadWritebackItemOutcome. This overload takes the DTO, while the overload that takes a
    /// domain receipt maps the other way.
    /// </summary>
    public static CadWritebackReceipt Receipt(CadWritebackReceiptDto value)
    {
        // Only the receipt itself is null-checked here. A null Items collection fails at Select
        // with ArgumentNullException instead.
        ArgumentNullException.ThrowIfNull(value);
        // The operation id and item unit ids go through their Parse methods. Item outcomes go
        // through Enum, so a casing mismatch such as an upper-case outcome string is rejected.
        return CadWritebackReceipt.Create(
            OperationId.Parse(value.OperationId),
            value.PlanHash,
            value.DrawingIdentity,
            value.DrawingInstanceId,
            value.HostVersion,
            value.Items.Select(item => CadWritebackReceiptItem.Create(
                UnitId.Parse(item.UnitId),
                Enum<CadWritebackItemOutcome>(item.Outcome),
                item.SourceHandle,
                item.TargetHandle,
                item.ErrorCode,
                item.SourceUnchanged,
                item.CommittedAt)),
            value.CompletedAt);
    }

    /// <summary>
    /// Flattens a workspace snapshot into one DTO per unit. Each DTO combines the unit's text, the
    /// CAD object it came from, its review state and all of its candidates. BaseRevision comes from
    /// the scope and Revision from the result, so a client can compare the two. CurrentCandidateId
    /// is null when the review state names no current candidate.
    /// </summary>
    public static GetWorkspaceResultDto Workspace(GetWorkspaceResult value) => new()
    {
        Revision = value.Revision.Value,
        BaseRevision = value.Scope.BaseRevision.Value,
        ScopeId = value.Scope.Id.Value,
        DrawingIdentity = value.DrawingIdentity,
        DrawingInstanceId = value.DrawingInstanceId,
        Units = value.Units.Select(unit => new WorkspaceUnitSnapshotDto
        {
            UnitId = unit.Unit.Id.Value,
            SourceId = unit.Unit.SourceId.Value,
            SourceText = unit.Unit.SourceText,
            SourceFingerprint = unit.Unit.SourceFingerprint,
            ObjectHandle = unit.Source.ObjectHandle,
            ObjectType = unit.Source.ObjectType,
            ReviewDecision = Wire(unit.ReviewState.Decision),
            CurrentCandidateId = unit.ReviewState.CurrentCandidateId?.Value,
            ProtectionPolicy = Wire(unit.ReviewState.Protection),
            Candidates = unit.Candidates.Select(Candidate).ToList()
        }).ToList(),
        History = value.History.Select(History).ToList()
    };

    /// <summary>
    /// Reports a review mutation: the new revision, the updated per-unit states and the history
    /// entries, each written through the State and History helpers.
    /// </summary>
    public static ReviewMutationResultDto Mutation(ReviewMutationResult value) => new()
    {
        Revision = value.Revision.Value,
        States = value.States.Select(State).ToList(),
        History = value.History.Select(History).ToList()
    };

    /// <summary>
    /// Reports a translation run. The outcome is snake_cased, metrics are copied field by field,
    /// and produced candidates use the same Candidate shape as the workspace snapshot.
    /// </summary>
    public static TranslateScopeResultDto Translation(TranslateScopeResult value) => new()
    {
        Revision = value.Revision.Value,
        Outcome = Wire(value.Outcome),
        Metrics = Metrics(value.Metrics),
        Candidates = value.Candidates.Select(Candidate).ToList()
    };

    /// <summary>
    /// Reports a ledger entry. Outcome, metrics and result revision are only present once the
    /// operation has them, so each is written as null when the domain value is null rather than
    /// defaulted.
    /// </summary>
    public static GetOperationStatusResultDto Operation(OperationLedgerEntry value) => new()
    {
        OperationId = value.OperationId.Value,
        Status = Wire(value.Status),
        TargetLanguage = value.TargetLanguage,
        StartedAt = value.StartedAt,
        FinishedAt = value.FinishedAt,
        ResultRevision = value.ResultRevision?.Value,
        ErrorCode = value.ErrorCode,
        Outcome = value.Outcome is { } outcome ? Wire(outcome) : null,
        Metrics = value.Metrics is { } metrics ? Metrics(metrics) : null
    };

    /// <summary>
    /// Exposes a grouping analysis with both its decisions and its evidence. Groups carry member
    /// ids, the composed protected text, confidence, whether they were auto-accepted, and any
    /// override id and reason. Edges carry pairwise scores, acceptance and reasons. The threshold
    /// is passed through unchanged so clients can judge edge scores against it.
    /// </summary>
    public static AnalyzeCadGroupingResultDto Grouping(CadGroupingAnalysis value) => new()
    {
        Revision = value.WorkspaceRevision.Value,
        AnalysisId = value.AnalysisId,
        PolicyVersion = value.PolicyVersion,
        AutoMergeThreshold = value.AutoMergeThreshold,
        Groups = value.Groups.Select(group => new CadTranslationGroupDto
        {
            GroupId = group.GroupId,
            MemberUnitIds = group.MemberUnitIds.Select(static id => id.Value).ToList(),
            MemberSourceIds = group.MemberSourceIds.Select(static id => id.Value).ToList(),
            Composition = new CadProtectedCompositionDto
            {
                Text = group.Composition.Text,
                Fingerprint = group.Composition.Fingerprint,
                ProtectedRuns = group.Composition.ProtectedRuns.Select(run => new ComposedCadProtectedRunDto
                {
                    Token = run.Token,
                    SourceId = run.SourceId.Value,
                    SourceToken = run.SourceToken,
                    Kind = run.Kind,
                    OriginalText = run.OriginalText
                }).ToList()
            },
            Confidence = group.Confidence,
            AutoAccepted = group.AutoAccepted,
            DecisionSource = Wire(group.DecisionSource),
            OverrideId = group.OverrideId,
            OverrideReason = group.OverrideReason
        }).ToList(),
        Edges = value.Edges.Select(edge => new CadGroupingEdgeEvidenceDto
        {
            FromUnitId = edge.FromUnitId.Value,
            ToUnitId = edge.ToUnitId.Value,
            Score = edge.Score,
            Accepted = edge.Accepted,
            Reasons = edge.Reasons.ToList()
        }).ToList()
    };

    /// <summary>
    /// Lists layout candidates per unit together with the source object they apply to. Strategy
    /// names go through Strategy rather than Wire, so an undefined strategy value throws
    /// ArgumentOutOfRangeException, which is itself an ArgumentException.
    /// </summary>
    public static BuildCadLayoutCandidatesResultDto LayoutCandidates(BuildCadLayoutCandidatesResult value) => new()
    {
        Revision = value.Revision.Value,
        DrawingIdentity = value.DrawingIdentity,
        DrawingInstanceId = value.DrawingInstanceId,
        PolicyVersion = value.PolicyVersion,
        Items = value.Items.Select(item => new CadLayoutCandidateSetDto
        {
            UnitId = item.Unit.Id.Value,
            TranslationCandidateId = item.TranslationCandidate.Id.Value,
            SourceId = item.Source.Id.Value,
            SourceHandle = item.Source.ObjectHandle,
            SourceObjectType = item.Source.ObjectType,
            SourceFingerprint = item.Source.SourceFingerprint,
            ProtectedRuns = item.Source.ProtectedRuns.Select(Run).ToList(),
            Candidates = item.Candidates.Select(LayoutCandidate).ToList()
        }).ToList()
    };

    /// <summary>
    /// Combines each unit's probe evidence with the layout decision reached from it.
    /// RecommendedCandidateId is null when the decision recommends no candidate. Each evaluation
    /// lists whether its candidate was accepted and why.
    /// </summary>
    public static EvaluateCadLayoutResultDto LayoutEvaluation(EvaluateCadLayoutResult value) => new()
    {
        Revision = value.Revision.Value,
        DrawingIdentity = value.DrawingIdentity,
        DrawingInstanceId = value.DrawingInstanceId,
        Items = value.Items.Select(item => new CadLayoutDecisionDto
        {
            UnitId = item.Evidence.UnitId.Value,
            TranslationCandidateId = item.Evidence.TranslationCandidateId.Value,
            ProbeVersion = item.Evidence.ProbeVersion,
            SourceFingerprint = item.Evidence.SourceFingerprint,
            StyleFingerprint = item.Evidence.StyleFingerprint,
            GeometryFingerprint = item.Evidence.GeometryFingerprint,
            Status = Wire(item.Decision.Status),
            RecommendedCandidateId = item.Decision.RecommendedCandidate?.CandidateId,
            Candidates = item.Candidates.Select(LayoutCandidate).ToList(),
            Probes = item.Evidence.Probes.Select(Probe).ToList(),
            Evaluations = item.Decision.Evaluations.Select(evaluation => new CadLayoutCandidateEvaluationDto
            {
                CandidateId = evaluation.CandidateId,
                Accepted = evaluation.Accepted,
                Reasons = evaluation.Reasons.ToList()
            }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Serialises a writeback plan for the host. BaseRevision is the scope's starting revision and
    /// Revision the plan's result revision. Every item embeds the adopted layout, including its
    /// hash, strategy wire name, sizing, fingerprints and the measurement and fit evidence it was
    /// chosen on.
    /// </summary>
    public static CadWritebackPlanDto Plan(CadWritebackPlan value) => new()
    {
        OperationId = value.OperationId.Value,
        ScopeId = value.Scope.Id.Value,
        DrawingIdentity = value.DrawingIdentity,
        DrawingInstanceId = value.DrawingInstanceId,
        BaseRevision = value.Scope.BaseRevision.Value,
        Revision = value.ResultRevision.Value,
        Mode = value.Mode,
        TargetLanguage = value.TargetLanguage,
        TargetLayer = value.TargetLayer,
        DeliveryPolicy = value.DeliveryPolicy,
        CreatedAt = value.CreatedAt,
        PlanHash = value.PlanHash,
        Items = value.Items.Select(item => new CadWritebackPlanItemDto
        {
            UnitId = item.UnitId.Value,
            CandidateId = item.CandidateId.Value,
            SourceId = item.SourceId.Value,
            SourceHandle = item.SourceHandle,
            SourceObjectType = item.SourceObjectType,
            SourceFingerprint = item.SourceFingerprint,
            TargetText = item.TargetText,
            TargetLayer = item.TargetLayer,
            ProtectedRuns = item.ProtectedRuns.Select(Run).ToList(),
            Layout = new CadWritebackLayoutDto
            {
                CandidateId = item.Layout.CandidateId,
                CandidateHash = item.Layout.CandidateHash,
                AdoptionSource = Wire(item.Layout.AdoptionSource),
                Strategy = Strategy(item.Layout.Strategy),
                Priority = item.Layout.Priority,
                TextHeight = item.Layout.TextHeight,
                WidthFactor = item.Layout.WidthFactor,
                MTextWidth = item.Layout.MTextWidth,
                PositionPolicy = item.Layout.PositionPolicy,
                PolicyVersion = item.Layout.PolicyVersion,
                ProbeVersion = item.Layout.ProbeVersion,
                StyleFingerprint = item.Layout.StyleFingerprint,
                GeometryFingerprint = item.Layout.GeometryFingerprint,
                Measurement = Measurement(item.Layout.Measurement),
                FitEvidence = FitEvidence(item.Layout.FitEvidence),
                MeasuredAt = item.Layout.MeasuredAt
            }
        }).ToList()
    };

    /// <summary>
    /// Null in gives null out, so callers can pass an optional receipt straight through. The
    /// argument's static type picks between this overload and the DTO-to-domain one.
    /// </summary>
    public static CadWritebackReceiptDto? Receipt(CadWritebackReceipt? value) => value is null ? null : new()
    {
        OperationId = value.OperationId.Value,
        PlanHash = value.PlanHash,
        DrawingIdentity = value.DrawingIdentity,
        DrawingInstanceId = value.DrawingInstanceId,
        HostVersion = value.HostVersion,
        CompletedAt = value.CompletedAt,
        Items = value.Items.Select(item => new CadWritebackReceiptItemDto
        {
            UnitId = item.UnitId.Value,
            Outcome = Wire(item.Outcome),
            SourceHandle = item.SourceHandle,
            TargetHandle = item.TargetHandle,
            ErrorCode = item.ErrorCode,
            SourceUnchanged = item.SourceUnchanged,
            CommittedAt = item.CommittedAt
        }).ToList()
    };

    /// <summary>
    /// The wire name of an enum value: the snake_case of its name.
    /// </summary>
    public static string Wire<TEnum>(TEnum value)
        where TEnum : struct, System.Enum =>
        JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

    /// <summary>
    /// Reverses Wire by trying every defined member and keeping the first whose snake_case name
    /// equals the input ordinally. For example, "quick_policy" matches a member named QuickPolicy,
    /// while "QuickPolicy" or "Quick_Policy" match nothing. The cast to a nullable type keeps
    /// FirstOrDefault from returning default(TEnum), the zero member, when no member matches.
    /// Unmatched input, including null, therefore reaches the ArgumentException.
    /// </summary>
    public static TEnum Enum<TEnum>(string value)
        where TEnum : struct, System.Enum =>
        System.Enum.GetValues<TEnum>().Where(member => string.Equals(Wire(member), value, StringComparison.Ordinal))
            .Select(static member => (TEnum?)member)
            .FirstOrDefault()
        ?? throw new ArgumentException($"'{value}' is not a {typeof(TEnum).Name} value.", nameof(value));

    /// <summary>
    /// Layout strategies use the fixed strings in CadLayoutStrategyValues rather than Wire's
    /// snake_case. A new CadLayoutStrategy member needs a case here, or both LayoutCandidate and
    /// Plan throw ArgumentOutOfRangeException for it.
    /// </summary>
    private static string Strategy(CadLayoutStrategy value) => value switch
    {
        CadLayoutStrategy.Natural => CadLayoutStrategyValues.Natural,
        CadLayoutStrategy.ExpandMTextWidth => CadLayoutStrategyValues.ExpandMTextWidth,
        CadLayoutStrategy.AdjustWidthFactor => CadLayoutStrategyValues.AdjustWidthFactor,
        CadLayoutStrategy.ReduceTextHeight => CadLayoutStrategyValues.ReduceTextHeight,
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// Inbound vector copy. The outbound overload below differs only in parameter type.
    /// </summary>
    private static CadVector3 Vector(CadVector3Dto value) => new(value.X, value.Y, value.Z);

    /// <summary>
    /// Inbound bounds are optional: a missing DTO yields null, and callers decide whether to force
    /// it with !.
    /// </summary>
    private static CadBounds3? Bounds(CadBounds3Dto? value) => value is null ? null : new(Vector(value.Min), Vector(value.Max));

    /// <summary>
    /// Outbound vector copy into a fresh DTO.
    /// </summary>
    private static CadVector3Dto Vector(CadVector3 value) => new() { X = value.X, Y = value.Y, Z = value.Z };

    /// <summary>
    /// Outbound bounds always produce a DTO. Callers holding optional bounds check for null first,
    /// as FitEvidence does for AvailableBounds.
    /// </summary>
    private static CadBounds3Dto Bounds(CadBounds3 value) => new() { Min = Vector(value.Min), Max = Vector(value.Max) };

    /// <summary>
    /// Writes a source's protected run as token, kind and original text. Plan items and layout
    /// candidate sets share this helper.
    /// </summary>
    private static CadProtectedRunDto Run(CadProtectedRun value) => new()
    {
        Token = value.Token,
        Kind = value.Kind,
        OriginalText = value.OriginalText
    };

    /// <summary>
    /// Shared by the workspace snapshot and the translation result, so a candidate has one wire
    /// shape in both. QA findings are copied into a new list of code, severity and message.
    /// </summary>
    private static TranslationCandidateDto Candidate(TranslationCandidate value) => new()
    {
        CandidateId = value.Id.Value,
        UnitId = value.UnitId.Value,
        SourceFingerprint = value.SourceFingerprint,
        TargetText = value.TargetText,
        Source = value.Source,
        TargetLanguage = value.TargetLanguage,
        Intent = value.Intent,
        Confidence = value.Confidence,
        QaFindings = value.QaFindings.Select(finding => new TranslationQaFindingDto
        {
            Code = finding.Code,
            Severity = finding.Severity,
            Message = finding.Message
        }).ToList(),
        CreatedAt = value.CreatedAt
    };

    /// <summary>
    /// Copies every metric field unchanged. Translation always writes it, and Operation writes it
    /// only when the ledger entry has metrics.
    /// </summary>
    private static TranslationMetricsDto Metrics(TranslationOperationMetrics value) => new()
    {
        TotalElapsedMs = value.TotalElapsedMs,
        ProviderElapsedMs = value.ProviderElapsedMs,
        InputUnitCount = value.InputUnitCount,
        OutputUnitCount = value.OutputUnitCount,
        PromptCharacters = value.PromptCharacters,
        ResponseCharacters = value.ResponseCharacters,
        PromptTokens = value.PromptTokens,
        CompletionTokens = value.CompletionTokens,
        CacheHitTokens = value.CacheHitTokens,
        CacheMissTokens = value.CacheMissTokens,
        ReasoningTokens = value.ReasoningTokens,
        ActualModel = value.ActualModel,
        ProviderRequestCount = value.ProviderRequestCount
    };

    /// <summary>
    /// Writes a unit's review state after a mutation. UpdatedRevision records which revision last
    /// touched the unit.
    /// </summary>
    private static WorkspaceReviewStateDto State(WorkspaceReviewState value) => new()
    {
        UnitId = value.UnitId.Value,
        Decision = Wire(value.Decision),
        CurrentCandidateId = value.CurrentCandidateId?.Value,
        Protection = Wire(value.Protection),
        UpdatedRevision = value.UpdatedRevision.Value
    };

    /// <summary>
    /// CandidateId prefers the explicit candidate id and falls back to the manual candidate's id.
    /// Manual is true whenever a manual candidate exists, even if CandidateId came from the
    /// explicit id. Decision and protection are only written when the entry records them, and
    /// otherwise stay null.
    /// </summary>
    private static WorkspaceReviewHistoryDto History(ReviewHistoryEntry value) => new()
    {
        OperationId = value.OperationId.Value,
        BaseRevision = value.Scope.BaseRevision.Value,
        ScopeId = value.Scope.Id.Value,
        UnitId = value.UnitId.Value,
        Action = Wire(value.Action),
        CandidateId = value.CandidateId?.Value ?? value.ManualCandidate?.Id.Value,
        Manual = value.ManualCandidate is not null,
        Decision = value.Decision is { } decision ? Wire(decision) : null,
        Reason = value.Reason,
        Protection = value.Protection is { } protection ? Wire(protection) : null,
        ResultRevision = value.ResultRevision.Value,
        CreatedAt = value.CreatedAt
    };

    /// <summary>
    /// Shared by LayoutCandidates and LayoutEvaluation. CandidateHash lets probe results, which
    /// identify candidates only by hash, be matched back to a candidate.
    /// </summary>
    private static CadLayoutCandidateDto LayoutCandidate(CadLayoutCandidate value) => new()
    {
        CandidateId = value.CandidateId,
        UnitId = value.UnitId.Value,
        TranslationCandidateId = value.TranslationCandidateId.Value,
        SourceFingerprint = value.SourceFingerprint,
        TargetText = value.TargetText,
        Strategy = Strategy(value.Strategy),
        Priority = value.Priority,
        TextHeight = value.TextHeight,
        WidthFactor = value.WidthFactor,
        MTextWidth = value.MTextWidth,
        PositionPolicy = value.PositionPolicy,
        PolicyVersion = value.PolicyVersion,
        CandidateHash = value.CandidateHash
    };

    /// <summary>
    /// Writes one probe outcome. Measurement and fit evidence are null when the domain result lacks
    /// them, which can happen together with MeasurementSucceeded being false. Collisions are always
    /// written as a list.
    /// </summary>
    private static CadLayoutProbeResultDto Probe(CadLayoutProbeResult value) => new()
    {
        CandidateHash = value.CandidateHash,
        MeasurementSucceeded = value.MeasurementSucceeded,
        Measurement = value.Measurement is { } measurement ? Measurement(measurement) : null,
        FitEvidence = value.FitEvidence is { } fit ? FitEvidence(fit) : null,
        Collisions = value.Collisions.Select(collision => new CadCollisionEvidenceDto
        {
            ObstacleId = collision.ObstacleId,
            ObstacleKind = collision.ObstacleKind,
            Blocking = collision.Blocking,
            Reason = collision.Reason
        }).ToList(),
        MeasuredAt = value.MeasuredAt
    };

    /// <summary>
    /// Measurement bounds are treated as required here and written through the non-null Bounds
    /// overload.
    /// </summary>
    private static CadNativeTextMeasurementDto Measurement(CadNativeTextMeasurement value) => new()
    {
        LineCount = value.LineCount,
        Width = value.Width,
        Height = value.Height,
        Bounds = Bounds(value.Bounds)
    };

    /// <summary>
    /// Only AvailableBounds is optional here; candidate bounds are always written. Boundary ids are
    /// copied into a new list.
    /// </summary>
    private static CadLayoutFitEvidenceDto FitEvidence(CadLayoutFitEvidence value) => new()
    {
        CoordinateSystem = value.CoordinateSystem,
        CandidateBounds = Bounds(value.CandidateBounds),
        AvailableBounds = value.AvailableBounds is { } available ? Bounds(available) : null,
        RegionKind = value.RegionKind,
        Clearance = value.Clearance,
        BoundaryIds = value.BoundaryIds.ToList()
    };
}
