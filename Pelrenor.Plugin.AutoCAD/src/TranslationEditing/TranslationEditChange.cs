/*
 * Holds one target edit as immutable data: the handle, the expected raw text, the edited text,
 * placeholders, a fingerprint and optional metadata.
 */
using System.Collections.Generic;
using Pelrenor.Core.Documents;
using Pelrenor.Plugin.AutoCAD.Writeback;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

internal sealed record TranslationEditChange(
    string TargetHandle,
    string ExpectedRawTargetText,
    string EditedTargetText,
    IReadOnlyList<PlaceholderToken> TargetPlaceholders,
    string CurrentSourceFingerprint,
    TranslationMeta? Metadata);
