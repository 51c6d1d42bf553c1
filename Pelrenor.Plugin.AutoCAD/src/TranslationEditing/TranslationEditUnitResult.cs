/*
 * Reports the outcome of saving one target edit: success and format flags, a message, and the
 * stored raw text, editable text and placeholders.
 */
using System.Collections.Generic;
using Pelrenor.Core.Documents;
using Pelrenor.Plugin.AutoCAD.Writeback;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

internal sealed record TranslationEditUnitResult(
    string TargetHandle,
    bool Success,
    bool FormatPreserved,
    string Message,
    string StoredRawTargetText,
    string StoredEditableTargetText,
    IReadOnlyList<PlaceholderToken> StoredPlaceholders,
    TranslationMeta? Metadata);
