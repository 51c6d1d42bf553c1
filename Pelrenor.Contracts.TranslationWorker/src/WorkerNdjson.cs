/*
 * Frames worker messages as newline-delimited JSON over a stream. WorkerNdjsonWriter serializes
 * one message, rejects an empty or oversize payload, then writes it followed by a single \n and
 * flushes. WorkerNdjsonReader gathers bytes up to each \n and returns one line at a time, ready
 * for WorkerJson to parse. Both sides enforce WorkerProtocol.MaxLineBytes. WorkerCredentialNames
 * maps provider ids to credential key names.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace Pelrenor.Contracts.TranslationWorker;

/// <summary>
/// Bytes that followed a returned line's newline stay in _buffer at _offset/_count and are served
/// first on the next call. One reader therefore belongs to one stream, and its calls must run one
/// at a time.
/// </summary>
public sealed class WorkerNdjsonReader
{
    private readonly byte[] _buffer = new byte[16 * 1024];
    private int _offset;
    private int _count;

    public async Task<byte[]?> ReadLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var writer = new ArrayBufferWriter<byte>();
        while (true)
        {
            var newline = FindNewline();
            if (newline >= 0)
            {
                Append(writer, _buffer.AsSpan(_offset, newline - _offset));
                // Example: with "ab\ncd" buffered at _offset 0 and _count 5, the newline is at 2.
                // "ab" is appended, _count drops by 3 to 2, and _offset moves to 3, leaving "cd"
                // for the next line.
                _count -= newline - _offset + 1;
                _offset = newline + 1;
                return FinishLine(writer);
            }

            if (_count > 0)
            {
                // With no newline yet, the whole remainder moves into the writer so the read below
                // can refill the buffer from index 0.
                Append(writer, _buffer.AsSpan(_offset, _count));
                _offset = 0;
                _count = 0;
            }

            var read = await stream.ReadAsync(_buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            // End of stream is clean only between lines; leftover bytes with no closing newline
            // are an error, not a final line.
            if (read == 0)
            {
                if (writer.WrittenCount == 0)
                {
                    return null;
                }

                throw new WorkerProtocolException("Worker NDJSON stream ended with a truncated line.");
            }

            _offset = 0;
            _count = read;
        }
    }

    private int FindNewline()
    {
        var index = _buffer.AsSpan(_offset, _count).IndexOf((byte)'\n');
        // Returns an absolute buffer index rather than one relative to _offset, which the slicing
        // in ReadLineAsync relies on.
        return index >= 0 ? _offset + index : -1;
    }

    private static void Append(ArrayBufferWriter<byte> writer, ReadOnlySpan<byte> value)
    {
        // The limit counts bytes before a trailing \r is stripped, so a line of exactly
        // MaxLineBytes followed by \r\n is rejected.
        if (writer.WrittenCount + value.Length > WorkerProtocol.MaxLineBytes)
        {
            throw new WorkerProtocolException("Worker NDJSON line exceeded the maximum size.");
        }

        writer.Write(value);
    }

    private static byte[] FinishLine(ArrayBufferWriter<byte> writer)
    {
        var span = writer.WrittenSpan;
        // One trailing \r is removed so CRLF lines are accepted; a line that is empty or holds
        // only \r is rejected.
        if (span.Length > 0 && span[^1] == (byte)'\r')
        {
            span = span[..^1];
        }

        if (span.Length == 0)
        {
            throw new WorkerProtocolException("Worker NDJSON line cannot be empty.");
        }

        return span.ToArray();
    }
}

public static class WorkerNdjsonWriter
{
    public static async Task WriteAsync<T>(
        Stream stream,
        T value,
        bool clearSerializedBuffer,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var payload = WorkerJson.SerializeToUtf8Bytes(value);
        try
        {
            // The serializer's compact output holds no raw newline, so the \n written next is the
            // line's only break. The size check runs before any byte reaches the stream.
            if (payload.Length == 0 || payload.Length > WorkerProtocol.MaxLineBytes)
            {
                throw new WorkerProtocolException("Worker NDJSON output exceeded the maximum size.");
            }

            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when a write or flush throws.
            if (clearSerializedBuffer)
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
    }
}

public static class WorkerCredentialNames
{
    private static readonly IReadOnlyList<string> DeepSeekCredentials = Array.AsReadOnly(["deepseek.api_key"]);
    private static readonly IReadOnlyList<string> ComposiaCredentials = Array.AsReadOnly(["composia.api_key"]);
    private static readonly IReadOnlyList<string> BaiduCredentials = Array.AsReadOnly([
        "baidu.api_key",
        "baidu.secret_key",
    ]);

    public const string DeepSeekApiKey = "deepseek.api_key";
    public const string ComposiaApiKey = "composia.api_key";
    public const string BaiduApiKey = "baidu.api_key";
    public const string BaiduSecretKey = "baidu.secret_key";

    /// <summary>
    /// Matching is exact and ordinal. Any id without an entry, including WorkerProviderIds.Fixture,
    /// gets an empty list rather than null, and the returned lists are shared read-only wrappers.
    /// </summary>
    public static IReadOnlyList<string> ForProvider(string providerId)
    {
        return providerId switch
        {
            "deepseek" => DeepSeekCredentials,
            "composia_codex" => ComposiaCredentials,
            "baidu" => BaiduCredentials,
            _ => Array.Empty<string>(),
        };
    }
}
