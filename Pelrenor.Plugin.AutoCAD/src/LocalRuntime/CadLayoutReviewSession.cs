using Autodesk.AutoCAD.ApplicationServices;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// What TW_INTERNAL_WORKSPACE_LAYOUT hands the layout review window: the drawing and its lease,
/// the workspace at the previewed revision, and the measured layout cycle. SourceIsCurrent is
/// re-evaluated before every preview refresh and writeback.
/// </summary>
internal sealed record CadLayoutReviewSession(
    Document Document,
    CadDocumentOperationLease Lease,
    string WorkspaceId,
    long Revision,
    WorkspaceProjection Projection,
    WorkspaceBinding Binding,
    string TargetLanguage,
    string TargetLayer,
    CadLayoutCycle Layout,
    Func<bool> SourceIsCurrent);

/// <summary>
/// A writeback the review window queued for TW_INTERNAL_LAYOUT_WRITEBACK, taken once.
/// </summary>
internal sealed record CadLayoutReviewWritebackRequest(
    CadLayoutReviewSession Session,
    string OperationId,
    BuildCadWritebackPlanRequestDto PlanRequest);

/// <summary>
/// What the review window shows after a writeback: counts from the CAD receipt and whether the
/// receipt still waits to be registered with the LocalHost.
/// </summary>
internal sealed record CadLayoutReviewWritebackReport(
    bool Success,
    int AppliedCount,
    int FailedCount,
    string Message)
{
    public int SkippedCount { get; init; }

    public bool ReceiptPending { get; init; }

    public static CadLayoutReviewWritebackReport FromReceipt(
        CadWritebackReceiptDto receipt,
        bool registrationPending,
        string message)
    {
        var applied = receipt.Items.Count(item => string.Equals(item.Outcome, "applied", StringComparison.Ordinal));
        var failed = receipt.Items.Count(item => string.Equals(item.Outcome, "failed", StringComparison.Ordinal));
        return new CadLayoutReviewWritebackReport(applied > 0 && failed == 0, applied, failed, message)
        {
            SkippedCount = receipt.Items.Count(item => string.Equals(item.Outcome, "skipped", StringComparison.Ordinal)),
            ReceiptPending = registrationPending
        };
    }
}
