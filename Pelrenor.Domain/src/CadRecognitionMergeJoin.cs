/*
 * Enumerates two recognition merge joins, Space and NewLine; Space is the default.
 */
namespace Pelrenor.Domain;

public enum CadRecognitionMergeJoin
{
    Space,
    NewLine
}
