/*
 * Carries envelopes between the plugin and the sidecar over a named pipe, one JSON message per
 * length-prefixed frame. SendAsync serializes an envelope, then writes the prefix, the body and a
 * flush while holding the write lock, so concurrent senders cannot interleave their frames.
 * ReceiveAsync reads the prefix and then the body through ReadExactAsync, which loops until the
 * requested count has arrived. A clean close before any byte of a frame yields null. A close
 * inside a frame, a zero length, or a length above int.MaxValue throws.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using Serilog;
using Pelrenor.Contracts.Pipe;

namespace Pelrenor.Sidecar.Infrastructure;

/// <summary>
/// Each frame is a 4-byte little-endian length followed by that many bytes of JSON. Sends are
/// serialized by writeLock; reads take no lock. The client side connects with ConnectAsync; the
/// server wraps each accepted pipe in one too.
/// </summary>
public sealed class PelrenorPipeConnection : IAsyncDisposable
{
    private static readonly ILogger Log = Serilog.Log.ForContext<PelrenorPipeConnection>();
    /// <summary>
    /// Caps the first buffer allocation, so a large claimed length does not reserve its full size
    /// before the data arrives.
    /// </summary>
    private const int InitialReadBufferSize = 64 * 1024;
    private readonly PipeStream stream;
    private readonly SemaphoreSlim writeLock = new(1, 1);

    internal PelrenorPipeConnection(PipeStream stream)
    {
        this.stream = stream;
    }

    public static async Task<PelrenorPipeConnection> ConnectAsync(string pipeName, string serverName = ".", CancellationToken cancellationToken = default)
    {
        Log.Debug("Pipe connecting to {PipeName}", pipeName);
        var client = new NamedPipeClientStream(
            serverName: serverName,
            pipeName: pipeName,
            direction: PipeDirection.InOut,
            options: PipeOptions.Asynchronous);
        try
        {
            // If connecting fails or is cancelled, the client stream is disposed and the exception
            // is rethrown.
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            Log.Information("Pipe connected to {PipeName}", pipeName);
            return new PelrenorPipeConnection(client);
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task SendAsync(PipeEnvelope envelope, CancellationToken cancellationToken = default)
    {
        var json = PipeJson.Serialize(envelope);
        Log.Debug("Pipe send {Command} ({Length} bytes)", envelope.Command, json.Length);
        await this.writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var lengthPrefix = new byte[4];
            // The prefix counts serialized bytes rather than characters, and it is written before
            // the body so the reader knows how much to take.
            BinaryPrimitives.WriteUInt32LittleEndian(lengthPrefix, checked((uint)json.Length));
            await this.stream.WriteAsync(lengthPrefix, cancellationToken).ConfigureAwait(false);
            await this.stream.WriteAsync(json, cancellationToken).ConfigureAwait(false);
            // Flushing pushes the whole frame to the other end before the lock is released.
            await this.stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            this.writeLock.Release();
        }
    }

    public async Task<PipeEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // A null here means the pipe closed cleanly between frames.
        var lengthBytes = await ReadExactAsync(sizeof(uint), cancellationToken).ConfigureAwait(false);
        if (lengthBytes is null)
        {
            return null;
        }

        var length = BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes);
        if (length == 0)
        {
            throw new InvalidDataException("Pipe frame length cannot be zero.");
        }

        // The checked cast makes a length above int.MaxValue throw OverflowException instead of
        // turning negative.
        var payload = await ReadExactAsync(checked((int)length), cancellationToken).ConfigureAwait(false);
        if (payload is null)
        {
            throw new EndOfStreamException("Pipe closed before a complete frame was received.");
        }
        Log.Debug("Pipe received frame: {Length} bytes", length);
        return PipeJson.Deserialize(payload);
    }

    public async ValueTask DisposeAsync()
    {
        Log.Debug("Pipe disposed");
        // Frees the semaphore and closes the pipe; the connection cannot be used afterwards.
        this.writeLock.Dispose();
        await this.stream.DisposeAsync().ConfigureAwait(false);
    }

    private async Task<byte[]?> ReadExactAsync(int length, CancellationToken cancellationToken)
    {
        // For a 200,000-byte frame the buffer starts at 65,536 bytes and grows to 131,072 and then
        // to 200,000; a 4-byte prefix gets a 4-byte buffer.
        var buffer = new byte[Math.Min(length, InitialReadBufferSize)];
        var offset = 0;
        while (offset < length)
        {
            if (offset == buffer.Length)
            {
                // Each growth doubles the buffer but never goes past length, so the returned array
                // is exactly length bytes long.
                Array.Resize(ref buffer, (int)Math.Min(length, (long)buffer.Length * 2));
            }

            var read = await this.stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                // Zero bytes read means end of stream: before any byte it is a clean close,
                // otherwise the frame was cut off.
                return offset == 0 ? null : throw new EndOfStreamException("Pipe closed mid-frame.");
            }
            offset += read;
        }

        return buffer;
    }
}
