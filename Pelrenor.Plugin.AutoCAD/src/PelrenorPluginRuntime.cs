/*
 * Holds the plugin's one shared pipe connection to the sidecar and the calls that run over it.
 * ConnectAsync drops any earlier connection and opens a new one on the local machine. It then
 * sends a handshake request naming the plugin and its capabilities, and returns the first envelope
 * read back. After that, SendAndReceiveAsync pairs each request with the next frame read, and
 * ReceiveAsync reads a frame without sending anything. Both throw if no connection is held or if
 * the pipe closes before a frame arrives, and DisconnectAsync disposes the connection and clears
 * it.
 */
using Serilog;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Sidecar.Infrastructure;

namespace Pelrenor.Plugin.AutoCAD;

public sealed class PelrenorPluginRuntime
{
    private static readonly ILogger Log = Serilog.Log.ForContext<PelrenorPluginRuntime>();
    /// <summary>
    /// Null means not connected. ConnectAsync stores it before the handshake, so a failed handshake
    /// leaves it set until the next connect or disconnect.
    /// </summary>
    private PelrenorPipeConnection? connection;

    static PelrenorPluginRuntime()
    {
        Instance = new PelrenorPluginRuntime();
    }

    public static PelrenorPluginRuntime Instance { get; }

    /// <summary>
    /// Only reports whether a connection object is held; it does not check whether the sidecar end
    /// is still open.
    /// </summary>
    public bool IsConnected => connection is not null;

    public string? LastSessionId { get; set; }

    public async Task<PipeEnvelope> ConnectAsync(string pipeName, CancellationToken cancellationToken)
    {
        Log.Information("Connecting to pipe {PipeName}", pipeName);
        // Disposing first means a repeated connect replaces the old pipe instead of leaving it
        // open.
        await DisconnectAsync().ConfigureAwait(false);
        connection = await PelrenorPipeConnection.ConnectAsync(pipeName, ".", cancellationToken).ConfigureAwait(false);
        var handshake = PipeEnvelopeFactory.CreateRequest(
            command: "handshake",
            source: PipeSource.Plugin,
            payload: new
            {
                plugin = new
                {
                    name = "Pelrenor AutoCAD Plugin",
                    version = "0.1.0",
                    host = "autocad",
                    host_version = "2026",
                },
                capabilities = new[]
                {
                    "extract.dbtext",
                    "extract.mtext",
                    "extract.block_attribute",
                    "writeback.clone_to_layer",
                },
            },
            requestId: $"req_plugin_handshake_{Guid.NewGuid():N}");
        await connection.SendAsync(handshake, cancellationToken).ConfigureAwait(false);
        // The first frame read after the handshake is taken as its result and returned to the
        // caller without inspection.
        var result = await connection.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        if (result is null)
        {
            throw new InvalidOperationException("Sidecar closed the pipe before handshake_result.");
        }

        Log.Information("Connected and handshake complete");
        return result;
    }

    public async Task<PipeEnvelope> SendAndReceiveAsync(PipeEnvelope envelope, CancellationToken cancellationToken)
    {
        Log.Debug("Sending {Command} request_id={RequestId}", envelope.Command, envelope.RequestId);
        if (connection is null)
        {
            Log.Warning("SendAndReceiveAsync called but pipe is not connected");
            throw new InvalidOperationException("Pelrenor pipe is not connected. Run TW_CONNECT first.");
        }
        await connection.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
        // Whatever frame arrives next is returned as the response; its request id is not compared
        // with the one sent.
        var received = await connection.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        return received ?? throw new InvalidOperationException("Sidecar closed the pipe before a response was received.");
    }

    public async Task<PipeEnvelope> ReceiveAsync(CancellationToken cancellationToken)
    {
        Log.Debug("Waiting for async message");
        if (connection is null)
        {
            Log.Warning("ReceiveAsync called but pipe is not connected");
            throw new InvalidOperationException("Pelrenor pipe is not connected. Run TW_CONNECT first.");
        }
        var received = await connection.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        return received ?? throw new InvalidOperationException("Sidecar closed the pipe before a message was received.");
    }

    public async Task DisconnectAsync()
    {
        if (connection is null)
        {
            return;
        }

        Log.Information("Disconnecting from pipe");
        await connection.DisposeAsync().ConfigureAwait(false);
        // Cleared after disposal, so a second call returns at once.
        connection = null;
    }
}
