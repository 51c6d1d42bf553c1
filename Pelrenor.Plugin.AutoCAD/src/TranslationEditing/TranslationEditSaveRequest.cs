/*
 * Bundles the edit changes for one document key and DWG path.
 */
using System.Collections.Generic;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

internal sealed record TranslationEditSaveRequest(
    string DocumentKey,
    string DwgFilePath,
    IReadOnlyList<TranslationEditChange> Changes);
