/*
 * Immutable records with value equality that hold a translation diagnostic run's context, overall
 * status and steps, plus a per-stage pairing of baseline and elevated results.
 */
using System;
using System.Collections.Generic;

namespace Pelrenor.Core.Diagnostics;

public sealed record TranslationDiagnosticReport(
    string Schema,
    string RunId,
    DateTimeOffset GeneratedAt,
    string HostContext,
    string Provider,
    string Endpoint,
    string SecondaryEndpoint,
    string ProcessName,
    string Runtime,
    string OperatingSystem,
    bool IsElevated,
    string ConfigSource,
    string BaselineRunId,
    DiagnosticStatus OverallStatus,
    IReadOnlyList<TranslationDiagnosticStep> Steps);

/// <summary>
/// Holds one stage's status and code from each of the two runs, side by side.
/// </summary>
public sealed record TranslationDiagnosticStageComparison(
    string Stage,
    DiagnosticStatus BaselineStatus,
    string BaselineCode,
    DiagnosticStatus ElevatedStatus,
    string ElevatedCode);

/// <summary>
/// Gives an overall code and summary text, with one entry per compared stage.
/// </summary>
public sealed record TranslationDiagnosticComparison(
    string Code,
    string Summary,
    IReadOnlyList<TranslationDiagnosticStageComparison> Stages);
