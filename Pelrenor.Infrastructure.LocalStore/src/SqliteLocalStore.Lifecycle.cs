using System.Globalization;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    private readonly string _connectionString;
    private readonly SemaphoreSlim _initialization = new(1, 1);
    private volatile bool _initialized;

    /// <summary>
    /// Nothing is opened here; the database file is created by the first open in InitializeAsync.
    /// </summary>
    public SqliteLocalStore(LocalStoreOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        DatabasePath = options.DatabasePath;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
    }

    public string DatabasePath { get; }

    public int SchemaVersion => LocalStoreSchema.CurrentVersion;

    /// <summary>
    /// Creates the schema in a new file and accepts only the current version in an existing one.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
        {
            return;
        }

        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_initialized)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await LocalStoreSchema.InitializeAsync(connection, cancellationToken).ConfigureAwait(false);
            _initialized = true;
        }
        finally
        {
            _initialization.Release();
        }
    }

    /// <summary>
    /// Returns SQLite's integrity_check answer, "ok" for a sound file.
    /// </summary>
    public async Task<string> CheckIntegrityAsync(CancellationToken cancellationToken)
    {
        EnsureInitialized();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        return Convert.ToString(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Marks every operation still running as interrupted; called at host start, when no
    /// operation of this process can be running yet. Returns the number of operations marked.
    /// </summary>
    public async Task<int> InterruptRunningAsync(DateTimeOffset interruptedAt, CancellationToken cancellationToken)
    {
        EnsureInitialized();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await FinishRunningAsync(
            connection,
            null,
            OperationExecutionStatus.Interrupted,
            null,
            interruptedAt,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the whole database, schema version included, into a new file through SQLite's
    /// online backup, so writers may keep running meanwhile.
    /// </summary>
    public async Task BackupToAsync(string destinationPath, CancellationToken cancellationToken)
    {
        EnsureInitialized();
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        await using var source = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var destination = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(destinationPath),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString());
        await destination.OpenAsync(cancellationToken).ConfigureAwait(false);
        source.BackupDatabase(destination);
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Foreign keys are off by default in SQLite; the schema's REFERENCES clauses hold only
            // with this pragma.
            command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
