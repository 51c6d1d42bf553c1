namespace Pelrenor.Application;

/// <summary>
/// An error a use case returns instead of throwing; the host turns it into an error envelope.
/// </summary>
public sealed class ApplicationError
{
    public ApplicationError(string code, string message, bool retryable = false, long? currentRevision = null)
    {
        Code = code;
        Message = message;
        Retryable = retryable;
        CurrentRevision = currentRevision;
    }

    public string Code { get; }

    public string Message { get; }

    public bool Retryable { get; }

    public long? CurrentRevision { get; }
}

/// <summary>
/// The outcome of a use case: a value, an error, or cancellation.
/// </summary>
public sealed class ApplicationResult<T>
{
    private ApplicationResult(T? value, ApplicationError? error, bool canceled)
    {
        Value = value;
        Error = error;
        IsCanceled = canceled;
    }

    public T? Value { get; }

    public ApplicationError? Error { get; }

    public bool IsCanceled { get; }

    public bool IsSuccess => Error is null && !IsCanceled;

    public static ApplicationResult<T> Success(T value) => new(value, null, false);

    public static ApplicationResult<T> Failure(ApplicationError error) =>
        new(default, error ?? throw new ArgumentNullException(nameof(error)), false);

    public static ApplicationResult<T> Canceled() => new(default, null, true);
}
