using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Pairs a writeback plan with its receipt under the owning workspace id, held until the result is
/// applied.
/// </summary>
internal sealed record PendingCadWritebackReceipt(
    string WorkspaceId,
    CadWritebackPlanDto Plan,
    CadWritebackReceiptDto Receipt);
