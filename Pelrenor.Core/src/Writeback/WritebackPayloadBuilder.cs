using System.Text.Json;
using Pelrenor.Contracts.Pipe;

namespace Pelrenor.Core.Writeback;

/// <summary>
/// The writeback_request payload of a plan (snake_case, as the sidecar sends it): the drawing, the
/// language and colour settings, one entry per operation and the blocked units.
/// </summary>
public static class WritebackPayloadBuilder
{
    /// <summary>
    /// The anonymous members' names are the payload keys, so renaming one changes what is sent.
    /// </summary>
    public static JsonElement Build(WritebackPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The summary counts come from the same lists as the operations and blocked_units arrays,
        // so they always equal those arrays' lengths.
        return PipeJson.ToElement(new
        {
            session_id = plan.SessionId,
            drawing = new
            {
                file_name = plan.Drawing.FileName,
                file_path_hash = plan.Drawing.FilePathHash,
                host = plan.Drawing.Host,
                layout = plan.Drawing.Layout
            },
            target_language = plan.TargetLanguage,
            translation_color_mode = plan.TranslationColorMode,
            consolidate_target_layer = plan.ConsolidateTargetLayer,
            operations = plan.Operations.Select(static operation => new
            {
                unit_id = operation.UnitId,
                source_entity_id = operation.SourceEntityId,
                source_handle = operation.SourceHandle,
                target_text = operation.TargetText,
                target_source_fingerprint = operation.TargetSourceFingerprint,
                source_object_type = operation.SourceObjectType,
                writeback_mode = operation.WritebackMode,
                target_layer = operation.TargetLayer,
                anchor = operation.Anchor,
                style = operation.Style,
                style_override = operation.StyleOverride
            }).ToArray(),
            blocked_units = plan.BlockedUnits,
            summary = new
            {
                operation_count = plan.Operations.Count,
                blocked_unit_count = plan.BlockedUnits.Count
            }
        });
    }
}
