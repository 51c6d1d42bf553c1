/*
 * Immutable record holding a report's path alongside the per-case diagnostic results.
 */
using System.Collections.Generic;

namespace Pelrenor.Plugin.AutoCAD.Diagnostics;

public sealed record BaiduFormatDiagnosticReport(
    string ReportPath,
    IReadOnlyList<BaiduFormatDiagnosticResult> Results);
