namespace Pelrenor.Plugin.AutoCAD;

/// <summary>
/// 内联识别预览使用的图纸坐标点。Y+ 向上，原点位于图框左下角；预览层负责翻转到屏幕坐标。
/// </summary>
internal sealed record RecognitionPreviewPoint(double X, double Y);

/// <summary>
/// 当前识别候选的折线图层。MemberId 只用于区分同一候选内的外边界与孔洞，不参与用户文本展示。
/// </summary>
internal sealed record RecognitionPreviewPath(
    IReadOnlyList<RecognitionPreviewPoint> Points,
    bool Closed,
    bool Filled,
    string MemberId);

/// <summary>
/// 填充区域图形载荷。Width/Height 是图框的有限长度，调用方必须先做有限性与正尺寸检查。
/// </summary>
internal sealed record RecognitionPreviewFigure(
    double Width,
    double Height,
    IReadOnlyList<RecognitionPreviewPath> Paths);
