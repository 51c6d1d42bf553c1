/*
 * Turns editor text into text ready for write-back. MText keeps its format placeholders, and
 * single-line text has its line breaks flattened.
 */
using System;
using System.Collections.Generic;
using Pelrenor.Core.Documents;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

/// <summary>把编辑框文本转换为可安全写入 CAD 的文本。</summary>
internal static class TranslationEditTextPreparer
{
    public static MTextWritebackText PrepareMText(string? editedText, IReadOnlyList<PlaceholderToken>? placeholders)
    {
        return MTextFormatProtector.PrepareForWriteback(editedText ?? string.Empty, placeholders ?? Array.Empty<PlaceholderToken>());
    }

    public static string PrepareSingleLine(string? editedText)
    {
        // "\r\n" is replaced first so one Windows break becomes one space, not two: "a\r\nb" gives
        // "a b".
        return (editedText ?? string.Empty).Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
    }
}
