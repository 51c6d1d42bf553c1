using System.Reflection;

namespace Pelrenor.Core.Projects;

/// <summary>项目级知识库路径指针。</summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record KnowledgePaths(string TranslationMemory, string CorrectionMemory);
