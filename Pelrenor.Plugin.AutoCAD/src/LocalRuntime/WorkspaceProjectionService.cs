/*
 * Requests a scoped workspace projection through the local client and maps it into the panel's
 * read-only model, refusing any answer that differs from the request. LoadAsync validates
 * arguments, checks the optional isCurrent callback before and after the await, and hands the
 * result to Map; LoadBoundAsync takes workspace id and revision from a stored binding and skips
 * the instance-id check. Map verifies revision, scope, drawing identity, unit order and history
 * bounds, then MapUnit and MapHistory check each entry. Mismatched data throws
 * InvalidDataException, bad arguments ArgumentException; no state survives between calls.
 */
using System.IO;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// 从 LocalHost 读取 scoped workspace projection，映射为 CAD 面板所需的最小模型。
/// 本面板不新增旁路 SQL 写入。
/// </summary>
internal sealed class WorkspaceProjectionService
{
    public async Task<WorkspaceProjection> LoadAsync(
        LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        string scopeId,
        string createdFrom,
        IReadOnlyList<string> explicitUnitIds,
        string expectedDrawingIdentity,
        string? expectedDrawingInstanceId,
        CancellationToken cancellationToken,
        Func<bool>? isCurrent = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ValidateText(operationId, nameof(operationId));
        ValidateText(workspaceId, nameof(workspaceId));
        ValidateText(scopeId, nameof(scopeId));
        ValidateText(createdFrom, nameof(createdFrom));
        ValidateText(expectedDrawingIdentity, nameof(expectedDrawingIdentity));
        // A null or blank instance id is allowed and turns off the instance-id comparison in Map.
        if (!string.IsNullOrWhiteSpace(expectedDrawingInstanceId))
            ValidateText(expectedDrawingInstanceId, nameof(expectedDrawingInstanceId));
        if (expectedRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        }

        ArgumentNullException.ThrowIfNull(explicitUnitIds);
        // Checked before the request so a stale document sends nothing, and again after the await
        // because the drawing may change while waiting; a late result is thrown away, never
        // returned.
        if (isCurrent is not null && !isCurrent())
            throw new InvalidOperationException("当前 AutoCAD 文档已失效，拒绝加载 workspace projection。");
        // The collection spread gives the request its own copy of the ids, while Map still
        // compares against the caller's list.
        var result = await client.GetWorkspaceAsync(
                operationId,
                workspaceId,
                expectedRevision,
                new GetWorkspaceRequestDto
                {
                    ScopeId = scopeId,
                    CreatedFrom = createdFrom,
                    ExplicitUnitIds = [.. explicitUnitIds]
                },
                cancellationToken)
            .ConfigureAwait(false);
        // Because of ConfigureAwait(false) this second check may run on a thread-pool thread, so
        // isCurrent must be callable off the UI thread.
        if (isCurrent is not null && !isCurrent())
            throw new InvalidOperationException("加载 workspace projection 期间图纸已切换，拒绝使用旧结果。");
        return Map(
            result,
            workspaceId,
            expectedRevision,
            scopeId,
            explicitUnitIds,
            expectedDrawingIdentity,
            expectedDrawingInstanceId);
    }

    /// <summary>
    /// 使用 CAD 本地绑定状态加载当前图纸的 scoped projection。只有绑定的
    /// DrawingIdentity 与调用方观察到的当前 CAD 图纸身份一致时才渲染；若不一致则 fail-closed，
    /// 绝不把其它图纸的 workspace revision 回显到当前 UI。
    /// </summary>
    public async Task<WorkspaceProjection> LoadBoundAsync(
        LocalClient client,
        string operationId,
        WorkspaceBinding binding,
        string scopeId,
        string createdFrom,
        IReadOnlyList<string> explicitUnitIds,
        string expectedDrawingIdentity,
        CancellationToken cancellationToken,
        Func<bool>? isCurrent = null) =>
        await LoadAsync(
            client,
            operationId,
            binding.WorkspaceId,
            binding.LastKnownRevision,
            scopeId,
            createdFrom,
            explicitUnitIds,
            expectedDrawingIdentity,
            null,
            cancellationToken,
            isCurrent).ConfigureAwait(false);

