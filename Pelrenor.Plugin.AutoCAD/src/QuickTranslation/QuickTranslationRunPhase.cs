namespace Pelrenor.Plugin.AutoCAD.QuickTranslation;

public enum QuickTranslationRunPhase
{
    Idle,
    Translating,
    Writing,
    Cancelling,
    Cancelled,
    Completed,
    Failed
}

public static class QuickTranslationCommandService
{
    /// <summary>
    /// The key runs and write-backs use for a drawing: its full path (callers compare ignoring
    /// case); empty for a blank path.
    /// </summary>
    public static string GetDocumentKey(string? drawingPath)
        => string.IsNullOrWhiteSpace(drawingPath) ? string.Empty : Path.GetFullPath(drawingPath.Trim());
}
