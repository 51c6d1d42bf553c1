/*
 * Immutable record pairing a normalized text string with its list of protected runs.
 */
using System.Collections.Generic;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed record CadProtectedText(
    string NormalizedText,
    IReadOnlyList<CadProtectedRunDto> ProtectedRuns);
