namespace Pelrenor.LocalHost;

/// <summary>
/// Where one host keeps its data: the catalog database, settings.json, credentials.dat, the
/// recognition database and its staging folder, the knowledge folder and backups, all under one
/// root. The per-user root is %LOCALAPPDATA%\Pelrenor\LocalHost (XDG data home outside Windows).
/// </summary>
internal sealed class LocalDataPaths
{
    private LocalDataPaths(string root)
    {
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    public string CatalogDatabasePath => Path.Combine(Root, "catalog.db");

    public string SettingsPath => Path.Combine(Root, "settings.json");

    public string CredentialsPath => Path.Combine(Root, "credentials.dat");

    public string RecognitionDatabasePath => Path.Combine(Root, "recognition.db");

    public string RecognitionStagingRoot => Path.Combine(Root, "recognition-staging");

    public string KnowledgeRoot => Path.Combine(Root, "knowledge");

    public string BackupsRoot => Path.Combine(Root, "backups");

    public static LocalDataPaths ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Pelrenor",
        "LocalHost"));

    /// <summary>
    /// A development host keeps every file beside its catalog database, so it never shares
    /// settings, credentials or knowledge with the per-user host or another development host.
    /// </summary>
    public static LocalDataPaths BesideCatalog(string catalogDatabasePath) =>
        new(Path.GetDirectoryName(Path.GetFullPath(catalogDatabasePath))
            ?? throw new ArgumentException("Catalog database path has no folder.", nameof(catalogDatabasePath)));
}
