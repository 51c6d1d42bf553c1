using System;
using System.Reflection;

namespace Pelrenor.Core.Projects;

/// <summary>回写记录：项目级回写产物索引指针。</summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackRecord(
    int Version,
    string Language,
    DateTimeOffset WrittenAt,
    string Mode,
    bool ConsolidateLayer,
    int UnitsWritten,
    int UnitsFailed,
    string SnapshotDir,
    string OutputFile);
