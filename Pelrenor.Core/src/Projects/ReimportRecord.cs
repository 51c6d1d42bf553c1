using System;
using System.Reflection;

namespace Pelrenor.Core.Projects;

/// <summary>再导入记录：项目级再导入索引指针。</summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ReimportRecord(
    int Version,
    string Language,
    DateTimeOffset SnapshotAt,
    int UnitCount,
    int ApprovedCount,
    string SessionFile,
    string? PreviousSessionId = null);
