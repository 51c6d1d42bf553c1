namespace Pelrenor.Core.Knowledge;

using System.Collections.Generic;

/// <summary>
/// Describes a conflict between glossary entries that map the same source to different targets.
/// </summary>
/// <param name="SourceText">Source term shared across conflicting entries.</param>
/// <param name="TargetTexts">Target terms proposed by conflicting entries.</param>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record GlossaryConflict(string SourceText, IReadOnlyList<string> TargetTexts);
