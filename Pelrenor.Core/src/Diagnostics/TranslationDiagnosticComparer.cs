namespace Pelrenor.Core.Diagnostics;

/// <summary>
/// Compares a normal run (baseline) with a rerun, usually the one with administrator rights, stage
/// by stage. Failed ranks worse than Warning, Warning worse than Passed; the code says whether the
/// rerun got better, worse, both or neither.
/// </summary>
public static class TranslationDiagnosticComparer
{
    public static TranslationDiagnosticComparison Compare(TranslationDiagnosticReport baseline, TranslationDiagnosticReport current)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        // A stage reported more than once counts with its last report; a stage missing from one
        // run counts as skipped there.
        var baselineSteps = LastByStage(baseline.Steps);
        var currentSteps = LastByStage(current.Steps);
        var stages = baseline.Steps.Concat(current.Steps)
            .Select(step => step.Stage)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(stage => new TranslationDiagnosticStageComparison(
                stage,
                baselineSteps.GetValueOrDefault(stage)?.Status ?? DiagnosticStatus.Skipped,
                baselineSteps.GetValueOrDefault(stage)?.Code ?? string.Empty,
                currentSteps.GetValueOrDefault(stage)?.Status ?? DiagnosticStatus.Skipped,
                currentSteps.GetValueOrDefault(stage)?.Code ?? string.Empty))
            .ToArray();

        // A stage skipped in either run says nothing about rights, so only stages run in both count.
        var compared = stages.Where(stage => stage.BaselineStatus != DiagnosticStatus.Skipped && stage.ElevatedStatus != DiagnosticStatus.Skipped).ToArray();
        var improved = compared.Where(stage => Rank(stage.BaselineStatus) > Rank(stage.ElevatedStatus)).Select(stage => stage.Stage).ToArray();
        var worsened = compared.Where(stage => Rank(stage.BaselineStatus) < Rank(stage.ElevatedStatus)).Select(stage => stage.Stage).ToArray();
        var (code, summary) = (improved.Length > 0, worsened.Length > 0) switch
        {
            (true, false) => ("comparison.elevation_improves", $"复测中以下阶段结果改善：{string.Join("、", improved)}。限制可能来自按用户或按权限生效的策略，请交给 IT 复核，不要长期以管理员权限运行。"),
            (false, true) => ("comparison.elevation_worsens", $"复测中以下阶段结果变差：{string.Join("、", worsened)}。"),
            (true, true) => ("comparison.mixed", $"复测中改善：{string.Join("、", improved)}；变差：{string.Join("、", worsened)}。"),
            _ => ("comparison.same_result", "两次运行的阶段结果一致，权限不是网络问题的原因。"),
        };
        return new TranslationDiagnosticComparison(code, summary, stages);
    }

    private static Dictionary<string, TranslationDiagnosticStep> LastByStage(IEnumerable<TranslationDiagnosticStep> steps)
    {
        var byStage = new Dictionary<string, TranslationDiagnosticStep>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in steps)
        {
            byStage[step.Stage] = step;
        }

        return byStage;
    }

    private static int Rank(DiagnosticStatus status) => status switch
    {
        DiagnosticStatus.Failed => 2,
        DiagnosticStatus.Warning => 1,
        _ => 0
    };
}
