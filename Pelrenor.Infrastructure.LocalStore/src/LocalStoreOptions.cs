/*
 * Holds the checked location of the LocalStore database file and defines the two exceptions the
 * store raises: one for an incompatible schema version and one for corrupted content.
 */
namespace Pelrenor.Infrastructure.LocalStore;

public sealed record LocalStoreOptions
{
    public LocalStoreOptions(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException(
                "LocalStore database path cannot be empty.",
                nameof(databasePath));
        }

        // The path is trimmed, then a relative input is resolved against the current working
        // directory, so the stored path is always absolute.
        DatabasePath = Path.GetFullPath(databasePath.Trim());
    }

    public string DatabasePath { get; }
}

public sealed class LocalStoreSchemaException : Exception
{
    public LocalStoreSchemaException(string message)
        : base(message)
    {
    }
}

public sealed class LocalStoreCorruptionException : Exception
{
    public LocalStoreCorruptionException(string message)
        : base(message)
    {
    }

    public LocalStoreCorruptionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
