using Pelrenor.Plugin.AutoCAD.ViewModels;

namespace Pelrenor.Plugin.AutoCAD.Services;

/// <summary>
/// A project offered by the link-project dialog.
/// </summary>
public sealed record ProjectInfoDto(string ProjectName, string SourceLanguage, string TargetLanguage);

/// <summary>
/// A glossary file offered by the new-project dialog; global glossaries start selected.
/// </summary>
public sealed record GlossaryFileInfoDto(string FilePath, string Name, string FileName, int TermCount, bool IsGlobal);

/// <summary>
/// What the new-project dialog returns when the user creates a project.
/// </summary>
public sealed record NewProjectResult
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string SourceLanguage { get; init; } = string.Empty;
    public string TargetLanguage { get; init; } = string.Empty;
    public string[] GlossaryRefs { get; init; } = [];
}

public static class ProjectMatchService
{
    /// <summary>
    /// The languages a project can be created with: the workspace's list.
    /// </summary>
    public static IReadOnlyList<LanguageItem> Languages => WorkspaceViewModel.Languages;
}
