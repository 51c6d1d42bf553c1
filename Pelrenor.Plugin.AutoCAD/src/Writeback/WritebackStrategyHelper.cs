/*
 * Static helpers for writeback work that run inside a transaction the caller already holds. One
 * makes sure a named layer exists and creates it when it is missing. The other builds a new DBText
 * that takes an attribute reference's placement and style but carries replacement text. The
 * returned DBText is not added to any database here.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Serilog;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// 工具类：提供 AutoCAD 实体的公共操作
/// </summary>
internal static class WritebackStrategyHelper
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(WritebackStrategyHelper));
    /// <summary>
    /// 确保指定图层存在，不存在时创建
    /// </summary>
    /// <exception cref="InvalidDataException">layerName 为空或未提供</exception>
    public static void EnsureLayer(Database database, Transaction transaction, string layerName)
    {
        // Blank or whitespace-only names are rejected before any table is opened.
        if (string.IsNullOrWhiteSpace(layerName))
            throw new InvalidDataException("target_layer is required.");

        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!layerTable.Has(layerName))
        {
            // The table is opened for read first and upgraded only when a record must be added, so
            // existing layers never need a write open.
            layerTable.UpgradeOpen();
            var layerRecord = new LayerTableRecord { Name = layerName };
            layerTable.Add(layerRecord);
            // Registers the new record with the transaction so it is committed or discarded along
            // with it.
            transaction.AddNewlyCreatedDBObject(layerRecord, true);
        }
    }

    /// <summary>
    /// 基于原始属性文本创建新的 DBText 实体，复制几何 and 样式属性
    /// </summary>
    public static DBText CreateDbTextFromAttribute(AttributeReference attribute, string targetText)
    {
        var dbText = new DBText();
        dbText.SetDatabaseDefaults();
        // Copies common entity properties such as layer and color; geometry and text settings are
        // copied separately below.
        dbText.SetPropertiesFrom(attribute);
        dbText.Position = attribute.Position;
        dbText.Rotation = attribute.Rotation;
        dbText.Height = attribute.Height;
        dbText.WidthFactor = attribute.WidthFactor;
        dbText.TextString = targetText;
        dbText.TextStyleId = attribute.TextStyleId;
        dbText.HorizontalMode = attribute.HorizontalMode;
        dbText.VerticalMode = attribute.VerticalMode;
        // Reading AlignmentPoint can throw for some attributes; the error is logged at debug level
        // and the default alignment point is kept.
        try
        {
            dbText.AlignmentPoint = attribute.AlignmentPoint;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Entity has no alignment point");
        }

        return dbText;
    }
}
