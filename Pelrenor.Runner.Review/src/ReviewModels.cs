/*
 * Immutable records that hold a review session's data: summary counts by unit state and finding
 * severity, the drawing's identity, each unit's source and target text with its placement, and its
 * findings.
 */
using System.Collections.Generic;

namespace Pelrenor.Runner.Review;

/// <summary>
/// Every count is a plain int with no checks, so nothing here makes the per-state counts add up to
/// TotalUnits.
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record SummaryData(
    string SessionId,
    int TotalUnits,
    int ExtractedUnits,
    int DraftUnits,
    int ApprovedUnits,
    int WrittenUnits,
    int FailedUnits,
    int EmptyTargetUnits,
    int BlockerFindings,
    int HighFindings,
    int MediumFindings,
    int LowFindings,
    int GlossaryConflictFindings);

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record DrawingData(
    string FileName,
    string FileHash,
    string SourceApp,
    string ActiveLayout);

/// <summary>
/// Status and Risk are free strings rather than enums, so any value passes.
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ReviewUnit(
    string UnitId,
    string SourceText,
    string TargetText,
    string Status,
    string Risk,
    string EntityId,
    string ObjectHandle,
    string ObjectType,
    string Layer,
    string Space,
    string LayoutName,
    string Anchor,
    string SourceEntityJson,
    IReadOnlyList<ReviewFinding> QaFindings);

/// <summary>
/// Severity is a free string that nothing here ties to the summary's counts.
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ReviewFinding(string Code, string Severity, string Message);
