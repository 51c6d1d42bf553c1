/*
 * Provides the AutoCAD commands that open a translation workspace over the text entities of a
 * saved DWG, turn workspace candidates into a layout preview, refresh that preview, zoom to a
 * source entity, and write approved layout back into the drawing. TW_WORKSPACE, TW_WORKSPACE_ALL
 * and OpenRecognizedSourceWorkspace all go through the private OpenWorkspace. It checks the
 * document, captures a controller lease, keeps only DBText and MText, extracts a snapshot,
 * connects the local client, opens a session through the coordinator and shows the workspace
 * window with freshness callbacks. The internal commands take one pending request from a window
 * manager and recheck the document, the lease and the source snapshot before acting. Write-back
 * runs the CAD changes first, retains the receipt, then registers it with the local service, and
 * never re-runs the changes when registration fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Serilog;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Plugin.AutoCAD.UI;
using Pelrenor.Plugin.AutoCAD.Updates;

namespace Pelrenor.Plugin.AutoCAD.Commands;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed class CadWorkspaceCommands
{
    private static readonly ILogger Log = Serilog.Log.ForContext<CadWorkspaceCommands>();

    /// <summary>
    /// UsePickSet keeps the objects the user selected before the command, so the GetSelection call
    /// in ResolveSelectedObjects can use them instead of prompting.
    /// </summary>
    [CommandMethod("TW_WORKSPACE", CommandFlags.UsePickSet)]
    public void OpenWorkspace()
    {
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
        {
            return;
        }

        CadWorkspaceSession? rebuild;
        // Takes the rebuild session the workspace window may have left pending and passes the out
        // value on as is. When it is null, the scope comes from the user's selection.
        CadWorkspaceWindowManager.Instance.TryTakeRebuild(out rebuild);
        OpenWorkspace(wholeDrawing: false, rebuild: rebuild);
    }

    [CommandMethod("TW_WORKSPACE_ALL")]
    public void OpenWholeDrawing()
    {
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
        {
            return;
        }

        // Whole-drawing mode never reuses a rebuild scope; it collects every supported object
        // through the extractor.
        OpenWorkspace(wholeDrawing: true);
    }

    /// <summary>
    /// Hands generated source objects to a new workspace under the caller's document and lease.
    /// Every null result, such as a policy refusal or a declined rebuild prompt, becomes an
    /// exception here, and the catch in OpenWorkspace rethrows for explicit IDs, so this path
    /// reports every failure by throwing.
    /// </summary>
    internal static CadWorkspaceSession OpenRecognizedSourceWorkspace(
        Document document,
        CadDocumentOperationLease lease,
        IReadOnlyList<ObjectId> objectIds) =>
        new CadWorkspaceCommands().OpenWorkspace(
            wholeDrawing: false,
            rebuild: null,
            expectedDocument: document,
            expectedLease: lease,
            explicitObjectIds: objectIds)
        ?? throw new InvalidOperationException("翻译工作区未打开；已生成原文保留，可重试交接。");

    /// <summary>
    /// Returns the opened session, or null when a command-driven open fails or is declined. Scope
    /// precedence and the strictness of the checks depend on whether explicitObjectIds is given.
    /// </summary>
    private CadWorkspaceSession? OpenWorkspace(
        bool wholeDrawing,
        CadWorkspaceSession? rebuild = null,
        Document? expectedDocument = null,
        CadDocumentOperationLease? expectedLease = null,
        IReadOnlyList<ObjectId>? explicitObjectIds = null)
    {
        // The editor is read before the try so the catch can still report a failure that happens
        // during the document checks.
        var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
        try
        {
            if (PluginHostEnvironment.IsHeadless) throw new NotSupportedException("翻译工作区只支持 AutoCAD 图形界面。");
            AutoCadHostSupport.EnsureBusinessWorkspaceSupported();
            if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
            {
                return null;
            }

            // Both windows are closed before any validation, so a failed open also leaves neither
            // earlier window open.
            CloseCadLayoutReviewWindow();
            CloseWorkspaceWindow();
            var document = Application.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("没有活动 DWG 文档。");
            // The drawing identity is a hash of the file path, so an unsaved or missing file
            // cannot be identified.
            if (!Path.IsPathRooted(document.Name) || !File.Exists(document.Name))
            {
                throw new InvalidOperationException("图纸必须先保存，才能打开工作区。");
            }

            var configuration = new CadInternalConfiguration();
            var drawingIdentity = CadDrawingIdentity.ComputePathHash(document.Name);
            // This lease is what every later IsCurrent check compares against.
            var lease = CadDocumentControllerRegistry.Capture(document, drawingIdentity);
            if (explicitObjectIds is not null)
            {
                // A handoff needs the caller's lease to still be current for the same document;
                // otherwise the generated objects belong to an older drawing context.
                if (expectedLease is null
                    || document != expectedDocument
                    || !CadDocumentControllerRegistry.IsCurrent(expectedLease, document, drawingIdentity))
                {
                    throw new InvalidOperationException("图纸上下文已变化，拒绝交接旧生成对象。");
                }
            }
            if (rebuild is not null && rebuild.Document != document)
            {
                throw new InvalidOperationException("图纸已切换，拒绝重建旧范围。");
            }
            // Explicit IDs win, then the rebuild's IDs, then whole drawing or interactive
            // selection. For example, TW_WORKSPACE with a pending rebuild reuses its IDs without
            // prompting.
            var objectIds = explicitObjectIds
                ?? rebuild?.ObjectIds
                ?? (wholeDrawing ? CadSnapshotExtractor.CollectAllSupported(document) : ResolveSelectedObjects(document));
            // Only handoffs reject empty or duplicate lists; for example [A, B, A] has 2 distinct
            // IDs against a count of 3 and is refused.
            if (explicitObjectIds is not null
                && (objectIds.Count == 0 || objectIds.Distinct().Count() != objectIds.Count))
            {
                throw new InvalidDataException("生成对象范围为空或重复，拒绝交接。");
            }
            // The transaction only reads and is never committed.
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                objectIds = objectIds.Where(id =>
                {
                    // Null, invalid, erased or foreign-database IDs are dropped quietly for
                    // interactive and rebuild scopes, but stop a handoff so its scope never
                    // shrinks.
                    if (id.IsNull || !id.IsValid || id.IsErased || id.Database != document.Database)
                    {
                        if (explicitObjectIds is not null)
                        {
                            throw new InvalidDataException("生成目标已缺失；本次交接已停止。");
                        }
                        return false;
                    }
                    var entity = transaction.GetObject(id, OpenMode.ForRead);
                    // Exact type comparison excludes subclasses of DBText such as attribute
                    // references and definitions.
                    var supported = entity.GetType() == typeof(DBText) || entity.GetType() == typeof(MText);
                    if (!supported && explicitObjectIds is not null)
                    {
                        throw new InvalidDataException("生成目标类型已变化；本次交接已停止。");
                    }
                    return supported;
                }).ToArray();
            }
            if (objectIds.Count == 0)
            {
                throw new InvalidOperationException("当前显式范围内没有可提取的 CAD 文字对象。");
            }
            var extractor = new CadSnapshotExtractor();
            // The extraction is tagged with the lease's drawing instance so later checks can tie
            // it to this lifetime of the drawing.
            var extraction = extractor.Extract(document, objectIds, drawingIdentity, lease.DrawingInstanceId);
            if (extraction.Units.Count == 0)
            {
                throw new InvalidOperationException("当前显式范围内没有可用的 workspace unit。");
            }
            // In a handoff each object must yield exactly one unit and one source, so any object
            // that cannot be extracted fails the whole handoff instead of narrowing it.
            if (explicitObjectIds is not null
                && (extraction.Units.Count != objectIds.Count || extraction.CadDocument.Sources.Count != objectIds.Count))
            {
                throw new InvalidDataException("部分生成目标无法作为原文提取；没有缩小范围或交接其他对象。");
            }

            var client = LocalClientFactory.CreateForCurrentUser(typeof(CadWorkspaceCommands).Assembly);
            // The connection is made synchronously on the command thread; the returned info is
            // only used for the host build in the final message.
            var info = client.ConnectAsync(CancellationToken.None).GetAwaiter().GetResult();
            // One key serves both the first open and the rebuild retry below.
            var workspaceOperationIdempotencyKey = $"workspace-{Guid.NewGuid():N}";
            var coordinator = new CadWorkspaceCoordinator();
            CadWorkspaceSession session;
            try
            {
                // The currency callback compares the lease against the path hash computed at the
                // start of this method.
                session = coordinator.Open(
                    client,
                    document,
                    lease,
                    extraction,
                    objectIds,
                    workspaceOperationIdempotencyKey,
                    CancellationToken.None,
                    () => CadDocumentControllerRegistry.IsCurrent(lease, document, drawingIdentity),
                    rebuild: rebuild is not null);
            }
            catch (LocalRemoteException exception) when (
                exception.Code is "cad.source_changed" or "workspace.not_found")
            {
                // The default is No and AllowNone lets Enter accept it. Any result other than Yes,
                // including cancel, returns null without opening.
                var recreate = new PromptKeywordOptions("\n当前绑定无法复用。新工作区将重新翻译和审校，已有数据和 CAD 目标保留。是否重建 [是(Yes)/否(No)] <No>: ");
                recreate.Keywords.Add("Yes");
                recreate.Keywords.Add("No");
                recreate.Keywords.Default = "No";
                recreate.AllowNone = true;
                if (document.Editor.GetKeywords(recreate).StringResult != "Yes")
                {
                    return null;
                }
                session = coordinator.Open(
                    client,
                    document,
                    lease,
                    extraction,
                    objectIds,
                    workspaceOperationIdempotencyKey,
                    CancellationToken.None,
                    () => CadDocumentControllerRegistry.IsCurrent(lease, document, drawingIdentity),
                    rebuild: true);
            }
            // The path hash is recomputed from the document's current name, so a rename or save-as
            // during the open is caught.
            if (!CadDocumentControllerRegistry.IsCurrent(lease, document, CadDrawingIdentity.ComputePathHash(document.Name)))
            {
                throw new InvalidOperationException("打开工作区后图纸已切换。");
            }
            // Re-extracts the same objects and compares them with the session's snapshot and
            // projection. Any exception, including a failed freshness check, counts as stale and
            // returns false.
            Func<bool> sourceIsCurrent = () =>
            {
                try
                {
                    if (!CadDocumentControllerRegistry.IsCurrent(lease, document, CadDrawingIdentity.ComputePathHash(document.Name)))
                    {
                        return false;
                    }
                    // The lock is held only for the re-extraction and is released when the
                    // callback returns.
                    using var documentLock = document.LockDocument();
                    var latestExtraction = new CadSnapshotExtractor().Extract(document, objectIds, drawingIdentity, lease.DrawingInstanceId);
                    CadWorkspaceCoordinator.ValidateCadSnapshotFreshness(session.Extraction, latestExtraction);
                    CadWorkspaceCoordinator.ValidateSourceFreshness(latestExtraction.Units, session.Projection);
                    return true;
                }
                catch
                {
                    return false;
                }
            };
            // The window gets its language, domain and layer defaults from the configuration, both
            // freshness callbacks, and the dispatcher it uses to run internal commands.
            ShowWorkspaceWindow(
                session,
                client,
                configuration.SourceLanguage,
                configuration.TargetLanguage,
                configuration.Domain,
                configuration.TargetLayer,
                () => CadDocumentControllerRegistry.IsCurrent(lease, document, CadDrawingIdentity.ComputePathHash(document.Name)),
                sourceIsCurrent,
                DispatchAutoCadCommand);
            editor = document.Editor;
            editor.WriteMessage(
                $"\n翻译工作区已打开：Host {info.HostBuild}，workspace {session.WorkspaceId} revision {session.Projection.Revision}，显式范围 {session.ExplicitUnitIds.Count} 项。翻译、候选采用、审校和保护均需明确操作；版面 preview 将切回 AutoCAD 命令上下文。");
            return session;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "TW_WORKSPACE failed");
            editor?.WriteMessage("\n无法打开翻译工作区：" + exception.Message);
            if (explicitObjectIds is not null)
            {
                throw;
            }
            return null;
        }
    }

    /// <summary>
    /// Runs a pending layout preview request from the workspace window. The request is taken once,
    /// so a repeated invocation finds nothing to do.
    /// </summary>
    [CommandMethod("TW_INTERNAL_WORKSPACE_LAYOUT")]
    public void PrepareWorkspaceLayout()
    {
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
        {
            return;
        }

        var document = Application.DocumentManager.MdiActiveDocument;
        var editor = document?.Editor;
        if (!TryTakeWorkspaceLayoutRequest(out var request) || request is null)
        {
            editor?.WriteMessage("\n没有等待执行的工作区版面 preview 请求。");
            return;
        }

        try
        {
            AutoCadHostSupport.EnsureBusinessWorkspaceSupported();
            if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
            {
                throw new InvalidOperationException("当前版本策略不允许生成版面 preview。");
            }
            if (PluginHostEnvironment.IsHeadless) throw new NotSupportedException("工作区版面 preview 只支持 AutoCAD 图形界面。");
            if (document is null || document != request.Session.Document)
            {
                throw new InvalidOperationException("活动图纸已经切换，请重新打开工作区。");
            }
            // Sessions bound to a drawing instance from an earlier AutoCAD run may continue
            // translating, but cannot preview.
            if (!request.Session.IsCurrentDrawingInstanceBinding)
            {
                throw new InvalidOperationException("跨 AutoCAD 重开后的 workspace 只能继续翻译、审校和保护；版面 preview 需要当前生命周期的匹配实例。");
            }
            var drawingIdentity = CadDrawingIdentity.ComputePathHash(document.Name);
            // Both the request's own currency check and the lease check must pass.
            if (!request.IsCurrent()
                || !CadDocumentControllerRegistry.IsCurrent(request.Session.Lease, document, drawingIdentity))
            {
                throw new InvalidOperationException("图纸实例已经变化，请重新打开工作区。");
            }
            // The snapshot is re-extracted and checked against the session's extraction and the
            // request's projection before any layout is prepared.
            var latestExtraction = new CadSnapshotExtractor().Extract(
                document,
                request.Session.ObjectIds,
                drawingIdentity,
                request.Session.Lease.DrawingInstanceId);
            CadWorkspaceCoordinator.ValidateCadSnapshotFreshness(request.Session.Extraction, latestExtraction);
            CadWorkspaceCoordinator.ValidateSourceFreshness(latestExtraction.Units, request.Projection);
            if (!request.SourceIsCurrent())
            {
                throw new InvalidOperationException("当前 CAD 源文字已变化，请刷新工作区后重试。");
            }
            // Units are indexed by ordinal ID; ToDictionary throws if two refreshed units share an
            // ID.
            var refreshedById = latestExtraction.Units.ToDictionary(unit => unit.UnitId, StringComparer.Ordinal);
            // Keeps the selection order and maps each selection to its refreshed unit. One missing
            // unit aborts the preview rather than being skipped.
            var assignmentUnits = request.Selections
                .Select(selection => refreshedById.TryGetValue(selection.UnitId, out var unit)
                    ? unit
                    : throw new InvalidDataException($"版面 preview unit '{selection.UnitId}' 已不在当前显式范围内。"))
                .ToArray();
            // Each preview gets a fresh key, so repeating the command prepares a new layout cycle.
            var layoutIdempotencyKey = "cad-workspace-layout-" + Guid.NewGuid().ToString("N");
            var cycle = new CadTranslationLayoutOrchestrator().PrepareExistingCandidates(
                request.Client,
                document,
                request.Session.Lease,
                request.Projection,
                assignmentUnits,
                request.Selections,
                layoutIdempotencyKey);
            // A blank request language falls back to the service's default target language; if
            // that is blank too, the preview fails.
            var targetLanguage = request.TargetLanguage;
            if (string.IsNullOrWhiteSpace(targetLanguage))
            {
                targetLanguage = request.Client.GetSettingsAsync(CancellationToken.None).GetAwaiter().GetResult().Settings.DefaultTargetLanguage;
            }
            if (string.IsNullOrWhiteSpace(targetLanguage))
            {
                throw new InvalidOperationException("版面 preview 缺少目标语言设置，请先配置翻译引擎。");
            }
            // A blank target layer falls back to a fixed default layer name.
            ShowCadLayoutReviewWindow(new CadLayoutReviewSession(
                document,
                request.Session.Lease,
                request.Session.WorkspaceId,
                request.Projection.Revision,
                request.Projection,
                request.Session.Binding,
                targetLanguage,
                string.IsNullOrWhiteSpace(request.TargetLayer) ? "PELRENOR_TRANSLATION_EN" : request.TargetLayer,
                cycle,
                request.SourceIsCurrent));
            // The workspace window is closed only after the review window is shown, so a failure
            // above leaves it open to receive the failure report.
            CloseWorkspaceWindow();
            // Items not marked preview_ready count as blocked; for example 5 items with 3 ready
            // give ready 3 and blocked 2.
            var ready = cycle.Decision.Items.Count(item => string.Equals(item.Status, "preview_ready", StringComparison.Ordinal));
            var blocked = cycle.Decision.Items.Count - ready;
            editor = document.Editor;
            editor.WriteMessage($"\n工作区版面 preview 已打开：可预览 {ready} 项，需人工处理 {blocked} 项；写回仍需 review 窗口明确确认。");
        }
        catch (Exception exception)
        {
            // The failure goes both to the workspace window and to the command line.
            Log.Error(exception, "TW_INTERNAL_WORKSPACE_LAYOUT failed");
            ReportWorkspaceLayoutFailure("无法生成工作区版面 preview：" + exception.Message);
            editor?.WriteMessage("\n无法生成工作区版面 preview：" + exception.Message);
        }
    }

    /// <summary>
    /// Runs a pending preview refresh from the review window, and does nothing when none is
    /// pending.
    /// </summary>
    [CommandMethod("TW_INTERNAL_LAYOUT_PREVIEW_REFRESH")]
    public void RefreshCadLayoutPreview()
    {
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
        {
            return;
        }
        AutoCadHostSupport.EnsureBusinessWorkspaceSupported();
        if (!TryTakeCadLayoutPreviewRefresh())
        {
            return;
        }
        if (PluginHostEnvironment.IsHeadless) throw new NotSupportedException("版面 preview 刷新只支持 AutoCAD 图形界面。");

        ExecuteCadLayoutPreviewRefresh();
    }

    /// <summary>
    /// Zooms to and selects one source entity from a pending locate request. Each precondition
    /// failure returns silently; only errors during the zoom are reported.
    /// </summary>
    [CommandMethod("TW_INTERNAL_WORKSPACE_LOCATE")]
    public void LocateWorkspaceSource()
    {
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable()) return;
        if (PluginHostEnvironment.IsHeadless ||
            !AutoCadHostSupport.IsCurrentHostSupported() ||
            !PluginUpdatePolicyManager.Instance.EnsureAvailable())
            return;
        if (!CadWorkspaceWindowManager.Instance.TryTakeLocate(out var session, out var handle) || session is null)
            return;
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null ||
            document != session.Document ||
            !CadDocumentControllerRegistry.IsCurrent(
                session.Lease,
                document,
                CadDrawingIdentity.ComputePathHash(document.Name)))
            return;
        try
        {
            using var documentLock = document.LockDocument();
            using var transaction = document.Database.TransactionManager.StartTransaction();
            // The handle text is parsed as hexadecimal; for example "2F" becomes handle 47.
            var id = document.Database.GetObjectId(
                false,
                new Handle(Convert.ToInt64(handle, 16)),
                0);
            // A handle that resolves to a non-entity object is ignored.
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity) return;
            var extents = entity.GeometricExtents;
            using var view = document.Editor.GetCurrentView();
            // The target moves to the middle of the extents, and a zero center point keeps the
            // view centered on it.
            view.Target = extents.MinPoint + (extents.MaxPoint - extents.MinPoint) * 0.5;
            view.CenterPoint = Point2d.Origin;
            // The height is three times the extents diagonal, with 10 as the minimum. For example,
            // extents (0,0) to (3,4) give a diagonal of 5 and a height of 15; a 200 by 100 view
            // keeps aspect 2, so its width becomes 30.
            var height = Math.Max(extents.MaxPoint.DistanceTo(extents.MinPoint) * 3, 10);
            var aspect = view.Width / view.Height;
            view.Height = height;
            view.Width = height * aspect;
            document.Editor.SetCurrentView(view);
            // Selecting the entity highlights it and makes it the pickfirst set.
            document.Editor.SetImpliedSelection(new[] { id });
        }
        catch (Exception exception)
        {
            document.Editor.WriteMessage("\n定位失败：" + exception.Message);
        }
    }

    /// <summary>
    /// A cancelled or empty prompt yields an empty list, which OpenWorkspace then reports as having
    /// no extractable text.
    /// </summary>
    private static IReadOnlyList<ObjectId> ResolveSelectedObjects(Document document)
    {
        var result = document.Editor.GetSelection();
        if (result.Status != PromptStatus.OK || result.Value is null) return Array.Empty<ObjectId>();
        return CadSnapshotExtractor.ExpandSelection(
            document,
            result.Value.GetObjectIds());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowCadLayoutReviewWindow(CadLayoutReviewSession session)
    {
        // Commands from the review window are queued on whichever document is active; the appended
        // newline submits them, and echo is off.
        CadLayoutReviewWindowManager.Instance.Show(
            session,
            command =>
            {
                var document = Application.DocumentManager.MdiActiveDocument
                    ?? throw new InvalidOperationException("没有活动 DWG 文档。");
                document.SendStringToExecute(command + "\n", true, false, false);
            });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowWorkspaceWindow(
        CadWorkspaceSession session,
        LocalClient client,
        string sourceLanguage,
        string targetLanguage,
        string domain,
        string targetLayer,
        Func<bool> isCurrent,
        Func<bool> sourceIsCurrent,
        Action<string> commandDispatcher)
    {
        CadWorkspaceWindowManager.Instance.Show(
            session,
            client,
            sourceLanguage,
            targetLanguage,
            domain,
            targetLayer,
            isCurrent,
            sourceIsCurrent,
            commandDispatcher);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DispatchAutoCadCommand(string command)
    {
        // Blank commands are rejected; otherwise the newline-terminated string is queued on the
        // active document. It runs after the current context, and the internal commands recheck
        // that the document still matches.
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("AutoCAD 命令不能为空。", nameof(command));
        }
        var document = Application.DocumentManager.MdiActiveDocument
            ?? throw new InvalidOperationException("没有活动 DWG 文档。");
        document.SendStringToExecute(command + "\n", true, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryTakeWorkspaceLayoutRequest(out CadWorkspaceLayoutRequest? request) =>
        CadWorkspaceWindowManager.Instance.TryTakeLayoutRequest(out request);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ReportWorkspaceLayoutFailure(string message) =>
        CadWorkspaceWindowManager.Instance.ReportLayoutPreviewFailure(message);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryTakeCadLayoutPreviewRefresh() =>
        CadLayoutReviewWindowManager.Instance.TryTakePreviewRefresh();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ExecuteCadLayoutPreviewRefresh() =>
        CadLayoutReviewWindowManager.Instance.ExecutePreviewRefresh();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CloseWorkspaceWindow() => CadWorkspaceWindowManager.Instance.CloseCurrent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CloseCadLayoutReviewWindow() =>
        CadLayoutReviewWindowManager.Instance.CloseCurrent();

    /// <summary>
    /// Takes a pending write-back request from the review window; each request is taken once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryTakeCadLayoutReviewWriteback(out CadLayoutReviewWritebackRequest? request) =>
        CadLayoutReviewWindowManager.Instance.TryTakeWriteback(out request);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ReportCadLayoutReviewWriteback(CadLayoutReviewWritebackReport report) =>
        CadLayoutReviewWindowManager.Instance.ReportWriteback(report);

    /// <summary>
    /// Runs in two phases. First it validates, builds a plan and executes it in CAD; a failure
    /// there reports zero counts and stops. Then it registers the receipt, and a failure there
    /// marks it as pending without executing again.
    /// </summary>
    [CommandMethod("TW_INTERNAL_LAYOUT_WRITEBACK")]
    public void ExecuteLayoutWriteback()
    {
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable()) return;
        var activeDocument = Application.DocumentManager.MdiActiveDocument;
        if (!TryTakeCadLayoutReviewWriteback(out var request) || request is null)
        {
            activeDocument?.Editor.WriteMessage("\n没有等待执行的版面写回请求。");
            return;
        }
        PendingCadWritebackReceipt? pendingReceipt = null;
        var reviewWindowManager = CadLayoutReviewWindowManager.Instance;
        LocalClient? executionClient = null;
        try
        {
            // Validation runs before a client is created, so a stale preview never reaches the
            // service.
            ValidateCurrentWritebackDocument(activeDocument, request);
            executionClient = LocalClientFactory.CreateForCurrentUser(typeof(CadWorkspaceCommands).Assembly);
            var plan = executionClient.BuildCadWritebackPlanAsync(
                    request.OperationId,
                    request.Session.WorkspaceId,
                    request.Session.Revision,
                    request.PlanRequest, CancellationToken.None)
                .GetAwaiter().GetResult();
            // The executor applies the plan to the active document under the session's lease and
            // records the AutoCAD version, or "unknown".
            var receipt = new CadWritebackExecutor().Execute(
                activeDocument,
                request.Session.Lease,
                request.Session.WorkspaceId,
                plan,
                Application.Version?.ToString() ?? "unknown");
            // The receipt is retained with the review window manager before registration is tried. If
            // registration throws, the completed CAD execution stays on record, and
            // CompleteReceiptRegistration clears it only after the service accepts it.
            pendingReceipt = new PendingCadWritebackReceipt(request.Session.WorkspaceId, plan, receipt, request.Session);
            reviewWindowManager.RetainReceipt(pendingReceipt);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "CAD writeback execution failed before a complete receipt");
            ReportCadLayoutReviewWriteback(new CadLayoutReviewWritebackReport(
                false,
                0,
                0,
                "未获得完整 CAD 执行回执：" + exception.Message));
            activeDocument?.Editor.WriteMessage($"\n无法完成写回，请核对图纸：{exception.Message}");
            return;
        }

        CadLayoutReviewWritebackReport report;
        try
        {
            // Registration uses the plan's revision rather than the session's.
            var recorded = executionClient.RecordCadWritebackReceiptAsync(
                    request.OperationId,
                    pendingReceipt.WorkspaceId,
                    pendingReceipt.Plan.Revision,
                    pendingReceipt.Receipt, CancellationToken.None)
                .GetAwaiter().GetResult();
            // Clears the retained receipt and passes on the revision the service recorded.
            reviewWindowManager.CompleteReceiptRegistration(pendingReceipt, recorded.Revision);
            report = CadLayoutReviewWritebackReport.FromReceipt(pendingReceipt.Receipt, registrationPending: false, "CAD 执行回执已登记。");
        }
        catch (Exception exception)
        {
            // Execution already changed the drawing, so registration failures only mark the
            // receipt as pending.
            Log.Warning(exception, "CAD receipt registration pending; execution must not be replayed");
            report = CadLayoutReviewWritebackReport.FromReceipt(
                pendingReceipt.Receipt,
                registrationPending: true,
                "CAD 执行结果已保留，回执待登记：" + exception.Message);
        }
        ReportCadLayoutReviewWriteback(report);
        activeDocument.Editor.WriteMessage($"\n{report.Message} 已写入 {report.AppliedCount}，失败 {report.FailedCount}，跳过 {report.SkippedCount}。");
        // The drawing is regenerated only when at least one item was written.
        if (report.AppliedCount > 0)
        {
            activeDocument.Editor.Regen();
        }
    }

    /// <summary>
    /// Checks in order: host support, update policy, the same document, the lease against the
    /// current path hash, then the session's source callback, which re-extracts the snapshot.
    /// </summary>
    private static void ValidateCurrentWritebackDocument(Document? document, CadLayoutReviewWritebackRequest request)
    {
        AutoCadHostSupport.EnsureBusinessWorkspaceSupported();
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable()) throw new InvalidOperationException("当前版本策略不允许继续写回。");
        if (document is null || document != request.Session.Document)
        {
            throw new InvalidOperationException("活动图纸已经切换，拒绝写回旧预览。");
        }

        if (!CadDocumentControllerRegistry.IsCurrent(
                request.Session.Lease,
                document,
                CadDrawingIdentity.ComputePathHash(document.Name)))
        {
            throw new InvalidOperationException("图纸实例已经变化，请重新生成预览。");
        }
        if (!request.Session.SourceIsCurrent())
        {
            throw new InvalidOperationException("当前 CAD 事实已变化，请重新打开工作区并生成预览。");
        }
    }
}
