/*
 * Immutable records for one batch run: identifiers, status, language pair, file paths, reports,
 * logs, and nested summaries of writeback counts and acceptance flags.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Pelrenor.Server.Domain;

/// <summary>
/// Records compare by value, field by field; the Reports and Logs fields compare by their own
/// objects' equality, not by their contents.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record BatchRun(
	string RunId,
	string RequestId,
	string TenantId,
	string ProjectId,
	string Status,
	string SourceLanguage,
	string TargetLanguage,
	string InputDwg,
	string OutputDwg,
	string ReviewHtml,
	IReadOnlyList<string> Reports,
	IReadOnlyDictionary<string, string> Logs,
	WritebackSummary Writeback,
	AcceptanceSummary Acceptance,
	DateTimeOffset CreatedAt,
	DateTimeOffset? ManifestGeneratedAt
);

/// <summary>
/// The counts may be any int, including negative values.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackSummary(int Written, int Failed);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record AcceptanceSummary(bool L0BusinessFlow, bool L1CleanProcess, bool L2PersistedDwg);
