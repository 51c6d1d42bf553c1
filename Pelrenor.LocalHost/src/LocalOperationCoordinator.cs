using System.Text.Json;
using System.Threading.Channels;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

/// <summary>
/// The progress sink of the pipe operation running on this async flow; set by the coordinator
/// around a dispatch, read where progress arises (the translation worker adapter).
/// </summary>
internal static class LocalOperationProgress
{
    private static readonly AsyncLocal<Action<string, int?>?> CurrentSink = new();

    public static Action<string, int?>? Current => CurrentSink.Value;

    internal static void Set(Action<string, int?>? sink) => CurrentSink.Value = sink;
}

/// <summary>
/// Runs one validated request of a pipe session: answers accepted, forwards progress, then the
/// dispatcher's terminal event, all in order through one queue per request. Requests in flight
/// are tracked by operation id in every scope, so cancel_operation reaches a translation as well
/// as a recognition request; several sessions run at once.
/// </summary>
internal sealed class LocalOperationCoordinator
{
    private readonly LocalRequestDispatcher _dispatcher;
    private readonly Dictionary<string, List<CancellationTokenSource>> _running = new(StringComparer.Ordinal);

    public LocalOperationCoordinator(LocalRequestDispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// Events go to <paramref name="send"/> in order; a send that fails (the client went away)
    /// does not stop the operation, whose outcome stays readable by operation id.
    /// </summary>
    public async Task ExecuteAsync(
        LocalRequestEnvelope request,
        Func<LocalResponseEnvelope, Task> send,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(send);
        if (string.Equals(request.Command, LocalCommands.CancelOperation, StringComparison.Ordinal))
        {
            await send(Cancel(request)).ConfigureAwait(false);
            return;
        }

        var events = Channel.CreateUnbounded<LocalResponseEnvelope>(new UnboundedChannelOptions { SingleReader = true });
        var pump = PumpAsync(events.Reader, send);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Register(request.OperationId, operation);
        try
        {
            events.Writer.TryWrite(LocalEnvelopeFactory.Accepted(request));
            LocalOperationProgress.Set((stage, percent) =>
                events.Writer.TryWrite(LocalEnvelopeFactory.Progress(request, stage, percent)));
            LocalResponseEnvelope terminal;
            try
            {
                terminal = await _dispatcher.DispatchAsync(request, operation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (operation.IsCancellationRequested)
            {
                terminal = LocalEnvelopeFactory.Canceled(request);
            }
            catch (Exception exception)
            {
                await Console.Error.WriteLineAsync(
                    $"Pelrenor.LocalHost {request.Command} failed: {exception.GetType().Name}").ConfigureAwait(false);
                terminal = LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.HostInternal, "The host could not complete the request.");
            }

            events.Writer.TryWrite(terminal);
        }
        finally
        {
            LocalOperationProgress.Set(null);
            Unregister(request.OperationId, operation);
            events.Writer.TryComplete();
            await pump.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cancels every request in flight under the operation id, whatever its scope;
    /// CancellationRequested tells whether there was one.
    /// </summary>
    private LocalResponseEnvelope Cancel(LocalRequestEnvelope request)
    {
        try
        {
            LocalRecognitionCommandService.Read<CancelOperationRequestDto>(request);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.RequestInvalid, "Cancel payload is invalid.");
        }

        CancellationTokenSource[] targets;
        lock (_running)
        {
            targets = _running.TryGetValue(request.OperationId, out var list) ? list.ToArray() : [];
        }

        foreach (var target in targets)
        {
            try
            {
                target.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        return LocalEnvelopeFactory.Result(request, new CancelOperationResultDto { CancellationRequested = targets.Length > 0 });
    }

    private void Register(string operationId, CancellationTokenSource operation)
    {
        lock (_running)
        {
            if (!_running.TryGetValue(operationId, out var list))
            {
                _running[operationId] = list = [];
            }

            list.Add(operation);
        }
    }

    private void Unregister(string operationId, CancellationTokenSource operation)
    {
        lock (_running)
        {
            if (_running.TryGetValue(operationId, out var list) && list.Remove(operation) && list.Count == 0)
            {
                _running.Remove(operationId);
            }
        }
    }

    private static async Task PumpAsync(ChannelReader<LocalResponseEnvelope> events, Func<LocalResponseEnvelope, Task> send)
    {
        var connected = true;
        await foreach (var value in events.ReadAllAsync().ConfigureAwait(false))
        {
            if (!connected)
            {
                continue;
            }

            try
            {
                await send(value).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
                connected = false;
            }
        }
    }
}
