/*
 * Enumerates four layout strategies; Natural is the zero default value.
 */
namespace Pelrenor.Domain;

public enum CadLayoutStrategy
{
    Natural,
    ExpandMTextWidth,
    AdjustWidthFactor,
    ReduceTextHeight
}
