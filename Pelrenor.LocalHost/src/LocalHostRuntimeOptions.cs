using System.Security.Principal;
using Pelrenor.Contracts.Local;
using Pelrenor.Infrastructure.LocalStore;

namespace Pelrenor.LocalHost;

/// <summary>
/// What one host process serves and where: its endpoint (pipe and mutex, derived from the user's
/// SID), its stores and data files, and the worker programs that sit beside the host executable
/// (<c>&lt;root&gt;/host/Pelrenor.TranslationWorker</c> and the bundle <c>&lt;root&gt;/host/recognition</c>).
/// </summary>
internal sealed class LocalHostRuntimeOptions
{
    private LocalHostRuntimeOptions(
        string userSid,
        LocalEndpointNames endpoint,
        LocalStoreOptions store,
        LocalDataPaths dataPaths,
        bool allowFixtureProvider)
    {
        UserSid = userSid;
        Endpoint = endpoint;
        Store = store;
        DataPaths = dataPaths;
        AllowFixtureProvider = allowFixtureProvider;
        RecognitionWorkerBundlePath = Path.Combine(AppContext.BaseDirectory, "recognition");
        TranslationWorkerExecutablePath = Path.Combine(
            AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "Pelrenor.TranslationWorker.exe" : "Pelrenor.TranslationWorker");
    }

    public string UserSid { get; }

    public LocalEndpointNames Endpoint { get; }

    public LocalStoreOptions Store { get; }

    public LocalDataPaths DataPaths { get; }

    public string RecognitionWorkerBundlePath { get; }

    public string TranslationWorkerExecutablePath { get; }

    public bool AllowFixtureProvider { get; }

    public static LocalHostRuntimeOptions ForCurrentUser(LocalDataPaths dataPaths)
    {
        ArgumentNullException.ThrowIfNull(dataPaths);
        var sid = CurrentUserSid();
        return new LocalHostRuntimeOptions(
            sid,
            LocalEndpointNames.FromSid(sid),
            new LocalStoreOptions(dataPaths.CatalogDatabasePath),
            dataPaths,
            allowFixtureProvider: false);
    }

    /// <summary>
    /// The development endpoint is FromSid(sid + "|development|" + suffix), the name a development
    /// client derives for the same suffix; its data files sit beside the given catalog database.
    /// </summary>
    public static LocalHostRuntimeOptions ForDevelopment(
        LocalStoreOptions store,
        string endpointSuffix,
        bool allowFixtureProvider)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (string.IsNullOrWhiteSpace(endpointSuffix))
        {
            throw new ArgumentException("Development endpoint suffix cannot be empty.", nameof(endpointSuffix));
        }

        var sid = CurrentUserSid();
        return new LocalHostRuntimeOptions(
            sid,
            LocalEndpointNames.FromSid(sid + "|development|" + endpointSuffix),
            store,
            LocalDataPaths.BesideCatalog(store.DatabasePath),
            allowFixtureProvider);
    }

    /// <summary>
    /// Outside Windows the user name stands in for the SID, as it does in the client.
    /// </summary>
    private static string CurrentUserSid()
    {
        if (OperatingSystem.IsWindows())
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value ?? throw new InvalidOperationException("Current Windows identity has no SID.");
        }

        return Environment.UserName;
    }
}
