/*
 * Positional records pair an operation scope with a read-only list of
 * unit-to-translation-candidate selections.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record CadLayoutTranslationSelection(
    UnitId UnitId,
    CandidateId TranslationCandidateId);

/// <summary>
/// No check here limits the list to one selection per unit or rejects an empty list.
/// </summary>
public sealed record BuildCadLayoutCandidatesCommand(
    OperationScope Scope,
    IReadOnlyList<CadLayoutTranslationSelection> Selections);
