/*
 * Records that report a writeback run: written and failed counts, a per-unit status with entity,
 * target layer and reason, and a separate list of unit failures with their reasons.
 */
using System.Reflection;

namespace Pelrenor.Plugin.AutoCAD;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record AutoCadWritebackResult(
    int Written,
    int Failed,
    IReadOnlyList<AutoCadWritebackUnitResult> Results,
    IReadOnlyList<AutoCadWritebackFailure> Failures);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record AutoCadWritebackUnitResult(
    string UnitId,
    string EntityId,
    string Status,
    string TargetLayer,
    string Reason);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record AutoCadWritebackFailure(
    string UnitId,
    string Reason);
