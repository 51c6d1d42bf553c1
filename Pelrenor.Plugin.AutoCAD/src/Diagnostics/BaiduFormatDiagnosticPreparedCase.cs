/*
 * Immutable record pairing one test case with its normalized text, placeholder tokens and
 * protected transport text.
 */
using System.Collections.Generic;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Translation;

namespace Pelrenor.Plugin.AutoCAD.Diagnostics;

public sealed record BaiduFormatDiagnosticPreparedCase(
    BaiduFormatTestCase TestCase,
    string NormalizedText,
    IReadOnlyList<PlaceholderToken> Placeholders,
    ProtectedTranslationText TransportText);
