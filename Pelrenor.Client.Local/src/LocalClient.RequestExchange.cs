/*
 * Runs one request and reply exchange over a pipe stream for the local client. The request frame
 * goes out through the shared codec, and event frames are then read in a loop until a result,
 * error or canceled frame ends it. The only state carried through the loop is whether accepted has
 * arrived. That flag is stamped on every exception thrown, so callers can tell whether the host
 * took the work. ReadResult turns a result frame's JSON into the caller's type.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Client.Local;

public sealed partial class LocalClient
{
    /// <summary>
    /// Writes one request frame and reads events until a terminal one. The host may send one
    /// accepted event, then progress events, then exactly one result, error or canceled event;
    /// every event must carry the request's protocol, request id, operation id and command.
    /// Progress is reported only after accepted. A remote error becomes LocalRemoteException, a
    /// remote cancel LocalOperationCanceledException, a cancelled local wait
    /// LocalWaitCanceledException, and a pipe that ends or breaks client.transport_disconnected.
    /// RequestAccepted on each of these tells whether accepted had arrived.
    /// </summary>
    private async Task<TResult> SendAndReadTerminalAsync<TResult>(Stream stream, LocalRequestEnvelope request, IProgress<LocalProgressEvent>? progress, CancellationToken cancellationToken) where TResult : class
    {
        // Declared outside the try so the catch blocks below can report how far the exchange got.
        var accepted = false;
        try
        {
            await _codec.WriteAsync(stream, request, cancellationToken).ConfigureAwait(false);
            while (true)
            {
                // The codec returns null only for a clean end between frames; an end inside a
                // frame surfaces as LocalProtocolException and is handled by the last catch.
                var response = await _codec.ReadAsync<LocalResponseEnvelope>(stream, cancellationToken).ConfigureAwait(false)
                    ?? throw new LocalClientException(LocalClientErrorCodes.TransportDisconnected, "LocalHost closed the pipe before the operation ended.", request.OperationId, accepted);
                // Comparing every identity field rejects a stray event for another request on the
                // same stream, such as a replay of the same operation id under an older request
                // id.
                if (response.Protocol != LocalProtocol.Name || response.ProtocolVersion != LocalProtocol.Version ||
                    response.RequestId != request.RequestId || response.OperationId != request.OperationId || response.Command != request.Command)
                    throw SequenceError(request, "event identity differs from the request", accepted);
                switch (response.Kind)
                {
                    case LocalEnvelopeKinds.Accepted:
                        if (accepted) throw SequenceError(request, "accepted was sent twice", accepted);
                        accepted = true;
                        break;
                    case LocalEnvelopeKinds.Progress:
                        // A progress event with no progress body counts as a sequence fault too,
                        // because it has no stage to report.
                        if (!accepted || response.Progress is null) throw SequenceError(request, "progress arrived before accepted or without a stage", accepted);
                        progress?.Report(new LocalProgressEvent { OperationId = request.OperationId, Stage = response.Progress.Stage, Percent = response.Progress.Percent });
                        break;
                    case LocalEnvelopeKinds.Result:
                        return ReadResult<TResult>(request, response, accepted);
                    case LocalEnvelopeKinds.Error:
                        if (response.Error is null) throw SequenceError(request, "error event carries no error", accepted);
                        throw new LocalRemoteException(response.Error.Code, response.Error.Message, request.OperationId, accepted, response.Error.Retryable, response.Error.CurrentRevision);
                    // No accepted check is made here, so a cancel before accepted is reported with
                    // RequestAccepted false.
                    case LocalEnvelopeKinds.Canceled:
                        throw new LocalOperationCanceledException(request.OperationId);
                    default:
                        throw SequenceError(request, $"event kind '{response.Kind}' is unknown", accepted);
                }
            }
        }
        catch (OperationCanceledException exception) when (exception is not LocalOperationCanceledException && cancellationToken.IsCancellationRequested)
        {
            // The filter means only this call's own token turns into a wait cancel; other
            // OperationCanceledExceptions pass through unchanged.
            throw new LocalWaitCanceledException(request.OperationId, accepted, cancellationToken);
        }
        catch (IOException exception)
        {
            throw new LocalClientException(LocalClientErrorCodes.TransportDisconnected, "LocalHost pipe broke during the operation.", request.OperationId, accepted, exception);
        }
        catch (LocalProtocolException exception)
        {
            // The codec's code is kept, so callers see protocol.invalid_frame,
            // protocol.frame_too_large or protocol.invalid_json.
            throw new LocalClientException(exception.Code, "LocalHost sent an unreadable frame: " + exception.Message, request.OperationId, accepted, exception);
        }
    }

    private static TResult ReadResult<TResult>(LocalRequestEnvelope request, LocalResponseEnvelope response, bool accepted) where TResult : class
    {
        try
        {
            // A result holding JSON null deserializes to null and falls through to the
            // missing-result error below.
            if (response.Result is { } result && result.Deserialize<TResult>(LocalJson.Options) is { } value) return value;
        }
        catch (JsonException exception)
        {
            // A payload whose shape does not fit TResult, such as a string where an object is
            // expected, becomes result_invalid rather than a bare JsonException.
            throw new LocalClientException(LocalClientErrorCodes.ResultInvalid, "LocalHost result does not match the expected shape.", request.OperationId, accepted, exception);
        }
        throw new LocalClientException(LocalClientErrorCodes.ResultInvalid, "LocalHost result is missing.", request.OperationId, accepted);
    }
}
