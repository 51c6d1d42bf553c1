/*
 * Starts the local host and serves requests until Ctrl+C or a fatal error. It turns the
 * command-line arguments into runtime options and takes a per-user process mutex so only one
 * process owns the endpoint. It then opens and integrity-checks the SQLite store, marks operations
 * left running as interrupted, builds the recognition, data and translation services, wires them
 * into a coordinator and serves it over a named pipe. Exit codes are 0 for a normal stop, 2 for
 * bad arguments, 3 when the endpoint is taken, 4 for a failed store check and 5 for other
 * exceptions.
 */
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Contracts.TranslationWorker;
using Pelrenor.Domain;
using Pelrenor.Infrastructure.LocalData;
using Pelrenor.Infrastructure.LocalStore;
using Pelrenor.LocalHost;

// The value from RunAsync becomes the process exit code.
return await LocalHostProgram.RunAsync(args).ConfigureAwait(false);

internal static class LocalHostProgram
{
    public static async Task<int> RunAsync(string[] args)
    {
        if (!TryParseArguments(args, out var options))
        {
            await Console.Error.WriteLineAsync(
                "Usage: Pelrenor.LocalHost [--development-store-path <catalog.db> --development-endpoint-suffix <token> [--development-allow-fixture-provider]]")
                .ConfigureAwait(false);
            return 2;
        }

        using var shutdown = new CancellationTokenSource();
        // Setting Cancel to true stops Ctrl+C from killing the process at once. Instead the token
        // cancels, so the pipe host returns and the finally block still disposes the worker
        // supervisor.
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            shutdown.Cancel();
        };
        // The filter maps cancellation to 0 only when Ctrl+C caused it. Any other
        // OperationCanceledException falls to the general handler and returns 5.
        try
        {
            return await RunAsync(options, shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception exception)
        {
            // Only the exception type name is printed, not its message.
            await Console.Error.WriteLineAsync(
                $"Pelrenor.LocalHost failed: {exception.GetType().Name}").ConfigureAwait(false);
            return 5;
        }
    }

