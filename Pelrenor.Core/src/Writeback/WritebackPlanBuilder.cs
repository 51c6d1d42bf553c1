using Pelrenor.Core.Documents;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.Core.Writeback;

/// <summary>
/// Builds the writeback plan of a session. A unit already written whose source is unchanged is
/// left out. Any other unit is blocked when its target is empty, it failed, its target belongs to
/// an older source text, or it has a finding the profile treats as blocking: blocker findings for
/// Standard, blocker and high for Strict, blocker placeholder and empty-target findings only for
/// QuickTranslationSafetyOnly.
/// </summary>
public sealed class WritebackPlanBuilder
{
    public WritebackPlan Build(
        TranslationSession session,
        string targetLanguage,
        string writebackMode,
        bool consolidateTargetLayer,
        WritebackValidationProfile profile = WritebackValidationProfile.Standard,
        string translationColorMode = TranslationColorModes.PreserveSource,
        WritebackLayerSettings? layerSettings = null,
        WritebackStyleSettings? styleSettings = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        var mode = WritebackModes.NormalizeOrDefault(writebackMode);
        // Only clone_to_layer writes new entities, so only it can gather them on one layer.
        var consolidate = consolidateTargetLayer && mode == WritebackModes.CloneToLayer;
        var operations = new List<WritebackOperation>();
        var blocked = new List<WritebackBlockedUnit>();

        foreach (var unit in session.Units)
        {
            var stale = TranslationResultSafety.HasStaleTarget(unit);
            if (unit.Status == TranslationUnitStatus.Written && !stale)
            {
                continue;
            }

            var reasons = new List<string>();
            if (string.IsNullOrWhiteSpace(unit.TargetText)) reasons.Add("translation.empty");
            if (unit.Status == TranslationUnitStatus.Failed) reasons.Add("unit.failed");
            if (stale) reasons.Add("target.stale");
            reasons.AddRange(unit.QaFindings.Where(finding => IsBlocking(finding, profile)).Select(static finding => finding.Code));
            if (reasons.Count > 0)
            {
                blocked.Add(new WritebackBlockedUnit(unit.UnitId, reasons.Distinct(StringComparer.Ordinal).ToArray()));
                continue;
            }

            var entity = unit.SourceEntity;
            var style = PickByType(entity.ObjectType, styleSettings?.DbText, styleSettings?.MText, styleSettings?.AttributeReference, styleSettings?.Dimension);
            operations.Add(new WritebackOperation(
                unit.UnitId,
                entity.EntityId,
                entity.ObjectHandle,
                unit.TargetText,
                unit.TargetSourceFingerprint,
                entity.ObjectType,
                mode,
                ResolveTargetLayer(entity, targetLanguage, mode, consolidate, layerSettings),
                entity.Anchor,
                entity.Style,
                style is { HasAnyValue: true } ? style : null));
        }

        return new WritebackPlan(
            session.SessionId,
            session.Drawing,
            targetLanguage,
            TranslationColorModes.Normalize(translationColorMode),
            consolidate,
            operations,
            blocked);
    }

    /// <summary>
    /// The one layer that takes every translation, e.g. PELRENOR_TRANSLATION_EN for en-US.
    /// </summary>
    public static string BuildConsolidatedTargetLayer(string targetLanguage)
        => "PELRENOR_TRANSLATION_" + LanguageSuffix(targetLanguage);

    private static string ResolveTargetLayer(CadTextEntity entity, string targetLanguage, string mode, bool consolidate, WritebackLayerSettings? layerSettings)
    {
        var configured = PickByType(entity.ObjectType, layerSettings?.DbText, layerSettings?.MText, layerSettings?.AttributeReference, layerSettings?.Dimension);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        if (mode != WritebackModes.CloneToLayer)
        {
            return entity.Layer.Name;
        }

        // Without consolidation each source layer gets a translation layer of its own beside it.
        return consolidate
            ? BuildConsolidatedTargetLayer(targetLanguage)
            : $"{entity.Layer.Name}_PELRENOR_{LanguageSuffix(targetLanguage)}";
    }

    private static T? PickByType<T>(string objectType, T? dbText, T? mText, T? attributeReference, T? dimension) where T : class
        => objectType switch
        {
            "DBText" => dbText,
            "MText" => mText,
            "AttributeReference" => attributeReference,
            _ when objectType.EndsWith("Dimension", StringComparison.Ordinal) => dimension,
            _ => null
        };

    private static bool IsBlocking(QaFinding finding, WritebackValidationProfile profile)
    {
        var blocker = string.Equals(finding.Severity, "blocker", StringComparison.OrdinalIgnoreCase);
        return profile switch
        {
            WritebackValidationProfile.Strict => blocker || string.Equals(finding.Severity, "high", StringComparison.OrdinalIgnoreCase),
            WritebackValidationProfile.QuickTranslationSafetyOnly => blocker
                && (finding.Code.StartsWith("placeholder.", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(finding.Code, "translation.empty", StringComparison.OrdinalIgnoreCase)),
            _ => blocker
        };
    }

    private static string LanguageSuffix(string targetLanguage)
    {
        var language = (targetLanguage ?? string.Empty).Trim().Split('-', '_')[0];
        return language.Length == 0 ? "EN" : language.ToUpperInvariant();
    }
}