    /// <summary>
    /// Pure validation and mapping with no client call, so it can be driven directly with a DTO.
    /// </summary>
    internal static WorkspaceProjection Map(
        GetWorkspaceResultDto result,
        string workspaceId,
        long expectedRevision,
        string scopeId,
        IReadOnlyList<string> explicitUnitIds,
        string expectedDrawingIdentity,
        string? expectedDrawingInstanceId)
    {
        ArgumentNullException.ThrowIfNull(result);
        ValidateText(workspaceId, nameof(workspaceId));
        ValidateText(scopeId, nameof(scopeId));
        ValidateText(expectedDrawingIdentity, nameof(expectedDrawingIdentity));
        if (!string.IsNullOrWhiteSpace(expectedDrawingInstanceId))
            ValidateText(expectedDrawingInstanceId, nameof(expectedDrawingInstanceId));
        ArgumentNullException.ThrowIfNull(explicitUnitIds);
        // Revision and BaseRevision must both equal the requested one: asking for 7 and getting
        // Revision 8 throws, even if the content is otherwise sound.
        if (result.Revision != expectedRevision || result.BaseRevision != expectedRevision)
        {
            throw new InvalidDataException("LocalHost workspace projection 的 revision 不匹配。");
        }
        // && binds tighter than ||, so scope and drawing identity are always compared and the
        // instance id only when one was expected.
        if (!string.Equals(result.ScopeId, scopeId, StringComparison.Ordinal)
            || !string.Equals(result.DrawingIdentity, expectedDrawingIdentity, StringComparison.Ordinal)
            || !string.IsNullOrWhiteSpace(expectedDrawingInstanceId)
            && !string.Equals(result.DrawingInstanceId, expectedDrawingInstanceId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("LocalHost workspace projection 的 scope 或图纸身份不匹配。");
        }

        // The result must carry a non-blank instance id even when none was expected.
        ValidateText(result.DrawingInstanceId, nameof(result.DrawingInstanceId));
        var units = result.Units ?? throw new InvalidDataException("workspace projection 缺少 units。");
        // Units must echo the requested ids one for one and in order: a request for [a, b]
        // answered with [b, a] or [a] throws, and a null unit yields a null id that fails the
        // ordinal comparison.
        if (units.Count != explicitUnitIds.Count
            || !units.Select(unit => unit?.UnitId).SequenceEqual(explicitUnitIds, StringComparer.Ordinal))
        {
            throw new InvalidDataException("workspace projection 未严格覆盖请求的显式 unit 顺序。");
        }

        var history = result.History
                      ?? throw new InvalidDataException("workspace projection 缺少 history。");
        // A set smaller than the list means the request repeated an id, which fails here. Each
        // history entry must name a requested unit and have ResultRevision from 1 to
        // result.Revision, e.g. 1 through 7 when Revision is 7.
        var unitIdSet = explicitUnitIds.ToHashSet(StringComparer.Ordinal);
        if (unitIdSet.Count != explicitUnitIds.Count ||
            history.Any(entry => entry is null ||
                                 !unitIdSet.Contains(entry.UnitId) ||
                                 entry.ResultRevision <= 0 ||
                                 entry.ResultRevision > result.Revision))
        {
            throw new InvalidDataException("workspace projection history 超出显式 scope 或 revision 无效。");
        }

        // The workspace id comes from the caller; scope, revisions and drawing identities come
        // from the result after the checks above.
        return new WorkspaceProjection(
            workspaceId,
            result.Revision,
            result.ScopeId,
            result.BaseRevision,
            result.DrawingIdentity,
            result.DrawingInstanceId,
            units.Select(MapUnit).ToArray(),
            history.Select(MapHistory).ToArray());
    }

    /// <summary>
    /// Every candidate needs a non-blank id unique within the unit, a target language, and the
    /// unit's own id and source fingerprint, so a candidate made against different source text is
    /// rejected.
    /// </summary>
    private static WorkspaceUnitProjection MapUnit(WorkspaceUnitSnapshotDto? unit)
    {
        if (unit is null)
        {
            throw new InvalidDataException("workspace projection 包含 null unit。");
        }

        ValidateText(unit.UnitId, nameof(unit.UnitId));
        ValidateText(unit.SourceId, nameof(unit.SourceId));
        ValidateText(unit.SourceFingerprint, nameof(unit.SourceFingerprint));
        if (unit.Candidates is null)
            throw new InvalidDataException("workspace projection unit 缺少候选集合。");
        var candidateIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in unit.Candidates)
        {
            if (candidate is null
                || string.IsNullOrWhiteSpace(candidate.CandidateId)
                || string.IsNullOrWhiteSpace(candidate.TargetLanguage)
                || !candidateIds.Add(candidate.CandidateId)
                || !string.Equals(candidate.UnitId, unit.UnitId, StringComparison.Ordinal)
                || !string.Equals(candidate.SourceFingerprint, unit.SourceFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException("workspace projection unit 的候选身份不匹配。");
            }
        }

        // null means no candidate is selected; any other value must name one of this unit's
        // candidates.
        if (unit.CurrentCandidateId is not null && !candidateIds.Contains(unit.CurrentCandidateId))
            throw new InvalidDataException("workspace projection 的当前候选不在候选集合中。");
        // A missing decision or policy is allowed and defaults below to "undecided" and "none";
        // unknown strings, including other casing, throw.
        if ((unit.ReviewDecision is not null && !IsReviewDecision(unit.ReviewDecision))
            || (unit.ProtectionPolicy is not null && !IsProtectionPolicy(unit.ProtectionPolicy)))
            throw new InvalidDataException("workspace projection unit 的审校状态无效。");

        // Optional texts become empty strings and missing QA findings an empty array;
        // CurrentCandidateId stays null when nothing is selected.
        return new WorkspaceUnitProjection(
            unit.UnitId,
            unit.SourceId,
            unit.SourceText ?? string.Empty,
            unit.SourceFingerprint,
            unit.ObjectHandle ?? string.Empty,
            unit.ObjectType ?? string.Empty,
            unit.CurrentCandidateId,
            unit.ReviewDecision ?? "undecided",
            unit.ProtectionPolicy ?? "none",
            unit.Candidates.Select(candidate => new WorkspaceCandidateProjection(
                    candidate.CandidateId,
                    candidate.UnitId,
                    candidate.SourceFingerprint,
                    candidate.TargetText ?? string.Empty,
                    candidate.Source ?? string.Empty,
                    candidate.Intent ?? string.Empty,
                    candidate.Confidence,
                    candidate.CreatedAt,
                    candidate.QaFindings?.ToArray() ?? Array.Empty<TranslationQaFindingDto>(),
                    candidate.TargetLanguage))
                .ToArray());
    }

    /// <summary>
    /// Only OperationId, UnitId and Action are checked, Action against the three known kinds;
    /// scope, decision, reason and the other fields pass through as received.
    /// </summary>
    private static WorkspaceHistoryProjection MapHistory(WorkspaceReviewHistoryDto? history)
    {
        if (history is null)
        {
            throw new InvalidDataException("workspace projection 包含 null history。");
        }

        ValidateText(history.OperationId, nameof(history.OperationId));
        ValidateText(history.UnitId, nameof(history.UnitId));
        ValidateText(history.Action, nameof(history.Action));
        if (history.Action is not ("apply_candidate" or "set_review_decision" or "set_protection"))
        {
            throw new InvalidDataException("workspace projection history action 无效。");
        }

        return new WorkspaceHistoryProjection(
            history.OperationId,
            history.UnitId,
            history.ScopeId,
            history.BaseRevision,
            history.Action,
            history.CandidateId,
            history.Manual,
            history.Decision,
            history.Reason,
            history.Protection,
            history.ResultRevision,
            history.CreatedAt);
    }

    /// <summary>
    /// Exact ordinal matches of the allowed values; IsProtectionPolicy below works the same way.
    /// </summary>
    private static bool IsReviewDecision(string? value) =>
        value is "undecided" or "approved" or "rejected" or "ignored" or "needs_expert";

    private static bool IsProtectionPolicy(string? value) =>
        value is "none" or "manual_locked" or "excluded_from_auto";

    /// <summary>
    /// Rejects only null, empty and whitespace-only text; unlike the binding's check there is no
    /// length or control-character limit.
    /// </summary>
    private static void ValidateText(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("值不能为空。", parameterName);
        }
    }
}
