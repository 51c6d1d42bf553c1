namespace Pelrenor.Infrastructure.LocalData;

/// <summary>
/// A local data file (settings.json, credentials.dat, a knowledge manifest) or an identifier read
/// from one does not match its schema; the host answers local_data.invalid.
/// </summary>
public sealed class LocalDataFormatException : Exception
{
    public LocalDataFormatException(string message)
        : base(message)
    {
    }

    public LocalDataFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Stored knowledge content no longer matches the hash, size or identity recorded for it.
/// </summary>
public sealed class LocalDataIntegrityException : Exception
{
    public LocalDataIntegrityException(string message)
        : base(message)
    {
    }
}
