/*
 * An IWritebackStrategy that writes the translated text into the source entity itself and returns
 * that same entity; targetLayer and database go unused.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// 在原位替换图源：直接修改原实体的文字内容。
/// </summary>
public sealed class ReplaceSourceWritebackStrategy : IWritebackStrategy
{
    public Entity Apply(Entity source, string targetText, string targetLayer, Database database, Transaction transaction)
    {
        // The entity may arrive open for read, and it must be writable before its text changes.
        if (!source.IsWriteEnabled)
        {
            source.UpgradeOpen();
        }

        CadEntityTextSupport.WriteText(source, targetText);
        return source;
    }
}
