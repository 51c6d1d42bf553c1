/*
 * Builds a review export for one workspace by pairing its translation units with writeback audit
 * results, and renders it as indented JSON or as CSV. ToCsv walks the units first and then adds
 * audit entries whose unit is not in the workspace, so every audit item appears in at least one
 * CSV row.
 */
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed record CadWorkspaceReviewReport(
    WorkspaceProjection Workspace,
    IReadOnlyList<CadWritebackOperationDto> WritebackOperations,
    IReadOnlyList<CadWritebackAuditItem> WritebackAudit,
    DateTimeOffset ExportedAt)
{
    public string ReportKind => "workspace_review";
    /// <summary>
    /// Constant that is serialized with the record and repeated in the last column of every CSV
    /// row.
    /// </summary>
    public string CadSaveVerification => "not_verified";
    public string AuditBoundary => "只核对当前 handle、Xrecord 与已登记回执，不证明图纸已保存或目标内容/版面未被修改。";

    /// <summary>
    /// Copies the shared LocalJson options so that turning on indentation leaves them unchanged;
    /// the computed properties above are serialized along with the constructor fields.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(
        this,
        new System.Text.Json.JsonSerializerOptions(LocalJson.Options) { WriteIndented = true });

    public string ToCsv()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("workspace_id,revision,unit_id,source_text,target_text,target_language,candidate_id,review,protection,current_qa,operation_id,receipt_outcome,audit_status,target_handles,cad_save_verification");
        foreach (var unit in Workspace.Units)
        {
            // If the current candidate id matches none of the unit's candidates, candidate is null
            // and the target, language, candidate id and QA columns stay empty.
            var candidate = unit.Candidates.FirstOrDefault(candidate => candidate.CandidateId == unit.CurrentCandidateId);
            var matching = WritebackAudit.Where(item => item.UnitId == unit.UnitId).ToArray();
            // A unit with no audit entry still gets one row, and its audit_status falls back to
            // no_plan.
            if (matching.Length == 0)
            {
                WriteRow(unit, candidate, null);
                continue;
            }

            foreach (var audit in matching)
                WriteRow(unit, candidate, audit);
        }

        // Uses ordinal comparison, so an audit entry whose unit id differs from a workspace unit
        // even by case still gets its own row with empty unit columns.
        var unitIds = Workspace.Units.Select(unit => unit.UnitId).ToHashSet(StringComparer.Ordinal);
        foreach (var audit in WritebackAudit.Where(item => !unitIds.Contains(item.UnitId)))
            WriteRow(null, null, audit);
        return builder.ToString();

        void WriteRow(
            WorkspaceUnitProjection? unit,
            WorkspaceCandidateProjection? candidate,
            CadWritebackAuditItem? audit)
        {
            string[] values =
            [
                Workspace.WorkspaceId,
                Workspace.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
                unit?.UnitId ?? audit?.UnitId ?? string.Empty,
                unit?.SourceText ?? string.Empty,
                candidate?.TargetText ?? string.Empty,
                candidate?.TargetLanguage ?? string.Empty,
                candidate?.CandidateId ?? string.Empty,
                unit?.ReviewDecision ?? string.Empty,
                unit?.ProtectionPolicy ?? string.Empty,
                string.Join("; ", candidate?.QaFindings.Select(finding => $"{finding.Code}: {finding.Message}") ?? []),
                audit?.OperationId ?? string.Empty,
                audit?.ReceiptOutcome ?? string.Empty,
                audit?.Status ?? "no_plan",
                string.Join(";", audit?.TargetHandles ?? []),
                CadSaveVerification
            ];
            // Every field is quoted and inner quotes are doubled, so commas, semicolons and line
            // breaks in translated text stay inside one CSV cell.
            builder.AppendLine(string.Join(",", values.Select(value =>
                "\"" + value.Replace("\"", "\"\"") + "\"")));
        }
    }
}
