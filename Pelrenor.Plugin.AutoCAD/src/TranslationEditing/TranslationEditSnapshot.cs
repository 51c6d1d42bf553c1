/*
 * Captures a target object's placement, source handles and text, raw and editable target text,
 * placeholders and fingerprint as one immutable record.
 */
using System.Collections.Generic;
using Pelrenor.Core.Documents;
using Pelrenor.Plugin.AutoCAD.Writeback;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

/// <summary>
/// Record equality compares the two list members by reference, not by their contents.
/// </summary>
internal sealed record TranslationEditSnapshot(
    string TargetHandle,
    string TargetObjectType,
    string TargetLayer,
    string LayoutName,
    string TargetLanguage,
    IReadOnlyList<string> SourceHandles,
    string SourceText,
    string RawTargetText,
    string EditableTargetText,
    IReadOnlyList<PlaceholderToken> TargetPlaceholders,
    string CurrentSourceFingerprint,
    TranslationMeta? Metadata);
