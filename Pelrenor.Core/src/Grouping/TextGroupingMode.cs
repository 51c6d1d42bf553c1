/*
 * Selects how text is grouped: not at all, or smartly.
 */
using System.Reflection;

namespace Pelrenor.Core.Grouping;

[Obfuscation(Feature = "renaming", Exclude = true)]
public enum TextGroupingMode
{
    None,
    Smart
}
