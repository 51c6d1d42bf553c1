using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Pairs a writeback plan with its receipt under the owning workspace id, held until the result is
/// applied. The review session names the drawing whose workspace binding follows the recorded revision.
/// </summary>
internal sealed record PendingCadWritebackReceipt(
    string WorkspaceId,
    CadWritebackPlanDto Plan,
    CadWritebackReceiptDto Receipt,
    CadLayoutReviewSession Session);
