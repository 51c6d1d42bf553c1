/*
 * Enumerates eight recognition issue kinds; Uncertainty is the zero default.
 */
namespace Pelrenor.Domain;

public enum CadRecognitionIssueKind
{
    Uncertainty,
    ContentChanged,
    NumberChanged,
    IdentifierChanged,
    UnitChanged,
    SymbolChanged,
    SuperscriptChanged,
    UnknownCharacter
}
