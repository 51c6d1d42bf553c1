using System.Buffers.Binary;
using System.Text.Json;

namespace Pelrenor.Contracts.Local;

/// <summary>
/// A framing, size or JSON fault on the local pipe. Code is one of protocol.invalid_frame,
/// protocol.frame_too_large or protocol.invalid_json.
/// </summary>
public sealed class LocalProtocolException : Exception
{
    public LocalProtocolException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// One frame is a 4-byte little-endian unsigned length followed by that many bytes of UTF-8 JSON
/// written with LocalJson.Options. A frame of 0 bytes or one cut short is invalid; one longer than
/// MaxFrameBytes is refused before its body is read, after which the stream is out of step and
/// must be closed.
/// </summary>
public sealed class LengthPrefixedJsonFrameCodec
{
    private const int PrefixBytes = 4;

    public LengthPrefixedJsonFrameCodec(int maxFrameBytes)
    {
        if (maxFrameBytes <= 0 || maxFrameBytes > LocalProtocol.MaxFrameBytes)
            throw new ArgumentOutOfRangeException(nameof(maxFrameBytes));
        MaxFrameBytes = maxFrameBytes;
    }

    public int MaxFrameBytes { get; }

    /// <summary>
    /// Prefix and body go out in one write, so two writers on one stream never interleave inside
    /// a frame. An oversized value is refused before anything is written.
    /// </summary>
    public async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(value, LocalJson.Options);
        if (json.Length > MaxFrameBytes)
            throw new LocalProtocolException(LocalContractErrorCodes.FrameTooLarge, $"Frame of {json.Length} bytes exceeds the limit of {MaxFrameBytes} bytes.");
        var frame = new byte[PrefixBytes + json.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)json.Length);
        json.CopyTo(frame, PrefixBytes);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the stream ends cleanly before a new frame begins. A JSON null or a body
    /// that does not deserialize to T is protocol.invalid_json.
    /// </summary>
    public async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken) where T : class
    {
        ArgumentNullException.ThrowIfNull(stream);
        var prefix = new byte[PrefixBytes];
        int read = await ReadFullyAsync(stream, prefix, cancellationToken).ConfigureAwait(false);
        if (read == 0) return null;
        if (read < PrefixBytes)
            throw new LocalProtocolException(LocalContractErrorCodes.InvalidFrame, "Stream ended inside a frame length.");
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        if (length == 0)
            throw new LocalProtocolException(LocalContractErrorCodes.InvalidFrame, "Frame is empty.");
        if (length > (uint)MaxFrameBytes)
            throw new LocalProtocolException(LocalContractErrorCodes.FrameTooLarge, $"Frame of {length} bytes exceeds the limit of {MaxFrameBytes} bytes.");
        var body = new byte[length];
        if (await ReadFullyAsync(stream, body, cancellationToken).ConfigureAwait(false) < body.Length)
            throw new LocalProtocolException(LocalContractErrorCodes.InvalidFrame, "Stream ended inside a frame body.");
        try
        {
            return JsonSerializer.Deserialize<T>(body, LocalJson.Options)
                ?? throw new LocalProtocolException(LocalContractErrorCodes.InvalidJson, "Frame holds a JSON null.");
        }
        catch (JsonException exception)
        {
            throw new LocalProtocolException(LocalContractErrorCodes.InvalidJson, "Frame is not valid JSON for its type.", exception);
        }
    }

    private static async Task<int> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            offset += read;
        }
        return offset;
    }
}
