/*
 * Writes laid-out text back onto a DBText or MText entity. It checks the strategy against the
 * entity type before changing anything, so a rejected combination leaves the entity untouched.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadLayoutEntityApplier
{
    public static void Apply(Entity entity, string strategy, double textHeight, double widthFactor, double? mTextWidth, string restoredText)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (string.IsNullOrWhiteSpace(restoredText)) throw new InvalidDataException("版面目标文字不能为空。");
        switch (entity)
        {
            case DBText dbText:
                // DBText has no width to set, so any mTextWidth is rejected, even with an
                // otherwise valid strategy.
                if ((strategy is not ("natural" or "adjust_width_factor" or "reduce_text_height")) || mTextWidth.HasValue)
                {
                    throw new InvalidDataException("DBText 版面策略无效。");
                }
                dbText.TextString = restoredText;
                dbText.Height = textHeight;
                dbText.WidthFactor = widthFactor;
                break;
            case MText mText:
                // expand_mtext_width is the only strategy that requires a width. The other two
                // strategies accept one as optional.
                if (strategy is not ("natural" or "expand_mtext_width" or "reduce_text_height")
                    || (strategy == "expand_mtext_width" && !mTextWidth.HasValue))
                {
                    throw new InvalidDataException("MText 版面策略无效。");
                }
                mText.Contents = restoredText;
                mText.TextHeight = textHeight;
                // A supplied width is applied whatever the strategy, including natural.
                // widthFactor is never used for MText.
                if (mTextWidth.HasValue)
                {
                    mText.Width = mTextWidth.Value;
                }
                break;
            default:
                throw new InvalidDataException("版面应用仅支持 DBText 和 MText。");
        }
    }
}
