namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Points inside one unit's writeback transaction where a fault injector may throw, in the order
/// CadWritebackExecutor reaches them.
/// </summary>
internal enum CadWritebackStage
{
    TargetTextWritten,
    EntityAppended,
    MetadataAttached,
    BeforeCommit
}
