/*
 * Runs one translate-and-layout preparation for an AutoCAD drawing against a local client, turning
 * each async client call into a blocking call. Prepare refuses drawings that already carry a
 * workspace binding, then creates a workspace, binds it to the drawing, translates the requested
 * units and runs a layout cycle. A cycle builds layout candidates, probes them natively in the
 * drawing and sends the measurements back for a decision. Units the decision flags as too long get
 * one shortening request and a second cycle, and a projection is then loaded at the latest
 * revision. PrepareExistingCandidates runs a single cycle for candidates that an already loaded
 * projection shows as adopted.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// 将 LocalHost 拥有的复制-翻译、短译和版面工作循环连接到 AutoCAD 证据中。
/// AutoCAD 只提供确定性的原生探测，不拥有翻译或排版语义的决策。
/// </summary>
internal sealed class CadTranslationLayoutOrchestrator
{
    /// <summary>
    /// Passed unchanged as MaxLengthRatio in every shortening constraint built below; this class
    /// never applies the ratio itself.
    /// </summary>
    private const double ShorteningMaxLengthRatio = 0.65;

    /// <summary>
    /// Builds the whole first-time preparation and returns the workspace id, the creation revision,
    /// both translation results, the first and last cycles, the overflow count, the projection and
    /// the binding. The shortening result is null when no unit overflowed. workspaceUnits only
    /// seeds the workspace, while translationUnits decides what is translated, laid out and
    /// projected. The language, domain and snapshot strings are forwarded without any checks.
    /// </summary>
    public CadLayoutPreparation Prepare(
        LocalClient client,
        Document document,
        CadDocumentOperationLease lease,
        CadLayoutDocumentDto cadDocument,
        IReadOnlyList<WorkspaceUnitSeedDto> workspaceUnits,
        IReadOnlyList<WorkspaceUnitSeedDto> translationUnits,
        string operationIdentity,
        string sourceLanguage,
        string targetLanguage,
        string domain,
        string knowledgeSnapshotId)
    {
        if (client is null) throw new ArgumentNullException(nameof(client));
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (lease is null) throw new ArgumentNullException(nameof(lease));
        if (cadDocument is null) throw new ArgumentNullException(nameof(cadDocument));
        if (workspaceUnits is null || workspaceUnits.Count == 0)
            throw new ArgumentException("CAD workspace 必须包含已提取的 unit。", nameof(workspaceUnits));
        if (translationUnits is null || translationUnits.Count == 0)
            throw new ArgumentException("CAD 版面准备必须包含显式 unit。", nameof(translationUnits));
        if (string.IsNullOrWhiteSpace(operationIdentity))
            throw new ArgumentException("必须提供 operation identity。", nameof(operationIdentity));

        // 只做防护：不接受跨图纸继承、不静默创建新 workspace。
        WorkspaceBindingState existingState = WorkspaceBindingResolver.Resolve(
            ReadExistingBinding(document),
            cadDocument.DrawingIdentity);
        // Only the two binding states tested here stop the run, and a drawing already bound to
        // itself is refused as well rather than reused.
        if (existingState is WorkspaceBindingState.BoundToCurrentDrawing)
        {
            throw new InvalidOperationException(
                "当前图纸已经绑定 当前工作区；跨重开复用入口尚未接入，本次不会静默创建新 workspace 或覆盖绑定。");
        }
        if (existingState is WorkspaceBindingState.BoundToOtherDrawing)
        {
            throw new InvalidOperationException(
                "当前 DWG 携带属于另一张图纸的 当前工作区 绑定，未自动继承或覆盖，请先执行明确重绑。");
        }

        // Every id and request key comes from the operation identity. For example, "op1" gives
        // workspace "cad-workspace-op1" and create key "cad-create-op1", so repeating an identity
        // repeats every key.
        string workspaceId = "cad-workspace-" + operationIdentity;
        // GetAwaiter().GetResult() blocks the calling thread until the client answers, and
        // CancellationToken.None means the call cannot be cancelled from here.
        CreateWorkspaceResultDto created = client.CreateWorkspaceAsync(
            "cad-create-" + operationIdentity,
            workspaceId,
            new CreateWorkspaceRequestDto
            {
                CadDocument = cadDocument,
                Units = workspaceUnits.ToList()
            }, CancellationToken.None).GetAwaiter().GetResult();
        // Creating the workspace blocks, so the lease is checked again before anything is written
        // into a drawing that may no longer be the current one.
        if (!CadDocumentControllerRegistry.IsCurrent(lease, document, cadDocument.DrawingIdentity))
            throw new InvalidOperationException("创建 workspace 后图纸已失效。");

        WorkspaceBinding binding = new(
            workspaceId,
            cadDocument.DrawingIdentity,
            created.Revision,
            DateTimeOffset.UtcNow);
        // The binding is stored before translation starts, so any exception thrown later in this
        // method leaves the drawing bound to the new workspace.
        WorkspaceBindingStore.BindCurrentDrawing(document, lease, binding);

        // Each step passes the revision returned by the step before it: translation uses the
        // creation revision, and the layout and shortening calls use translation.Revision.
        TranslateScopeResultDto translation = client.TranslateScopeAsync(
            "cad-translate-" + operationIdentity,
            workspaceId,
            created.Revision,
            new TranslateScopeRequestDto
            {
                ScopeId = "cad-translation-scope-" + operationIdentity,
                CreatedFrom = "selection",
                ExplicitUnitIds = [.. translationUnits.Select(static unit => unit.UnitId)],
                SourceLanguage = sourceLanguage,
                TargetLanguage = targetLanguage,
                Domain = domain,
                Intent = "translate",
                KnowledgeSnapshotId = knowledgeSnapshotId
            }, null, CancellationToken.None).GetAwaiter().GetResult();

        // ToDictionary throws if the translation returns two candidates for one unit id, and the
        // keys are compared ordinally.
        Dictionary<string, TranslationCandidateDto> candidateByUnit = translation.Candidates.ToDictionary(
            static candidate => candidate.UnitId,
            StringComparer.Ordinal);
        CadLayoutCycle initialCycle = ExecuteLayoutCycle(
            client,
            document,
            lease,
            workspaceId,
            translation.Revision,
            translationUnits,
            candidateByUnit,
            operationIdentity,
            "initial");

        // Only items whose status exactly matches this string count as overflow, and items with
        // any other status are left as they are.
        List<string> overflowUnitIds = [.. initialCycle.Decision.Items
            .Where(static item => string.Equals(item.Status, "shorter_translation_required", StringComparison.Ordinal))
            .Select(static item => item.UnitId)];
        TranslateScopeResultDto? shortening = null;
        CadLayoutCycle currentCycle = initialCycle;
        if (overflowUnitIds.Count > 0)
        {
            // Constraints come from the initial cycle's candidate sets and probe measurements, so
            // this must run before the cycle is replaced.
            List<TranslationShorteningConstraintDto> constraints = CreateShorteningConstraints(
                initialCycle,
                candidateByUnit,
                overflowUnitIds);
            shortening = client.TranslateScopeAsync(
                "cad-shorten-" + operationIdentity,
                workspaceId,
                translation.Revision,
                new TranslateScopeRequestDto
                {
                    ScopeId = "cad-shortening-scope-" + operationIdentity,
                    CreatedFrom = "selection",
                    ExplicitUnitIds = overflowUnitIds,
                    SourceLanguage = sourceLanguage,
                    TargetLanguage = targetLanguage,
                    Domain = domain,
                    Intent = "shorten_for_layout",
                    ShorteningConstraints = constraints,
                    KnowledgeSnapshotId = knowledgeSnapshotId
                }, null, CancellationToken.None).GetAwaiter().GetResult();
            // One candidate with any other intent rejects the whole shortening result before
            // anything is merged.
            if (shortening.Candidates.Any(static candidate =>
                    !string.Equals(candidate.Intent, "shorten_for_layout", StringComparison.Ordinal)))
            {
                throw new InvalidDataException("LocalHost 返回了意图不匹配的短译候选。");
            }
            // Overwriting by unit id keeps the original candidates for units that were not
            // shortened. For example, with units A, B and C where only B overflowed, the second
            // cycle lays out A and C from translation and B from shortening.
            foreach (TranslationCandidateDto candidate in shortening.Candidates)
                candidateByUnit[candidate.UnitId] = candidate;
            // The shortened cycle's decision is not checked again, so a unit that still overflows
            // only shows up in currentCycle, with no further shortening round.
            currentCycle = ExecuteLayoutCycle(
                client,
                document,
                lease,
                workspaceId,
                shortening.Revision,
                translationUnits,
                candidateByUnit,
                operationIdentity,
                "shortened");
        }

        if (!CadDocumentControllerRegistry.IsCurrent(lease, document, cadDocument.DrawingIdentity))
            throw new InvalidOperationException("生成 workspace projection 前图纸已失效。");

        // The projection loads at the shortening revision when shortening ran, otherwise at the
        // translation revision, and it covers the translationUnits ids only.
        WorkspaceProjection projection = new WorkspaceProjectionService().LoadAsync(
            client,
            "cad-workspace-query-" + operationIdentity,
            workspaceId,
            shortening is null ? translation.Revision : shortening.Revision,
            "cad-formal-workspace-scope-" + operationIdentity,
            "selection",
            [.. translationUnits.Select(static unit => unit.UnitId)],
            cadDocument.DrawingIdentity,
            cadDocument.DrawingInstanceId, CancellationToken.None).GetAwaiter().GetResult();
        if (!CadDocumentControllerRegistry.IsCurrent(lease, document, cadDocument.DrawingIdentity))
            throw new InvalidOperationException("加载 workspace projection 后图纸已切换。");

        // The overflow count reported here is the number of units flagged by the initial cycle,
        // not by the shortened one.
        return new CadLayoutPreparation(
            workspaceId,
            created.Revision,
            translation,
            shortening,
            initialCycle,
            currentCycle,
            overflowUnitIds.Count,
            projection,
            binding);
    }

    /// <summary>
    /// Runs one "formal" layout cycle at the projection's workspace and revision, with no
    /// shortening step. It first checks that each selection names a unit in units, carries a
    /// non-blank candidate id, appears only once, and matches that unit's current candidate in the
    /// projection. Units that are not selected are never laid out.
    /// </summary>
    public CadLayoutCycle PrepareExistingCandidates(
        LocalClient client,
        Document document,
        CadDocumentOperationLease lease,
        WorkspaceProjection projection,
        IReadOnlyList<WorkspaceUnitSeedDto> units,
        IReadOnlyList<CadLayoutTranslationSelectionDto> selections,
        string operationIdentity)
    {
        if (client is null) throw new ArgumentNullException(nameof(client));
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (lease is null) throw new ArgumentNullException(nameof(lease));
        if (projection is null) throw new ArgumentNullException(nameof(projection));
        if (units is null || units.Count == 0) throw new ArgumentException("版面 preview 必须包含显式 unit。", nameof(units));
        if (selections is null || selections.Count == 0)
            throw new ArgumentException("版面 preview 必须包含已采用候选。", nameof(selections));
        if (string.IsNullOrWhiteSpace(operationIdentity))
            throw new ArgumentException("必须提供 operation identity。", nameof(operationIdentity));
        if (!CadDocumentControllerRegistry.IsCurrent(lease, document, projection.DrawingIdentity))
            throw new InvalidOperationException("生成正式版面 preview 前图纸已失效。");

        // ToDictionary throws here if units contains the same unit id twice.
        Dictionary<string, WorkspaceUnitSeedDto> unitById = units.ToDictionary(
            static unit => unit.UnitId,
            StringComparer.Ordinal);
        HashSet<string> selectedUnitIds = new(StringComparer.Ordinal);
        foreach (CadLayoutTranslationSelectionDto selection in selections)
        {
            // HashSet.Add returns false for a unit that was already seen, so duplicate selections
            // are rejected along with null or unknown ones.
            if (selection is null
                || !unitById.ContainsKey(selection.UnitId)
                || string.IsNullOrWhiteSpace(selection.TranslationCandidateId)
                || !selectedUnitIds.Add(selection.UnitId))
            {
                throw new InvalidDataException("正式版面 preview 的候选范围或身份无效。");
            }

            // SingleOrDefault throws if the projection lists the same unit id more than once, and
            // returns null if the unit is missing, which the next check rejects.
            WorkspaceUnitProjection? projected = projection.Units.SingleOrDefault(unit =>
                string.Equals(unit.UnitId, selection.UnitId, StringComparison.Ordinal));
            if (projected is null
                || !string.Equals(projected.CurrentCandidateId, selection.TranslationCandidateId, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"unit '{selection.UnitId}' 尚未明确采用请求的翻译候选。");
            }
        }

        return ExecuteLayoutCycleForSelections(
            client,
            document,
            lease,
            projection.WorkspaceId,
            projection.Revision,
            selections,
            operationIdentity,
            "formal");
    }

    /// <summary>
    /// Turns units into selections in the order of units, taking each unit's candidate id from the
    /// map. A unit with no entry aborts the cycle, so the map must cover every unit being laid out.
    /// </summary>
    private static CadLayoutCycle ExecuteLayoutCycle(
        LocalClient client,
        Document document,
        CadDocumentOperationLease lease,
        string workspaceId,
        long revision,
        IReadOnlyList<WorkspaceUnitSeedDto> units,
        IReadOnlyDictionary<string, TranslationCandidateDto> candidateByUnit,
        string identity,
        string pass)
    {
        List<CadLayoutTranslationSelectionDto> selections = new(units.Count);
        foreach (WorkspaceUnitSeedDto unit in units)
        {
            if (!candidateByUnit.TryGetValue(unit.UnitId, out TranslationCandidateDto? candidate))
            {
                throw new InvalidDataException(
                    $"unit '{unit.UnitId}' 缺少已提交的翻译候选。");
            }
            selections.Add(new CadLayoutTranslationSelectionDto
            {
                UnitId = unit.UnitId,
                TranslationCandidateId = candidate.CandidateId
            });
        }

        return ExecuteLayoutCycleForSelections(
            client,
            document,
            lease,
            workspaceId,
            revision,
            selections,
            identity,
            pass);
    }

    /// <summary>
    /// Builds layout candidates, probes them in the drawing, then submits the probe's evaluation
    /// request as-is, with both client calls at the same revision. The pass label keeps keys apart
    /// within one operation, for example "cad-layout-candidates-initial-op1" and
    /// "cad-layout-candidates-shortened-op1".
    /// </summary>
    private static CadLayoutCycle ExecuteLayoutCycleForSelections(
        LocalClient client,
        Document document,
        CadDocumentOperationLease lease,
        string workspaceId,
        long revision,
        IReadOnlyList<CadLayoutTranslationSelectionDto> selections,
        string identity,
        string pass)
    {
        BuildCadLayoutCandidatesResultDto candidates = client.BuildCadLayoutCandidatesAsync(
            "cad-layout-candidates-" + pass + "-" + identity,
            workspaceId,
            revision,
            new BuildCadLayoutCandidatesRequestDto
            {
                ScopeId = "cad-layout-candidate-scope-" + pass + "-" + identity,
                CreatedFrom = "selection",
                Selections = [.. selections]
            }, CancellationToken.None).GetAwaiter().GetResult();
        CadLayoutProbeExecution probe = new CadLayoutProbeExecutor().Execute(
            document,
            lease,
            candidates,
            "cad-layout-evaluation-scope-" + pass + "-" + identity);
        EvaluateCadLayoutResultDto decision = client.EvaluateCadLayoutAsync(
            "cad-layout-evaluate-" + pass + "-" + identity,
            workspaceId,
            revision,
            probe.EvaluationRequest, CancellationToken.None).GetAwaiter().GetResult();
        return new CadLayoutCycle(candidates, probe, decision);
    }

    /// <summary>
    /// For each overflowing unit, checks that the layout candidate set was built from the same
    /// translation candidate the reference map holds and that probes exist. Any gap throws, so
    /// every constraint can be traced to a reference candidate.
    /// </summary>
    private static List<TranslationShorteningConstraintDto> CreateShorteningConstraints(
        CadLayoutCycle cycle,
        IReadOnlyDictionary<string, TranslationCandidateDto> referenceCandidates,
        IReadOnlyCollection<string> unitIds)
    {
        Dictionary<string, CadLayoutCandidateSetDto> candidateSetByUnit = cycle.Candidates.Items.ToDictionary(
            static item => item.UnitId,
            StringComparer.Ordinal);
        Dictionary<string, CadLayoutProbeSetDto> probeSetByUnit = cycle.Probe.EvaluationRequest.Items.ToDictionary(
            static item => item.UnitId,
            StringComparer.Ordinal);
        List<TranslationShorteningConstraintDto> constraints = new(unitIds.Count);
        foreach (string unitId in unitIds)
        {
            if (!candidateSetByUnit.TryGetValue(unitId, out CadLayoutCandidateSetDto? candidateSet)
                || !probeSetByUnit.TryGetValue(unitId, out CadLayoutProbeSetDto? probeSet)
                || !referenceCandidates.TryGetValue(unitId, out TranslationCandidateDto? referenceCandidate)
                || !string.Equals(candidateSet.TranslationCandidateId, referenceCandidate.CandidateId, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"unit '{unitId}' 缺少可追溯的短译参考候选或原生测量。");
            }

            // Only successful probes that have a measurement and a positive line count are kept,
            // so failed or zero-line probes never lower the limit.
            int[] measuredLineCounts = probeSet.Probes
                .Where(static item => item.MeasurementSucceeded && item.Measurement is not null)
                .Select(static item => item.Measurement!.LineCount)
                .Where(static value => value > 0)
                .ToArray();
            // 显式实体没有可变行数；基线探测已证明其几何溢出。更短翻译必须保持为单一实体，
            // 而不是被静默复制、拆分或删除以适配版面。
            int conservativeMaximumLineCount = string.Equals(
                    candidateSet.SourceObjectType,
                    "DBText",
                    StringComparison.Ordinal)
                ? 1
                : (measuredLineCounts.Length == 0 ? 1 : measuredLineCounts.Min());
            // MaxLineCount is clamped to 1..100. For example, an MText probed at 3, 2 and 4 lines
            // gets 2, one with no usable measurement gets 1, and a minimum of 250 would become
            // 100.
            constraints.Add(new TranslationShorteningConstraintDto
            {
                UnitId = unitId,
                ReferenceCandidateId = referenceCandidate.CandidateId,
                MaxLengthRatio = ShorteningMaxLengthRatio,
                MaxLineCount = Math.Max(1, Math.Min(100, conservativeMaximumLineCount))
            });
        }
        return constraints;
    }

    /// <summary>
    /// Opens a transaction only to read the stored binding, and the using declaration disposes it
    /// after Read returns without committing.
    /// </summary>
    private static WorkspaceBinding? ReadExistingBinding(Document document)
    {
        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        return WorkspaceBindingStore.Read(document.Database, transaction);
    }
}

/// <summary>
/// Holds one pass's results. Decision.Items drives overflow detection, and Candidates with Probe
/// feed the shortening constraints.
/// </summary>
internal sealed record CadLayoutCycle(
    BuildCadLayoutCandidatesResultDto Candidates,
    CadLayoutProbeExecution Probe,
    EvaluateCadLayoutResultDto Decision);
