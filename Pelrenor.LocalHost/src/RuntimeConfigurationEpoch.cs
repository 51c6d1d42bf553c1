namespace Pelrenor.LocalHost;

/// <summary>
/// Counts changes to what the translation worker is initialized with (settings and credentials).
/// The data commands advance it; the worker supervisor re-initializes its worker when the value it
/// initialized at is no longer current.
/// </summary>
internal sealed class RuntimeConfigurationEpoch
{
    private long _value;

    public long Value => Interlocked.Read(ref _value);

    public void Advance() => Interlocked.Increment(ref _value);
}