    internal static async Task<int> RunAsync(
        LocalHostRuntimeOptions options,
        CancellationToken hostCancellationToken)
    {
        // The using declaration holds the lease until this method returns. A null lease means
        // another process already holds the mutex for this endpoint and user SID.
        using var processLease = LocalHostProcessMutexLease.TryAcquire(
            options.Endpoint.MutexName,
            options.UserSid);
        if (processLease is null)
        {
            await Console.Error.WriteLineAsync(
                "Pelrenor.LocalHost endpoint is already owned by another process.").ConfigureAwait(false);
            return 3;
        }

        var store = new SqliteLocalStore(options.Store);
        await store.InitializeAsync(hostCancellationToken).ConfigureAwait(false);
        var integrity = await store.CheckIntegrityAsync(hostCancellationToken).ConfigureAwait(false);
        // The result is compared to "ok" ignoring case. Any other result returns 4 before any
        // service is built.
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
        {
            await Console.Error.WriteLineAsync("Pelrenor.LocalHost LocalStore integrity check failed.").ConfigureAwait(false);
            return 4;
        }

        // Runs left over from an earlier process are stamped with the current UTC time. The count
        // is reported only when it is positive.
        var interrupted = await store.InterruptRunningAsync(
            DateTimeOffset.UtcNow,
            hostCancellationToken).ConfigureAwait(false);
        if (interrupted > 0)
        {
            await Console.Error.WriteLineAsync(
                $"Pelrenor.LocalHost recovered {interrupted} interrupted operation(s).").ConfigureAwait(false);
        }

        // The data service and the worker supervisor share this one epoch object.
        var configurationEpoch = new RuntimeConfigurationEpoch();
        var settings = new RuntimeSettingsStore(options.DataPaths.SettingsPath);
        var credentials = new CredentialVault(options.DataPaths.CredentialsPath);
        LocalRecognitionCommandService recognition;
        try
        {
            // Recognition uses its own database, which gets the same initialize, integrity-check
            // and interrupt steps as the main store. Here a failed check throws, so it goes to the
            // catch below instead of ending the host.
            var recognitionStore = new SqliteRecognitionReviewStore(new LocalStoreOptions(
                options.DataPaths.RecognitionDatabasePath));
            await recognitionStore.InitializeAsync(hostCancellationToken).ConfigureAwait(false);
            if (!string.Equals(await recognitionStore.CheckIntegrityAsync(hostCancellationToken).ConfigureAwait(false), "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Recognition integrity check failed.");
            await recognitionStore.InterruptRunningRunsAsync(DateTimeOffset.UtcNow, hostCancellationToken).ConfigureAwait(false);
            recognition = new LocalRecognitionCommandService(
                recognitionStore,
                new RecognitionWorkerSupervisor(options.RecognitionWorkerBundlePath, options.DataPaths.RecognitionStagingRoot),
                credentials);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so a Ctrl+C during setup still reaches the
            // outer handler.
            await Console.Error.WriteLineAsync(
                $"Pelrenor.LocalHost recognition initialization failed: {exception.GetType().Name}").ConfigureAwait(false);
            // The host keeps starting even when recognition setup fails. The dispatcher then gets
            // a recognition service built with all three dependencies null.
            recognition = new LocalRecognitionCommandService(null, null, null);
        }
        var knowledge = new KnowledgeRepository(options.DataPaths.KnowledgeRoot);
        var workerSupervisor = new TranslationWorkerSupervisor(
            settings,
            credentials,
            configurationEpoch,
            options.TranslationWorkerExecutablePath,
            options.AllowFixtureProvider);
        try
        {
            var dataService = new LocalDataCommandService(
                settings,
                credentials,
                knowledge,
                new LocalBackupRepository(options.DataPaths.BackupsRoot, store),
                configurationEpoch,
                workerSupervisor);
            // The store object fills every store role. Several CAD handlers receive null for their
            // second and third arguments.
            var coordinator = new LocalOperationCoordinator(new LocalRequestDispatcher(
                new CreateWorkspaceHandler(store),
                new TranslateScopeHandler(
                    store,
                    store,
                    new TranslationWorkerClientAdapter(workerSupervisor)),
                new GetOperationStatusHandler(store),
                dataService,
                new LocalTranslationContextService(settings, knowledge),
                new BuildCadWritebackPlanHandler(store, null, null),
                new RecordCadWritebackReceiptHandler(store),
                new AnalyzeCadGroupingHandler(store, null),
                new BuildCadLayoutCandidatesHandler(store, null),
                new EvaluateCadLayoutHandler(store, null, null),
                new GetWorkspaceHandler(store),
                new ApplyCandidateHandler(store),
                new SetReviewDecisionHandler(store),
                new SetProtectionHandler(store),
                new AttachCadScopeHandler(store),
                new GetCadWritebackOperationsHandler(store),
                recognition));
            var host = new LocalNamedPipeHost(
                options,
                coordinator,
                new LocalHandshakeService());
            // This waits until the pipe host returns. A normal return gives exit code 0.
            await host.RunAsync(hostCancellationToken).ConfigureAwait(false);
            return 0;
        }
        finally
        {
            // Disposing in finally shuts the translation worker supervisor down on success,
            // cancellation or failure.
            if (workerSupervisor is not null)
            {
                await workerSupervisor.DisposeAsync();
            }
        }
    }

    private static bool TryParseArguments(
        string[] args,
        out LocalHostRuntimeOptions options)
    {
        // With no arguments, options are built from the current user's data paths.
        if (args.Length == 0)
        {
            options = LocalHostRuntimeOptions.ForCurrentUser(LocalDataPaths.ForCurrentUser());
            return true;
        }

        // The flags must appear in this exact order and match case-sensitively. For example,
        // "--development-store-path catalog.db --development-endpoint-suffix t1" has 4 arguments
        // and runs with fixtures off. Adding "--development-allow-fixture-provider" as a fifth
        // argument turns fixtures on. Any other fifth argument, or a blank path or suffix, is
        // rejected.
        if ((args.Length == 4 || args.Length == 5) &&
            string.Equals(args[0], "--development-store-path", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(args[1]) &&
            string.Equals(args[2], "--development-endpoint-suffix", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(args[3]) &&
            (args.Length == 4 ||
                string.Equals(args[4], "--development-allow-fixture-provider", StringComparison.Ordinal)))
        {
            options = LocalHostRuntimeOptions.ForDevelopment(
                new LocalStoreOptions(args[1]),
                args[3],
                args.Length == 5);
            return true;
        }

        // The null value is only returned on the false path, and the caller prints usage and exits
        // 2 without using it.
        options = null!;
        return false;
    }
}
