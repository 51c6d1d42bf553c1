/*
 * Defines two development-only AutoCAD commands that share helpers and an internal configuration
 * that is reloaded on each call. The vertical-slice command leases the active saved drawing and
 * extracts DBText/MText units from a selection or from every supported object. It then connects to
 * the local host client and prepares translation and layout probes, builds a clone-to-layer
 * writeback plan from preview-ready layout decisions, executes and records it, and can write a
 * manifest describing the targets. The persisted-verify command, meant for the headless console,
 * loads that manifest and checks a saved DWG against it. Each command fills a result object and
 * writes it as JSON in a finally block, so a result file exists even after a failure, unless the
 * update-policy check returns first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Serilog;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace Pelrenor.Plugin.AutoCAD.Commands;

/// <summary>
/// 不对最终用户暴露的 CAD 后端开发命令。
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed class CadDevelopmentCommands
{
    /// <summary>
    /// Class-scoped logger; it is used only in the two catch blocks, to record the exception before
    /// the result JSON is written.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<CadDevelopmentCommands>();

    /// <summary>
    /// 在 Plugin 进程内验证已保存 DWG的最终目标证据，不执行翻译、storage 或写回。
    /// </summary>
    [CommandMethod("TW_DEV_CAD_PERSISTED_VERIFY")]
    public void VerifyPersistedCadOutput()
    {
        // A blocked policy returns here, before any result file exists. The check inside the try
        // reports a block as a failure in the result JSON.
        if (!Updates.PluginUpdatePolicyManager.Instance.EnsureAvailable()) { return; }
        // Resolved before the try block so the finally block always has a destination; a blank
        // environment value falls back to a fixed file name in the temp directory.
        string resultPath = ResolvePersistedVerificationResultPath();
        // Host flags are captured before any check can throw, so even a failed run reports which
        // host mode it ran in and whether UI initialization was skipped.
        var result = new CadPersistedVerificationResult
        {
            ResultPath = resultPath,
            StartedAt = DateTimeOffset.UtcNow,
            HostMode = PluginHostEnvironment.IsHeadless ? "autocad_core_console" : "autocad",
            UiInitializationSkipped = PluginHostEnvironment.HeadlessUiInitializationSkipped,
            LegacyQuickConfigInitializationAttempted = PluginHostEnvironment.LegacyQuickConfigInitializationAttempted
        };
        try
        {
            if (!Updates.PluginUpdatePolicyManager.Instance.EnsureAvailable())
            {
                throw new InvalidOperationException("当前版本策略不允许执行保存重开验收。");
            }

            // Outside the headless host this throws; the catch block then records it as a
            // "verification_failed" mismatch code.
            if (!PluginHostEnvironment.IsHeadless)
            {
                throw new NotSupportedException("保存重开验收只支持 AutoCAD 2026 Core Console。");
            }

            // Both checks throw when internal configuration disables these commands or the host
            // cannot run layout probes, and both failures end up in the result JSON.
            GetInternalConfiguration().EnsureEnabled();
            CadLayoutEvidenceReader.EnsureSupportedProbeHost();
            var document = Acad.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException("没有活动 DWG 文档。");
            // The same environment variable is read by WritePersistedVerificationManifest, which
            // writes the manifest during the vertical slice. Here a blank value is an error rather
            // than a silent skip.
            string? manifestPath = Environment.GetEnvironmentVariable(
                "PELRENOR_DEV_CAD_PERSISTED_MANIFEST");
            if (string.IsNullOrWhiteSpace(manifestPath))
            {
                throw new InvalidDataException("缺少保存重开验证清单路径。");
            }
            var manifest = CadPersistedVerifier.LoadManifest(manifestPath);
            var verified = CadPersistedVerifier.Verify(document, manifest, resultPath);
            // Overwrites the host-mode fields captured at start with the verifier's values;
            // ResultPath, StartedAt and FinishedAt are not copied and keep the values set in this
            // method.
            CopyPersistedVerificationResult(result, verified);
            // A failed verification is turned into an exception so the catch block appends
            // "verification_failed" to the verifier's own mismatch codes.
            if (!verified.Success)
            {
                throw new InvalidDataException(
                    "保存重开验收不通过："
                    + string.Join(",", verified.MismatchCodes));
            }
        }
        catch (System.Exception error)
        {
            result.Success = false;
            // Merges existing codes with one code for this failure, removes duplicates and sorts
            // them ordinally. For example, ["b","a"] plus a non-JSON error gives
            // ["a","b","verification_failed"], while a JsonException adds "manifest_invalid"
            // instead.
            result.MismatchCodes = result.MismatchCodes
                .Concat(new[] { error is System.Text.Json.JsonException
                    ? "manifest_invalid"
                    : "verification_failed" })
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToList();
            // Keeps the count equal to the merged list length, since the merge may add a code or
            // drop a duplicate.
            result.MismatchCount = result.MismatchCodes.Count;
            Log.Error(error, "TW_DEV_CAD_PERSISTED_VERIFY failed");
        }
        finally
        {
            // Stamped just before the write, so the duration covers the whole run, including a
            // failed one.
            result.FinishedAt = DateTimeOffset.UtcNow;
            CadPersistedVerifier.WriteResultAtomically(resultPath, result);
        }
    }

    /// <summary>
    /// Field-by-field copy; a field added to the result type reaches the written JSON only if it is
    /// also copied here.
    /// </summary>
    private static void CopyPersistedVerificationResult(
        CadPersistedVerificationResult destination,
        CadPersistedVerificationResult source)
    {
        // Success comes from the verifier; the command later forces it to false if the verifier
        // reported failure or any later step threw.
        destination.Success = source.Success;
        destination.HostMode = source.HostMode;
        destination.UiInitializationSkipped = source.UiInitializationSkipped;
        destination.LegacyQuickConfigInitializationAttempted =
            source.LegacyQuickConfigInitializationAttempted;
        destination.OutputDwgPath = source.OutputDwgPath;
        destination.OperationId = source.OperationId;
        destination.PlanHash = source.PlanHash;
        destination.ExpectedItemCount = source.ExpectedItemCount;
        destination.CheckedItemCount = source.CheckedItemCount;
        destination.MetadataCount = source.MetadataCount;
        destination.SourceCheckedCount = source.SourceCheckedCount;
        destination.SourceMutationCount = source.SourceMutationCount;
        destination.MismatchCount = source.MismatchCount;
        destination.MismatchCodes = source.MismatchCodes;
        destination.TargetHandles = source.TargetHandles;
    }

    /// <summary>
    /// 通过本地客户端完成一次 CAD 垂直切片。
    /// </summary>
    [CommandMethod("TW_DEV_CAD_VERTICAL_SLICE", CommandFlags.NoMultiple)]
    public void RunCadVerticalSlice()
    {
        // Returning here happens before the result path is resolved, so a blocked policy leaves no
        // result JSON.
        if (!Updates.PluginUpdatePolicyManager.Instance.EnsureAvailable()) { return; }
        // A blank environment value falls back to a fixed temp-directory file name that differs
        // from the persisted-verify result name.
        string resultPath = ResolveResultPath();
        var result = new CadVerticalSliceResult
        {
            ResultPath = resultPath,
            StartedAt = DateTimeOffset.UtcNow,
            HeadlessMode = PluginHostEnvironment.IsHeadless
                ? "autocad_core_console"
                : "autocad",
            UiInitializationSkipped = PluginHostEnvironment.HeadlessUiInitializationSkipped,
            LegacyQuickConfigInitializationAttempted =
                PluginHostEnvironment.LegacyQuickConfigInitializationAttempted
        };
        // Any exception from extraction, the host client, the plan, the writeback or the receipt
        // lands in the catch block; Success is assigned only at the end of this block, so an early
        // exit leaves it unset here.
        try
        {
            GetInternalConfiguration().EnsureEnabled();
            Document document = Acad.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException("没有活动 DWG 文档。");
            // Throws for an unsaved drawing, an empty selection, or a selection with no
            // DBText/MText; the returned lease ties later writeback to this exact document.
            CadWritableSelection selection = ExtractWritableSelection(document);
            string drawingIdentity = selection.DrawingIdentity;
            CadDocumentOperationLease documentLease = selection.Lease;
            CadSnapshotExtractionResult extraction = selection.Extraction;
            IReadOnlyList<WorkspaceUnitSeedDto> seeds = selection.Units;
            // ExtractedSourceCount counts every extracted source, while WritebackUnitCount counts
            // only units whose source is DBText or MText.
            result.ExtractedSourceCount = extraction.CadDocument.Sources.Count;
            result.WritebackUnitCount = seeds.Count;
            result.LegacyTranslationSkippedCount =
                extraction.CadDocument.LegacyTranslationSkippedCount;
            result.UnsupportedSkippedCount = extraction.UnsupportedSkippedCount;
            result.DrawingIdentity = drawingIdentity;
            result.DrawingInstanceId = documentLease.DrawingInstanceId;
            // Per-type source counts with ordinal keys, e.g. two MText and one DBText give
            // {"DBText":1,"MText":2}.
            result.SourceObjectTypeCounts = extraction.CadDocument.Sources
                .GroupBy(source => source.ObjectType, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.Count(),
                    StringComparer.Ordinal);
            // Sorted by source id first, so the same sources in a different extraction order give
            // the same fingerprint.
            result.SourceSnapshotFingerprint = ComputeSourceSnapshotFingerprint(
                extraction.CadDocument.Sources);
            result.ExplicitUnitIds = seeds.Select(unit => unit.UnitId).ToList();
            result.ExplicitUnitCount = result.ExplicitUnitIds.Count;

            // Blocking on GetAwaiter().GetResult() keeps the command synchronous and rethrows the
            // original exception rather than an AggregateException, so LocalClientException codes
            // reach the catch block.
            var client = Pelrenor.Client.Local.LocalClientFactory.CreateForCurrentUser(
                typeof(CadDevelopmentCommands).Assembly);
            var hello = client.ConnectAsync(CancellationToken.None).GetAwaiter().GetResult();
            result.HostBuild = hello.HostBuild;
            result.HostInstanceId = hello.HostInstanceId;

            // The configuration is loaded again here; GetInternalConfiguration does not cache, so
            // each call reads it anew.
            CadInternalConfiguration internalConfiguration = GetInternalConfiguration();
            bool useFixture = internalConfiguration.AllowFixture;
            // In fixture mode the host's provider settings are switched before translation, and
            // the same flag later selects the fixture adoption source and delivery policy.
            if (useFixture)
            {
                ConfigureFixtureProvider(client);
            }

            // One 32-hex-digit id, without hyphens, links the translation, shortening and
            // writeback scope ids and the writeback operation id of this run.
            string runId = Guid.NewGuid().ToString("N");
            // Blank configured languages or domain fall back to zh-CN to en in the "cad" domain.
            string sourceLanguage = string.IsNullOrWhiteSpace(internalConfiguration.SourceLanguage)
                ? "zh-CN"
                : internalConfiguration.SourceLanguage;
            string targetLanguage = string.IsNullOrWhiteSpace(internalConfiguration.TargetLanguage)
                ? "en"
                : internalConfiguration.TargetLanguage;
            string domain = string.IsNullOrWhiteSpace(internalConfiguration.Domain)
                ? "cad"
                : internalConfiguration.Domain;
            result.TranslationScopeId = $"cad-translation-scope-{runId}";
            result.ShorteningScopeId = $"cad-shortening-scope-{runId}";
            // The orchestrator runs translation, an optional shortening round and layout probes;
            // the code below reads both its initial and final layout cycles.
            CadLayoutPreparation preparation =
                new CadTranslationLayoutOrchestrator().Prepare(
                    client,
                    document,
                    documentLease,
                    extraction.CadDocument,
                    extraction.Units,
                    seeds,
                    runId,
                    sourceLanguage,
                    targetLanguage,
                    domain,
                    knowledgeSnapshotId: "snapshot_empty");
            result.WorkspaceId = preparation.WorkspaceId;
            result.CreatedRevision = preparation.CreatedRevision;
            result.TranslationRevision = preparation.Translation.Revision;
            result.CandidateCount = preparation.Translation.Candidates.Count;
            result.ShorteningRequestedCount = preparation.ShorteningRequestedCount;
            result.ShorteningCandidateCount = preparation.Shortening?.Candidates.Count ?? 0;
            result.ShorteningRevision = preparation.Shortening?.Revision;
            CadLayoutCycle initialLayout = preparation.InitialLayout;
            CaptureInitialLayoutMetrics(result, initialLayout);
            // The final revision is the base for the writeback plan; the success check later
            // requires the plan revision to be exactly one higher.
            long translationRevisionForWriteback = preparation.FinalRevision;
            CadLayoutCycle layoutCycle = preparation.FinalLayout;
            // Prepare returns the same cycle object for both layouts when no second pass ran, so
            // reference equality separates one pass from two.
            result.LayoutProbePassCount = ReferenceEquals(layoutCycle, initialLayout)
                ? 1
                : 2;
            // The final flag is true only if both the initial and final probes left the drawing
            // unchanged; with one pass the same probe is simply checked twice.
            CaptureFinalLayoutMetrics(
                result,
                layoutCycle,
                initialLayout.Probe.StateUnchanged);
            // Keeps only preview_ready decisions whose recommended candidate and matching probe
            // both exist, keyed by unit id; a repeated unit id makes ToDictionary throw.
            var previewReadyItems = layoutCycle.Decision.Items
                .Where(item => string.Equals(item.Status, "preview_ready", StringComparison.Ordinal)
                    && GetRecommendedCandidate(item) is not null
                    && GetRecommendedProbe(item) is not null)
                .ToDictionary(item => item.UnitId, StringComparer.Ordinal);
            // Layout evidence is limited to probe sets of those units, in the order of the
            // evaluation request.
            List<CadLayoutProbeSetDto> adoptableProbeSets = layoutCycle.Probe.EvaluationRequest.Items
                .Where(item => previewReadyItems.ContainsKey(item.UnitId))
                .ToList();
            string adoptionSource = useFixture
                ? "development_fixture"
                : "quick_policy";
            // One adoption per evidence set; the filter above ensures RecommendedCandidateId is
            // non-blank, which justifies the null-forgiving operator.
            List<CadLayoutAdoptionDto> adoptions = adoptableProbeSets
                .Select(item =>
                {
                    CadLayoutDecisionDto decision = previewReadyItems[item.UnitId];
                    return new CadLayoutAdoptionDto
                    {
                        UnitId = item.UnitId,
                        TranslationCandidateId = decision.TranslationCandidateId,
                        LayoutCandidateId = decision.RecommendedCandidateId!,
                        Source = adoptionSource
                    };
                })
                .ToList();
            // Every preview-ready decision must yield evidence and an adoption. For example, three
            // preview_ready items where one lacks a matching probe give two sets instead of three,
            // and the command throws before any plan is built.
            if (adoptableProbeSets.Count == 0
                || adoptableProbeSets.Count != result.LayoutPreviewReadyCount
                || adoptions.Count != adoptableProbeSets.Count)
            {
                throw new InvalidOperationException("当前范围没有可由原生版面证据授权的写回对象。");
            }
            string operationId = $"cad-writeback-{runId}";
            result.WritebackOperationId = operationId;
            result.WritebackScopeId = $"cad-writeback-scope-{runId}";
            // The plan is built against the final translation revision and carries the layout
            // evidence and adoptions gathered above; in fixture mode the delivery policy is the
            // fixture one.
            CadWritebackPlanDto plan = WorkspaceClientExtensions.BuildCadWritebackPlanAsync(
                    client,
                    operationId,
                    preparation.WorkspaceId,
                    translationRevisionForWriteback,
                    new BuildCadWritebackPlanRequestDto
                    {
                        ScopeId = result.WritebackScopeId,
                        CreatedFrom = "selection",
                        LayoutEvidence = adoptableProbeSets,
                        Adoptions = adoptions,
                        Mode = "clone_to_layer",
                        TargetLanguage = targetLanguage,
                        TargetLayer = internalConfiguration.TargetLayer,
                        DeliveryPolicy = useFixture
                            ? "development_fixture"
                            : "quick"
                    },
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            result.PlanRevision = plan.Revision;
            result.PlanHash = plan.PlanHash;
            result.TargetLanguage = plan.TargetLanguage;
            result.TargetLayer = plan.TargetLayer;
            result.AdoptedPlanItemCount = plan.Items.Count;

            Editor editor = document.Editor;
            // Unless auto-apply is configured, the user must confirm. Declining records
            // CanceledBeforeWriteback and returns, and the finally block still writes the result
            // with Success left unset.
            if (!ShouldApply(editor))
            {
                result.CanceledBeforeWriteback = true;
                return;
            }
            // Checked after the prompt and the host calls because the active drawing may have
            // changed; the lease, document and path hash must all still match before any write.
            if (!CadDocumentControllerRegistry.IsCurrent(
                    documentLease,
                    document,
                    CadDrawingIdentity.ComputePathHash(document.Name)))
            {
                throw new InvalidOperationException("翻译完成前活动图纸已切换或关闭，拒绝写回。");
            }

            CadWritebackReceiptDto receipt;
            // The fault probe runs the same plan with a hook that throws before each commit. It
            // passes only if every plan item failed, no source changed and no entity carrying this
            // plan's metadata remains; the real execution follows.
            if (internalConfiguration.RunFaultProbe)
            {
                CadWritebackReceiptDto faultReceipt = new CadWritebackExecutor((_, stage) =>
                    {
                        if (stage == CadWritebackStage.BeforeCommit)
                        {
                            throw new InvalidOperationException("injected-before-commit");
                        }
                    })
                    .Execute(
                        document,
                        documentLease,
                        preparation.WorkspaceId,
                        plan,
                        Acad.Version?.ToString() ?? "unknown");
                result.FaultProbeFailedCount = faultReceipt.Items.Count(item =>
                    string.Equals(item.Outcome, "failed", StringComparison.Ordinal));
                result.FaultProbeSourceMutationCount = faultReceipt.Items.Count(item =>
                    !item.SourceUnchanged);
                // Scans the database rather than trusting the receipt, so leftover committed
                // targets are found even if the receipt claims failure.
                result.FaultProbeResidualTargetCount = CountCommittedTargets(
                    document.Database,
                    plan);
                result.FaultProbePassed = result.FaultProbeFailedCount == plan.Items.Count
                    && result.FaultProbeSourceMutationCount == 0
                    && result.FaultProbeResidualTargetCount == 0;
                if (!result.FaultProbePassed)
                {
                    throw new InvalidOperationException("逐项 Transaction 故障注入未完整回滚。");
                }
            }

            // The real writeback runs against the same document, lease and plan as the fault
            // probe; the version string falls back to "unknown".
            receipt = new CadWritebackExecutor().Execute(
                document,
                documentLease,
                preparation.WorkspaceId,
                plan,
                Acad.Version?.ToString() ?? "unknown");

            result.AppliedCount = receipt.Items.Count(item =>
                string.Equals(item.Outcome, "applied", StringComparison.Ordinal));
            result.FailedCount = receipt.Items.Count(item =>
                string.Equals(item.Outcome, "failed", StringComparison.Ordinal));
            result.SourceMutationCount = receipt.Items.Count(item => !item.SourceUnchanged);
            // Saving happens before the receipt is recorded, so the saved DWG contains the
            // writeback even if recording later fails.
            SaveOutputIfConfigured(document);

            // Recorded against the plan revision; the host returns a new revision that the success
            // check expects to be one higher than the plan's.
            RecordCadWritebackReceiptResultDto recorded = WorkspaceClientExtensions.RecordCadWritebackReceiptAsync(
                    client,
                    operationId,
                    preparation.WorkspaceId,
                    plan.Revision,
                    receipt,
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            result.ReceiptRevision = recorded.Revision;
            result.ReceiptOperationId = receipt.OperationId;
            result.ReceiptPlanHash = receipt.PlanHash;
            result.ReceiptAppliedCount = recorded.AppliedCount;
            result.ReceiptFailedCount = recorded.FailedCount;
            result.ReceiptSourceUnchangedCount = receipt.Items.Count(item =>
                item.SourceUnchanged);
            result.ReceiptTargetHandleCount = receipt.Items.Count(item =>
                !string.IsNullOrWhiteSpace(item.TargetHandle));
            // A no-op unless the manifest environment variable is set; it throws if any plan item
            // lacks a receipt entry with a target handle.
            WritePersistedVerificationManifest(
                document,
                plan,
                receipt,
                result);

            // With no shortening requested, expects no shortening output and a single layout pass.
            // Otherwise every requested unit must have a candidate and the shortening revision
            // must be the writeback base, one above translation. For example, translation 5 gives
            // shortening 6, base 6, and two passes.
            bool requestedShorterMode = result.ShorteningRequestedCount == 0
                ? result.ShorteningCandidateCount == 0
                    && result.ShorteningRevision is null
                    && result.LayoutProbePassCount == 1
                : result.ShorteningCandidateCount == result.ShorteningRequestedCount
                    && result.ShorteningRevision == translationRevisionForWriteback
                    && translationRevisionForWriteback
                        == preparation.Translation.Revision + 1
                    && result.LayoutProbePassCount == 2;
            // Success requires the whole chain to hold, including the revisions: continuing the
            // example, base 6 gives plan 7 and recorded receipt 8. It also needs every plan item
            // applied without source mutation, and at least one recommended hard region and one
            // table cell.
            result.Success = result.AppliedCount == plan.Items.Count
                && result.FailedCount == 0
                && result.SourceMutationCount == 0
                && requestedShorterMode
                && result.LayoutProbeStateUnchanged
                && result.InitialLayoutShorterRequiredCount
                    == result.ShorteningRequestedCount
                && result.LayoutShorterRequiredCount == 0
                && result.LayoutPreviewReadyCount + result.LayoutManualRequiredCount
                    == seeds.Count
                && result.LayoutRevision == translationRevisionForWriteback
                && result.LayoutDecisionRevision == translationRevisionForWriteback
                && result.LayoutCandidateSetCount == seeds.Count
                && result.LayoutProbeCount == result.LayoutCandidateCount
                && result.LayoutFitEvidenceCount
                    == result.LayoutProbeCount - result.LayoutMeasurementFailedCount
                && result.LayoutRecommendedHardRegionCount > 0
                && result.LayoutRecommendedTableCellCount > 0
                && plan.Revision == translationRevisionForWriteback + 1L
                && recorded.Revision == plan.Revision + 1L
                && plan.Items.Count == result.LayoutPreviewReadyCount
                && recorded.AppliedCount == result.AppliedCount;
        }
        catch (System.Exception error)
        {
            result.ErrorType = error.GetType().Name;
            // Host client errors keep their own code; any other exception gets a generic code,
            // with the type name recorded separately.
            result.ErrorCode = error is LocalClientException localError
                ? localError.Code
                : "cad_vertical_slice.failed";
            Log.Error(error, "TW_DEV_CAD_VERTICAL_SLICE failed");
        }
        finally
        {
            result.FinishedAt = DateTimeOffset.UtcNow;
            WriteResult(result);
        }
    }


    /// <summary>
    /// Initial-pass metrics; the candidate count sums candidates across all candidate sets, e.g.
    /// sets of 2 and 3 give 5.
    /// </summary>
    private static void CaptureInitialLayoutMetrics(
        CadVerticalSliceResult result,
        CadLayoutCycle cycle)
    {
        result.InitialLayoutCandidateCount = cycle.Candidates.Items.Sum(item => item.Candidates.Count);
        result.InitialLayoutProbeCount = cycle.Probe.ProbeCount;
        result.InitialLayoutPreviewReadyCount = CountStatus(cycle.Decision, "preview_ready");
        result.InitialLayoutShorterRequiredCount = CountStatus(
            cycle.Decision,
            "shorter_translation_required");
        result.InitialLayoutManualRequiredCount = CountStatus(
            cycle.Decision,
            "manual_layout_required");
        result.InitialLayoutSourceLocalCollisionCount = CountSourceLocalCollisions(cycle.Probe);
    }

    /// <summary>
    /// Final-pass metrics; the success check compares several of these against each other and
    /// against the seed count.
    /// </summary>
    private static void CaptureFinalLayoutMetrics(
        CadVerticalSliceResult result,
        CadLayoutCycle cycle,
        bool previousProbeStateUnchanged)
    {
        CadLayoutProbeExecution probe = cycle.Probe;
        EvaluateCadLayoutResultDto decision = cycle.Decision;
        result.LayoutRevision = cycle.Candidates.Revision;
        result.LayoutDecisionRevision = decision.Revision;
        result.LayoutCandidateSetCount = cycle.Candidates.Items.Count;
        result.LayoutCandidateCount = cycle.Candidates.Items.Sum(item => item.Candidates.Count);
        result.LayoutProbeCount = probe.ProbeCount;
        result.LayoutProbeStateUnchanged = previousProbeStateUnchanged && probe.StateUnchanged;
        result.LayoutProbeDbModBefore = probe.Before.DbMod;
        result.LayoutProbeDbModAfter = probe.After.DbMod;
        result.LayoutProbeEntityCountBefore = probe.Before.EntityCount;
        result.LayoutProbeEntityCountAfter = probe.After.EntityCount;
        result.LayoutProbeLayerCountBefore = probe.Before.LayerCount;
        result.LayoutProbeLayerCountAfter = probe.After.LayerCount;
        result.LayoutProbeMetadataCountBefore = probe.Before.MetadataCount;
        result.LayoutProbeMetadataCountAfter = probe.After.MetadataCount;
        // Failed measurements are counted separately because the success check expects fit
        // evidence on exactly the probes that did not fail.
        result.LayoutMeasurementFailedCount = probe.EvaluationRequest.Items
            .SelectMany(item => item.Probes)
            .Count(item => !item.MeasurementSucceeded);
        result.LayoutFitEvidenceCount = probe.EvaluationRequest.Items
            .SelectMany(item => item.Probes)
            .Count(item => item.FitEvidence is not null);
        // Counts probes whose fit region is an enclosing rectangular cell or a table cell; probes
        // without fit evidence pass null and are not counted.
        result.LayoutHardRegionProbeCount = probe.EvaluationRequest.Items
            .SelectMany(item => item.Probes)
            .Count(item => IsHardRegion(item.FitEvidence?.RegionKind));
        result.LayoutTableCellProbeCount = probe.EvaluationRequest.Items
            .SelectMany(item => item.Probes)
            .Count(item => string.Equals(
                item.FitEvidence?.RegionKind,
                "autocad_table_cell",
                StringComparison.Ordinal));
        result.LayoutSourceLocalCollisionCount = CountSourceLocalCollisions(probe);
        // Counts every blocking collision on every probe, whereas CountSourceLocalCollisions keeps
        // only those whose reason has the native source-local prefix.
        result.LayoutCollisionCount = probe.EvaluationRequest.Items
            .SelectMany(item => item.Probes)
            .Sum(item => item.Collisions.Count(collision => collision.Blocking));
        result.LayoutPreviewReadyCount = CountStatus(decision, "preview_ready");
        // Only decisions that are preview_ready and whose recommended probe lies in a hard region
        // count here, unlike the per-probe count above.
        result.LayoutRecommendedHardRegionCount = decision.Items.Count(item =>
            string.Equals(item.Status, "preview_ready", StringComparison.Ordinal)
            && IsHardRegion(GetRecommendedProbe(item)?.FitEvidence?.RegionKind));
        result.LayoutRecommendedTableCellCount = decision.Items.Count(item =>
            string.Equals(item.Status, "preview_ready", StringComparison.Ordinal)
            && string.Equals(
                GetRecommendedProbe(item)?.FitEvidence?.RegionKind,
                "autocad_table_cell",
                StringComparison.Ordinal));
        result.LayoutShorterRequiredCount = CountStatus(decision, "shorter_translation_required");
        result.LayoutManualRequiredCount = CountStatus(decision, "manual_layout_required");
    }

    /// <summary>
    /// Exact, case-sensitive status match; an unknown status string simply counts zero.
    /// </summary>
    private static int CountStatus(EvaluateCadLayoutResultDto decision, string status)
    {
        return decision.Items.Count(item => string.Equals(item.Status, status, StringComparison.Ordinal));
    }

    /// <summary>
    /// Each source becomes "id|type|handle|fingerprint"; ordering by id makes the composite
    /// independent of input order.
    /// </summary>
    private static string ComputeSourceSnapshotFingerprint(
        IEnumerable<CadSourceSnapshotDto> sources)
    {
        var signatures = sources
            .OrderBy(source => source.SourceId, StringComparer.Ordinal)
            .Select(source => string.Join(
                "|",
                source.SourceId,
                source.ObjectType,
                source.ObjectHandle,
                source.SourceFingerprint));
        return CadDrawingIdentity.ComputeCompositeFingerprint(signatures);
    }

    private static void WritePersistedVerificationManifest(
        Document document,
        CadWritebackPlanDto plan,
        CadWritebackReceiptDto receipt,
        CadVerticalSliceResult result)
    {
        string? manifestPath = Environment.GetEnvironmentVariable(
            "PELRENOR_DEV_CAD_PERSISTED_MANIFEST");
        if (string.IsNullOrWhiteSpace(manifestPath)) { return; }
        // Keyed by unit id; a receipt with a repeated unit id makes ToDictionary throw.
        var receiptByUnit = receipt.Items.ToDictionary(
            item => item.UnitId,
            StringComparer.Ordinal);
        // Every plan item needs a receipt entry with a non-blank target handle, since the verifier
        // locates targets by handle after reopen.
        if (plan.Items.Any(item => !receiptByUnit.TryGetValue(item.UnitId, out var receiptItem)
            || string.IsNullOrWhiteSpace(receiptItem.TargetHandle)))
        {
            throw new InvalidOperationException("写回回执缺少可用于保存重开验证的目标 handle。");
        }
        // Uses the same rule as SaveOutputIfConfigured, so the manifest names the file actually
        // saved, or the open drawing when no output path is set.
        string outputPath = ResolveOutputPath(document);
        var manifest = new CadPersistedVerificationManifest
        {
            OutputDwgPath = outputPath,
            OperationId = plan.OperationId,
            WorkspaceId = result.WorkspaceId,
            ScopeId = result.WritebackScopeId,
            PlanHash = plan.PlanHash,
            DrawingIdentity = plan.DrawingIdentity,
            DrawingInstanceId = plan.DrawingInstanceId,
            TargetLanguage = plan.TargetLanguage,
            TargetLayer = plan.TargetLayer,
            PlanRevision = plan.Revision,
            ReceiptRevision = result.ReceiptRevision,
            ExpectedSourceCount = plan.Items.Count,
            Items = plan.Items.Select(item =>
            {
                CadWritebackReceiptItemDto receiptItem = receiptByUnit[item.UnitId];
                return new CadPersistedVerificationItem
                {
                    UnitId = item.UnitId,
                    SourceHandle = item.SourceHandle,
                    SourceObjectType = item.SourceObjectType,
                    SourceFingerprint = item.SourceFingerprint,
                    TargetHandle = receiptItem.TargetHandle!,
                    TargetLayer = item.TargetLayer
                };
            }).ToList()
        };
        CadPersistedVerifier.WriteManifestAtomically(manifestPath, manifest);
        // The stored path is trimmed and made absolute, as in the other path resolvers.
        result.PersistedManifestPath = Path.GetFullPath(manifestPath.Trim());
    }

    /// <summary>
    /// Returns null for a blank recommended id or when no candidate matches; SingleOrDefault throws
    /// if two candidates share the id.
    /// </summary>
    private static CadLayoutCandidateDto? GetRecommendedCandidate(CadLayoutDecisionDto decision)
    {
        return string.IsNullOrWhiteSpace(decision.RecommendedCandidateId)
            ? null
            : decision.Candidates.SingleOrDefault(candidate =>
                string.Equals(candidate.CandidateId, decision.RecommendedCandidateId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The probe is matched by candidate hash, not id, so a recommended candidate without a probe
    /// of the same hash yields null.
    /// </summary>
    private static CadLayoutProbeResultDto? GetRecommendedProbe(CadLayoutDecisionDto decision)
    {
        CadLayoutCandidateDto? candidate = GetRecommendedCandidate(decision);
        return candidate is null
            ? null
            : decision.Probes.SingleOrDefault(probe =>
                string.Equals(probe.CandidateHash, candidate.CandidateHash, StringComparison.Ordinal));
    }

    /// <summary>
    /// Exactly two region kinds count as hard regions; null or any other kind is not one.
    /// </summary>
    private static bool IsHardRegion(string? regionKind)
    {
        return string.Equals(regionKind, "enclosing_rectangular_cell", StringComparison.Ordinal)
            || string.Equals(regionKind, "autocad_table_cell", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only blocking collisions whose reason starts with the native source-local prefix are
    /// counted; other blocking collisions are ignored here.
    /// </summary>
    private static int CountSourceLocalCollisions(CadLayoutProbeExecution probe)
    {
        return probe.EvaluationRequest.Items
            .SelectMany(item => item.Probes)
            .SelectMany(item => item.Collisions)
            .Count(item => item.Blocking
                && item.Reason.StartsWith("native_source_local_", StringComparison.Ordinal));
    }

    /// <summary>
    /// With UseAllSupported no prompt is shown; otherwise a canceled or empty selection gives an
    /// empty list, which the caller turns into an error.
    /// </summary>
    private static IReadOnlyList<ObjectId> ResolveSelection(Document document)
    {
        if (GetInternalConfiguration().UseAllSupported)
        {
            return CadSnapshotExtractor.CollectAllSupported(document);
        }

        PromptSelectionResult selection = document.Editor.GetSelection();
        return selection.Status != PromptStatus.OK || selection.Value is null
            ? Array.Empty<ObjectId>()
            : CadSnapshotExtractor.ExpandSelection(document, selection.Value.GetObjectIds());
    }

    /// <summary>
    /// An unsaved drawing is rejected because the drawing identity is a hash of the document name.
    /// </summary>
    private static CadWritableSelection ExtractWritableSelection(Document document)
    {
        if (string.IsNullOrWhiteSpace(document.Name))
        {
            throw new InvalidOperationException("图纸必须先保存。");
        }

        string drawingIdentity = CadDrawingIdentity.ComputePathHash(document.Name);
        // The lease is captured before selection and extraction, so its drawing instance id is the
        // one stamped on the extracted sources.
        CadDocumentOperationLease documentLease =
            CadDocumentControllerRegistry.Capture(document, drawingIdentity);
        IReadOnlyList<ObjectId> sourceIds = ResolveSelection(document);
        if (sourceIds.Count == 0)
        {
            throw new InvalidOperationException("显式范围内没有可提取的 CAD 文字对象。");
        }

        var extraction = new CadSnapshotExtractor().Extract(
            document,
            sourceIds,
            drawingIdentity,
            documentLease.DrawingInstanceId);
        // Only DBText and MText sources are writable; units of other source types stay in the
        // extraction and its counts but are left out of the returned units.
        HashSet<string> writableSourceIds = extraction.CadDocument.Sources
            .Where(source => source.ObjectType is "DBText" or "MText")
            .Select(source => source.SourceId)
            .ToHashSet(StringComparer.Ordinal);
        WorkspaceUnitSeedDto[] writableUnits = extraction.Units
            .Where(unit => writableSourceIds.Contains(unit.SourceId))
            .ToArray();
        if (writableUnits.Length == 0)
        {
            throw new InvalidOperationException("当前范围内没有可写回的 DBText 或 MText。");
        }

        return new CadWritableSelection(
            drawingIdentity,
            documentLease,
            extraction,
            writableUnits);
    }

    /// <summary>
    /// Walks every layout block record, meaning model and paper spaces, and counts entities whose
    /// metadata matches this plan's operation, hash and any of its units; the transaction is only
    /// read and disposed without commit.
    /// </summary>
    private static int CountCommittedTargets(
        Database database,
        CadWritebackPlanDto plan)
    {
        HashSet<string> planUnitIds = new(
            plan.Items.Select(item => item.UnitId),
            StringComparer.Ordinal);
        int count = 0;
        using var transaction = database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(
            database.BlockTableId,
            OpenMode.ForRead);
        foreach (ObjectId blockId in blockTable)
        {
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            if (!block.IsLayout)
            {
                continue;
            }

            foreach (ObjectId objectId in block)
            {
                // Opening with openErased false skips erased objects, so targets erased by a
                // rollback are not counted.
                DBObject dbObject = transaction.GetObject(
                    objectId,
                    OpenMode.ForRead,
                    false);
                if (dbObject is not Entity entity)
                {
                    continue;
                }

                if (planUnitIds.Any(unitId => CadTranslationMetadata.Matches(
                        entity,
                        plan.OperationId,
                        plan.PlanHash,
                        unitId,
                        transaction)))
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Reads the host settings, points them at the fixture provider and model, and sends them back
    /// together with the revision just read.
    /// </summary>
    private static void ConfigureFixtureProvider(LocalClient client)
    {
        GetSettingsResultDto settings = client.GetSettingsAsync(CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        settings.Settings.ProviderId = "fixture";
        settings.Settings.ModelId = "cad-vertical";
        client.UpdateSettingsAsync(
                settings.Settings,
                settings.Revision,
                CancellationToken.None)
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Auto-apply skips the prompt; otherwise only the "Yes" keyword, matched case-insensitively,
    /// approves, and a canceled prompt counts as no.
    /// </summary>
    private static bool ShouldApply(Editor editor)
    {
        if (GetInternalConfiguration().AutoApply)
        {
            return true;
        }

        const string messageText =
            "\n已生成 typed clone plan，是否执行? [是(Y)/否(N)]";
        const string keywordList = "Yes No";
        var options = new PromptKeywordOptions(messageText, keywordList)
        {
            AllowNone = false
        };
        PromptResult result = editor.GetKeywords(options);
        return string.Equals(result.StringResult, "Yes", StringComparison.OrdinalIgnoreCase);
    }

    private static void SaveOutputIfConfigured(Document document)
    {
        // A blank value means the drawing is not saved anywhere new; otherwise the parent
        // directory is created and the drawing is saved in the current DWG format.
        string? outputPath = Environment.GetEnvironmentVariable("PELRENOR_DEV_CAD_OUTPUT_DWG");
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return;
        }

        string fullPath = Path.GetFullPath(outputPath.Trim());
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("输出 DWG 路径缺少父目录。"));
        document.Database.SaveAs(fullPath, DwgVersion.Current);
    }

    private static string ResolveOutputPath(Document document)
    {
        // Must normalize exactly like SaveOutputIfConfigured, or the manifest would name a
        // different file than the one saved.
        string? outputPath = Environment.GetEnvironmentVariable("PELRENOR_DEV_CAD_OUTPUT_DWG");
        return string.IsNullOrWhiteSpace(outputPath)
            ? document.Name
            : Path.GetFullPath(outputPath.Trim());
    }

    private static string ResolveResultPath()
    {
        // A blank value falls back to a fixed file name in the temp directory.
        string? resultPath = Environment.GetEnvironmentVariable("PELRENOR_DEV_CAD_RESULT");
        return string.IsNullOrWhiteSpace(resultPath)
            ? Path.Combine(Path.GetTempPath(), "pelrenor-cad-vertical-slice.json")
            : Path.GetFullPath(resultPath.Trim());
    }

    private static string ResolvePersistedVerificationResultPath()
    {
        string? resultPath = Environment.GetEnvironmentVariable(
            "PELRENOR_DEV_CAD_PERSISTED_RESULT");
        return string.IsNullOrWhiteSpace(resultPath)
            ? Path.Combine(Path.GetTempPath(), "pelrenor-cad-persisted-verify.json")
            : Path.GetFullPath(resultPath.Trim());
    }

    /// <summary>
    /// Writes JSON without a BOM to a uniquely named temp file beside the target, then moves it
    /// into place; an existing file is deleted first because the two-argument File.Move fails if
    /// the destination exists.
    /// </summary>
    private static void WriteResult(CadVerticalSliceResult result)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(result.ResultPath)
            ?? throw new InvalidOperationException("结果路径缺少父目录。"));
        string tempPath = result.ResultPath + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllText(
            tempPath,
            System.Text.Json.JsonSerializer.Serialize(result, LocalJson.Options),
            new System.Text.UTF8Encoding(false));
        if (File.Exists(result.ResultPath))
        {
            File.Delete(result.ResultPath);
        }

        File.Move(tempPath, result.ResultPath);
    }

    /// <summary>
    /// Loads from this assembly on every call; callers that need the settings more than once read
    /// them again.
    /// </summary>
    private static CadInternalConfiguration GetInternalConfiguration()
    {
        return CadInternalConfiguration.Load(typeof(CadDevelopmentCommands).Assembly);
    }
}
