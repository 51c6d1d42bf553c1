using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// The layer and text style names a drawing offers for writeback settings.
/// </summary>
internal static class WritebackSettingsCatalogReader
{
    public static WritebackSettingsCatalog Read(Document? document)
    {
        if (document is null)
        {
            return WritebackSettingsCatalog.Empty;
        }

        var database = document.Database;
        using var transaction = database.TransactionManager.StartTransaction();
        var catalog = new WritebackSettingsCatalog(
            AutoCadTextExtractor.ReadLayerNames(database, transaction),
            AutoCadTextExtractor.ReadTextStyleNames(database, transaction));
        transaction.Commit();
        return catalog;
    }
}
