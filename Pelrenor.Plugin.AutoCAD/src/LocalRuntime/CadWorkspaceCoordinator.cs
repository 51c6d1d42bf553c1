/*
 * Opens or re-attaches a Headless workspace for an explicit CAD selection and returns the
 * front-end session that holds the resulting binding and projection. Open checks its inputs and
 * that the extraction matches the lease's drawing identity and instance. It then reads any binding
 * stored in the DWG and either creates a new workspace or attaches the scope to the bound one
 * through LocalClient. Next it loads a projection for the selected units, checks the source
 * fingerprints against it and only then writes the binding back into the drawing. Between remote
 * steps a currency callback aborts the flow if the drawing was switched or invalidated. Static
 * helpers compare two extraction snapshots fact by fact so a later re-extraction that differs can
 * be refused.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>CAD 文档前台会话。保存 DWG 与 workspace 绑定的 digest；
/// 译文权威始终在 Headless workspace。</summary>
internal sealed record CadWorkspaceSession(
    Document Document,
    CadDocumentOperationLease Lease,
    CadSnapshotExtractionResult Extraction,
    IReadOnlyList<ObjectId> ObjectIds,
    WorkspaceBinding Binding,
    WorkspaceProjection Projection,
    IReadOnlyList<string> ExplicitUnitIds,
    string ScopeId,
    bool IsCurrentDrawingInstanceBinding)
{
    /// <summary>
    /// Delegates to Binding, so the session cannot report a different workspace id from the binding
    /// it stores.
    /// </summary>
    public string WorkspaceId => Binding.WorkspaceId;
}

/// <summary>CAD 的显式 workspace 编排：打开、绑定、关联范围字段以及刷新前台 projection。</summary>
internal sealed class CadWorkspaceCoordinator
{
    /// <summary>
    /// Passed as the creation origin to every projection load in Open, on both the create path and
    /// the attach path.
    /// </summary>
    private const string CreatedFromSelection = "selection";

    /// <summary>
    /// Blocks on the async client calls with GetAwaiter().GetResult(), so it runs synchronously on
    /// the calling thread. operationIdentity builds every request id and the new workspace id; for
    /// example "op1" gives workspace "cad-mvp-workspace-op1" and scope "cad-mvp-scope-op1". When
    /// rebuild is true, a new workspace is created even if a valid binding exists.
    /// </summary>
    public CadWorkspaceSession Open(
        LocalClient client,
        Document document,
        CadDocumentOperationLease lease,
        CadSnapshotExtractionResult extraction,
        IReadOnlyList<ObjectId> objectIds,
        string operationIdentity,
        CancellationToken cancellationToken,
        Func<bool>? isCurrent = null,
        bool rebuild = false)
    {
        if (client is null)
            throw new ArgumentNullException(nameof(client));
        if (document is null)
            throw new ArgumentNullException(nameof(document));
        if (lease is null)
            throw new ArgumentNullException(nameof(lease));
        if (extraction is null)
            throw new ArgumentNullException(nameof(extraction));
        // The object ids are not sent to the client. They are only validated here and copied into
        // the session, but an empty range is still refused.
        if (objectIds is null || objectIds.Count == 0)
            throw new ArgumentException("formal MVP workspace 必须保留非空显式对象范围。", nameof(objectIds));
        // Runs before any id is built from operationIdentity, so malformed text never reaches a
        // request id or workspace id.
        ValidateOperationIdentity(operationIdentity);
        if (string.IsNullOrWhiteSpace(extraction.CadDocument.DrawingIdentity))
            throw new InvalidDataException("CAD 提取结果缺少 drawing identity。");
        if (!string.Equals(extraction.CadDocument.DrawingIdentity, lease.DrawingIdentity, StringComparison.Ordinal))
            throw new InvalidDataException("CAD 提取结果与当前文档租约的 drawing identity 不一致。");
        // IsCurrent（drawing generation）不等于 session instance。此处要求提取结果与当前 lease 的
        // instance 完全一致，避免把绑定写到事务之后的新对象上。
        if (!string.Equals(extraction.CadDocument.DrawingInstanceId, lease.DrawingInstanceId, StringComparison.Ordinal))
            throw new InvalidDataException("CAD 提取结果与当前文档租约的 drawing instance 不一致。");
        // A null Units list throws. ToArray takes one snapshot, so the create request, the attach
        // request, the projection query and the freshness check all see the same units in the same
        // order.
        var sourceUnits = (extraction.Units ?? throw new ArgumentNullException(nameof(extraction.Units))).ToArray();
        ValidateExplicitUnits(sourceUnits);
        // When no callback is given, currency means the registry still regards this lease and
        // document as current for the extracted drawing identity.
        isCurrent ??= () => CadDocumentControllerRegistry.IsCurrent(lease, document, extraction.CadDocument.DrawingIdentity);
        EnsureCurrent(isCurrent, "打开 formal MVP workspace 前图纸已失效。");

        // The binding is read in its own short transaction, which is disposed when the read
        // returns.
        var existingBinding = ReadExistingBinding(document);
        EnsureCurrent(isCurrent, "读取 workspace 绑定期间图纸已切换。");
        // A binding that belongs to another drawing is rejected here before rebuild is looked at,
        // so rebuild cannot overwrite another drawing's binding.
        var bindingState = WorkspaceBindingResolver.Resolve(existingBinding, extraction.CadDocument.DrawingIdentity);
        if (bindingState == WorkspaceBindingState.BoundToOtherDrawing)
            throw new InvalidOperationException("当前 DWG 的 workspace 绑定属于另一张图纸，拒绝自动继承或覆盖。");

        if (rebuild)
            bindingState = WorkspaceBindingState.Unbound;

        // The same scope identity is used on both paths and becomes the session's ScopeId.
        var selectionIdentity = "cad-mvp-scope-" + operationIdentity;
        WorkspaceBinding binding;
        WorkspaceProjection projection;
        bool changed;
        // A null binding also takes the create path, which lets the attach branch rely on
        // existingBinding being non-null.
        if (bindingState == WorkspaceBindingState.Unbound || existingBinding is null)
        {
            var workspaceId = "cad-mvp-workspace-" + operationIdentity;
            var created = client.CreateWorkspaceAsync(
                    "cad-mvp-create-" + operationIdentity,
                    workspaceId,
                    new CreateWorkspaceRequestDto
                    {
                        CadDocument = extraction.CadDocument,
                        Units = sourceUnits.ToList()
                    },
                    cancellationToken)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            // The host must report exactly as many units as were sent. For example, 5 seeds with
            // UnitCount 4 throws before any binding is built.
            if (created.UnitCount != sourceUnits.Length)
                throw new InvalidDataException($"LocalHost 创建 workspace 返回的 unit 数量不匹配：期望 {sourceUnits.Length}，实际 {created.UnitCount}。");
            // Checked after the remote create but before the binding is built, so a drawing
            // switched during the call gets no binding.
            EnsureCurrent(isCurrent, "创建 workspace 后图纸已失效，拒绝写入绑定。");
            binding = new WorkspaceBinding(
                workspaceId,
                extraction.CadDocument.DrawingIdentity,
                created.Revision,
                DateTimeOffset.UtcNow);
            changed = true;
            // Queries at the revision returned by the create call, with all unit ids in extraction
            // order plus the lease's drawing instance.
            projection = new WorkspaceProjectionService().LoadAsync(
                    client,
                    "cad-mvp-query-" + operationIdentity,
                    workspaceId,
                    created.Revision,
                    selectionIdentity,
                    CreatedFromSelection,
                    sourceUnits.Select(unit => unit.UnitId).ToArray(),
                    extraction.CadDocument.DrawingIdentity,
                    lease.DrawingInstanceId,
                    cancellationToken)
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }
        else
        {
            binding = existingBinding;
            // Loads the bound workspace with an empty unit list; its Revision is then the base
            // revision handed to AttachCadScopeAsync.
            var loaded = new WorkspaceProjectionService().LoadBoundAsync(
                    client,
                    "cad-attach-query-" + operationIdentity,
                    binding,
                    selectionIdentity,
                    CreatedFromSelection,
                    [],
                    extraction.CadDocument.DrawingIdentity,
                    cancellationToken)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            EnsureCurrent(isCurrent, "关联范围前图纸已切换。");
            var attached = client.AttachCadScopeAsync(
                    "cad-attach-" + operationIdentity,
                    binding.WorkspaceId,
                    loaded.Revision,
                    new CreateWorkspaceRequestDto
                    {
                        CadDocument = extraction.CadDocument,
                        Units = sourceUnits.ToList()
                    },
                    cancellationToken)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            EnsureCurrent(isCurrent, "关联范围后图纸已切换。");
            // Keeps the stored workspace id and drawing identity and only advances the revision to
            // the one returned by the attach call.
            binding = new WorkspaceBinding(
                binding.WorkspaceId,
                binding.DrawingIdentity,
                attached.Revision,
                DateTimeOffset.UtcNow);
            // The projection is reloaded at the post-attach revision for the explicit unit ids, so
            // the freshness check compares against this scope and not the earlier empty query.
            projection = new WorkspaceProjectionService().LoadAsync(
                    client,
                    "cad-attach-result-" + operationIdentity,
                    binding.WorkspaceId,
                    attached.Revision,
                    selectionIdentity,
                    CreatedFromSelection,
                    sourceUnits.Select(unit => unit.UnitId).ToArray(),
                    extraction.CadDocument.DrawingIdentity,
                    lease.DrawingInstanceId,
                    cancellationToken)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            changed = true;
        }

        EnsureCurrent(isCurrent, "加载 formal MVP workspace projection 后图纸已切换。");
        // 在加载 projection 的同一活动事务/打开 UI 的前台快照上校验源 fingerprint，
        // 不再打开第二遍用户选择；同时阻止 CAD 源变化却仍返回旧译文。
        ValidateSourceFreshness(sourceUnits, projection);
        // Reached only after the freshness check passes, so a mismatch throws before the DWG
        // binding is written.
        WorkspaceBindingStore.BindCurrentDrawing(document, lease, binding);
        // objectIds is copied into a new array for the session. The last argument receives
        // changed, which both branches above set to true.
        return new CadWorkspaceSession(
            document,
            lease,
            extraction,
            objectIds.ToArray(),
            binding,
            projection,
            sourceUnits.Select(unit => unit.UnitId).ToArray(),
            selectionIdentity,
            changed);
    }

    /// <summary>
    /// Comparison is positional. The unit at index i must match the projected unit at index i in
    /// both id and fingerprint, so the same units in a different order fail just as changed text
    /// does.
    /// </summary>
    internal static void ValidateSourceFreshness(
        IReadOnlyList<WorkspaceUnitSeedDto> sourceUnits,
        WorkspaceProjection projection)
    {
        if (sourceUnits is null)
            throw new ArgumentNullException(nameof(sourceUnits));
        if (projection is null)
            throw new ArgumentNullException(nameof(projection));
        ValidateExplicitUnits(sourceUnits);
        // A count mismatch is refused before the loop, so the loop never indexes past
        // projection.Units.
        if (sourceUnits.Count != projection.Units.Count)
            throw new InvalidDataException("当前 CAD 显式范围与 workspace projection 的 unit 数量不一致，请重新提取。");
        for (var index = 0; index < sourceUnits.Count; index++)
        {
            var source = sourceUnits[index];
            var projected = projection.Units[index];
            if (!string.Equals(source.UnitId, projected.UnitId, StringComparison.Ordinal)
                || !string.Equals(source.SourceFingerprint, projected.SourceFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"当前 CAD 源文字已变化（unit {source.UnitId}），请重新提取后再操作。");
            }
        }
    }

    /// <summary>校验第二次前台快照与显式选择时的 CAD 事实一致；重新提取得到不同 fact 时，
    /// 必须阻止旧 unit 写回。</summary>
    internal static void ValidateCadSnapshotFreshness(CadSnapshotExtractionResult expected, CadSnapshotExtractionResult current)
    {
        if (expected is null)
            throw new ArgumentNullException(nameof(expected));
        if (current is null)
            throw new ArgumentNullException(nameof(current));
        // Drawing identity and instance, source and unit counts and the unsupported-skip count
        // must all match before any per-item comparison.
        var document = expected.CadDocument;
        var currentDocument = current.CadDocument;
        if (!string.Equals(document.DrawingIdentity, currentDocument.DrawingIdentity, StringComparison.Ordinal)
            || !string.Equals(document.DrawingInstanceId, currentDocument.DrawingInstanceId, StringComparison.Ordinal)
            || document.Sources.Count != currentDocument.Sources.Count
            || expected.Units.Count != current.Units.Count
            || expected.UnsupportedSkippedCount != current.UnsupportedSkippedCount)
        {
            throw new InvalidDataException("当前 CAD 显式范围已经变化，请重新打开工作区。");
        }

        // Sources and units are compared pairwise at the same position, so any reordering between
        // the two extractions counts as a change.
        for (var index = 0; index < document.Sources.Count; index++)
        {
            if (!SourceFactsEqual(document.Sources[index], currentDocument.Sources[index])
                || !UnitFactsEqual(expected.Units[index], current.Units[index]))
            {
                throw new InvalidDataException($"当前 CAD 源事实已变化（unit {expected.Units[index].UnitId}），请重新打开工作区。");
            }
        }
    }

    /// <summary>
    /// Handles are compared case-insensitively and all text exactly. Doubles use Equals, which
    /// treats NaN as equal to NaN and otherwise needs exactly equal values, so any geometry or
    /// style drift fails.
    /// </summary>
    private static bool SourceFactsEqual(CadSourceSnapshotDto left, CadSourceSnapshotDto right)
        => string.Equals(left.SourceId, right.SourceId, StringComparison.Ordinal)
           && string.Equals(left.ObjectHandle, right.ObjectHandle, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.ObjectType, right.ObjectType, StringComparison.Ordinal)
           && string.Equals(left.Space, right.Space, StringComparison.Ordinal)
           && string.Equals(left.LayoutName, right.LayoutName, StringComparison.Ordinal)
           && string.Equals(left.OwnerHandle, right.OwnerHandle, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.LayerName, right.LayerName, StringComparison.Ordinal)
           && left.LayerLocked == right.LayerLocked
           && left.LayerVisible == right.LayerVisible
           && string.Equals(left.RawText, right.RawText, StringComparison.Ordinal)
           && string.Equals(left.NormalizedText, right.NormalizedText, StringComparison.Ordinal)
           && string.Equals(left.SourceFingerprint, right.SourceFingerprint, StringComparison.Ordinal)
           && VectorEqual(left.Anchor, right.Anchor)
           && left.Rotation.Equals(right.Rotation)
           && VectorEqual(left.Normal, right.Normal)
           && VectorEqual(left.Bounds.Min, right.Bounds.Min)
           && VectorEqual(left.Bounds.Max, right.Bounds.Max)
           && string.Equals(left.Style.StyleName, right.Style.StyleName, StringComparison.Ordinal)
           && left.Style.Height.Equals(right.Style.Height)
           && left.Style.WidthFactor.Equals(right.Style.WidthFactor)
           && string.Equals(left.Style.Color, right.Style.Color, StringComparison.Ordinal)
           && string.Equals(left.Style.Alignment, right.Style.Alignment, StringComparison.Ordinal)
           && Nullable.Equals(left.MTextWidth, right.MTextWidth)
           && ProtectedRunsEqual(left.ProtectedRuns, right.ProtectedRuns);

    /// <summary>
    /// The null-conditional Context access means that a missing context and a context whose
    /// previous and next texts are both null compare as equal.
    /// </summary>
    private static bool UnitFactsEqual(WorkspaceUnitSeedDto left, WorkspaceUnitSeedDto right)
        => string.Equals(left.UnitId, right.UnitId, StringComparison.Ordinal)
           && string.Equals(left.SourceId, right.SourceId, StringComparison.Ordinal)
           && string.Equals(left.SourceText, right.SourceText, StringComparison.Ordinal)
           && string.Equals(left.SourceFingerprint, right.SourceFingerprint, StringComparison.Ordinal)
           && string.Equals(left.Context?.PreviousText, right.Context?.PreviousText, StringComparison.Ordinal)
           && string.Equals(left.Context?.NextText, right.Context?.NextText, StringComparison.Ordinal)
           && ProtectedRunsEqual(left.ProtectedRuns, right.ProtectedRuns);

    private static bool VectorEqual(CadVector3Dto left, CadVector3Dto right)
        => left.X.Equals(right.X)
           && left.Y.Equals(right.Y)
           && left.Z.Equals(right.Z);

    /// <summary>
    /// For CAD-side runs, order, token, kind and original text must all match.
    /// </summary>
    private static bool ProtectedRunsEqual(IReadOnlyList<CadProtectedRunDto> left, IReadOnlyList<CadProtectedRunDto> right)
    {
        if (left.Count != right.Count)
            return false;
        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index].Token, right[index].Token, StringComparison.Ordinal)
                || !string.Equals(left[index].Kind, right[index].Kind, StringComparison.Ordinal)
                || !string.Equals(left[index].OriginalText, right[index].OriginalText, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Workspace-seed runs are compared only by token and kind, in order.
    /// </summary>
    private static bool ProtectedRunsEqual(IReadOnlyList<ProtectedRunDto> left, IReadOnlyList<ProtectedRunDto> right)
    {
        if (left.Count != right.Count)
            return false;
        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index].Token, right[index].Token, StringComparison.Ordinal)
                || !string.Equals(left[index].Kind, right[index].Kind, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The transaction is only read through and is disposed without a commit.
    /// </summary>
    private static WorkspaceBinding? ReadExistingBinding(Document document)
    {
        using var transaction = document.Database.TransactionManager.StartTransaction();
        return WorkspaceBindingStore.Read(document.Database, transaction);
    }

    /// <summary>
    /// Shared by Open and ValidateSourceFreshness. Duplicate ids are caught by the ordinal HashSet;
    /// for example, two units both with id "u1" throw on the second one.
    /// </summary>
    private static void ValidateExplicitUnits(IReadOnlyList<WorkspaceUnitSeedDto> units)
    {
        if (units is null)
            throw new ArgumentNullException(nameof(units));
        if (units.Count == 0)
            throw new InvalidOperationException("formal MVP workspace 必须包含非空显式 unit 范围。");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var unit in units)
        {
            if (unit is null || string.IsNullOrWhiteSpace(unit.UnitId)
                || string.IsNullOrWhiteSpace(unit.SourceFingerprint)
                || !ids.Add(unit.UnitId))
            {
                throw new InvalidDataException("formal MVP workspace 的显式 unit 身份或 source fingerprint 无效。");
            }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with the message for the step where currency was lost.
    /// </summary>
    private static void EnsureCurrent(Func<bool> isCurrent, string message)
    {
        if (!isCurrent())
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The limit is 64 characters, and CR, LF and NUL are refused, because the value is appended to
    /// prefixes such as "cad-attach-result-" to form request and workspace ids.
    /// </summary>
    private static void ValidateOperationIdentity(string operationIdentity)
    {
        if (string.IsNullOrWhiteSpace(operationIdentity)
            || operationIdentity.Length > 64
            || operationIdentity.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new ArgumentException("operation identity 无效。", nameof(operationIdentity));
        }
    }
}
