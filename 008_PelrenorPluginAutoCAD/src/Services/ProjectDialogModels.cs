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
    /// The languages a project can be created with: the translator's language codes, in the order
    /// the workspace lists them.
    /// </summary>
    public static IReadOnlyList<ProjectLanguage> Languages { get; } =
    [
        new("zh", "中文"), new("en", "英语"), new("jp", "日语"), new("kor", "韩语"),
        new("fra", "法语"), new("de", "德语"), new("ru", "俄语"), new("spa", "西班牙语"),
        new("pt", "葡萄牙语"), new("it", "意大利语"), new("ara", "阿拉伯语"), new("vie", "越南语"),
        new("cht", "繁体中文")
    ];

    public sealed record ProjectLanguage(string Code, string DisplayName);
}
