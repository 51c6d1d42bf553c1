/*
 * Writes a translated text back as a new entity on a target layer, and runs a transaction around a
 * unit of changes. Both strategies first make sure the layer exists within the given transaction.
 * An attribute reference becomes a new DBText; any other source is cloned and returned without
 * being added to a database. The clone-to-layer strategy replaces the text, while the bilingual
 * strategy keeps the source text and appends the translation.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

internal static class AtomicWritebackUnitTransaction
{
    /// <summary>
    /// Commit runs only after applyChanges returns, and the result is returned only after a
    /// successful commit. If either step throws, the using block disposes the transaction
    /// uncommitted, which for an AutoCAD Transaction discards its changes.
    /// </summary>
    internal static TResult Execute<TTransaction, TResult>(
        Func<TTransaction> beginTransaction,
        Func<TTransaction, TResult> applyChanges,
        Action<TTransaction> commit)
        where TTransaction : IDisposable
    {
        Throw.IfNull(beginTransaction);
        Throw.IfNull(applyChanges);
        Throw.IfNull(commit);

        using var transaction = beginTransaction();
        var result = applyChanges(transaction);
        commit(transaction);
        return result;
    }
}

/// <summary>
/// 回写策略接口
/// </summary>
public interface IWritebackStrategy
{
    /// <summary>
    /// 执行回写操作
    /// </summary>
    Entity? Apply(Entity source, string targetText, string targetLayer, Database database, Transaction transaction);
}

/// <summary>
/// 克隆到目标图层策略
/// </summary>
public sealed class CloneToLayerWritebackStrategy : IWritebackStrategy
{
    public Entity? Apply(Entity source, string targetText, string targetLayer, Database database, Transaction transaction)
    {
        WritebackStrategyHelper.EnsureLayer(database, transaction, targetLayer);

        // 处理属性引用
        if (source is AttributeReference attrRef)
        {
            // Attribute references are not cloned; a new DBText built from the attribute carries
            // the target text instead.
            var newText = WritebackStrategyHelper.CreateDbTextFromAttribute(attrRef, targetText);
            newText.Layer = targetLayer;
            return newText;
        }

        // 克隆实体
        if (source.Clone() is not Entity cloned)
        {
            throw new NotSupportedException("Source entity cannot be cloned.");
        }

        // The clone keeps the source's geometry and style; only its text and layer change.
        ApplyTargetText(cloned, targetText);
        cloned.Layer = targetLayer;
        return cloned;
    }

    private static void ApplyTargetText(Entity entity, string targetText)
    {
        CadEntityTextSupport.WriteText(entity, targetText);
    }
}

/// <summary>
/// 双语追加回写策略
/// </summary>
public sealed class BilingualAppendWritebackStrategy : IWritebackStrategy
{
    public Entity? Apply(Entity source, string targetText, string targetLayer, Database database, Transaction transaction)
    {
        WritebackStrategyHelper.EnsureLayer(database, transaction, targetLayer);

        // 处理属性引用
        if (source is AttributeReference attrRef)
        {
            // Example: attribute text "DOOR" with target "PORTE" becomes "DOOR / PORTE".
            var newText = WritebackStrategyHelper.CreateDbTextFromAttribute(attrRef, $"{attrRef.TextString} / {targetText}");
            newText.Layer = targetLayer;
            return newText;
        }

        if (source.Clone() is not Entity cloned)
        {
            throw new NotSupportedException("Source entity cannot be cloned.");
        }

        cloned.Layer = targetLayer;

        // 追加文本
        switch (cloned)
        {
            case DBText dbText:
                dbText.TextString = $"{dbText.TextString} / {targetText}";
                break;
            case MText mText:
                // \P is the MText paragraph break, so the translation sits on a new line under the
                // source: "Room" and "Salle" give Room\PSalle.
                mText.Contents = $"{mText.Contents}\\P{targetText}";
                break;
            case Dimension dimension:
                // A dimension without readable text is treated as empty, so only the translation
                // is written.
                var sourceText = CadEntityTextSupport.ReadText(dimension) ?? string.Empty;
                var combinedText = CombineDimensionText(sourceText, targetText);
                CadEntityTextSupport.WriteText(dimension, combinedText);
                break;
            default:
                // The clone has already been made but is discarded when this exception is thrown.
                throw new NotSupportedException($"Unsupported entity type: {cloned.GetType().Name}");
        }

        return cloned;
    }

    private static string CombineDimensionText(string sourceText, string targetText)
    {
        // "<>" in dimension text stands for the measured value. If the source already has it, "<>"
        // is removed from the target so the value is not shown twice. For example, source "<> mm"
        // with target "<> millimetres" gives "<> mm / millimetres". A target of just "<>" leaves
        // the source text unchanged.
        if (sourceText.IndexOf("<>", StringComparison.Ordinal) >= 0)
        {
            targetText = targetText.Replace("<>", string.Empty).Trim();
        }

        return string.IsNullOrWhiteSpace(targetText)
            ? sourceText
            : $"{sourceText} / {targetText}";
    }
}
