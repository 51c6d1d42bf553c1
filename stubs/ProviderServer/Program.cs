// Stand-in for the translation provider HTTP services (see ProviderStandIn.cs). Start it, then run
// the translation worker (or the local host that starts it) with
// PELRENOR_DEV_PROVIDER_ORIGIN=http://127.0.0.1:<port>.
// Usage: dotnet run --project stubs/ProviderServer -- --port <port> --api-key <key>
//        [--baidu-api-key <key> --baidu-secret-key <secret>]
using Pelrenor.Stubs.ProviderServer;

var options = new Dictionary<string, string>(StringComparer.Ordinal);
for (var index = 0; index + 1 < args.Length; index += 2)
{
    options[args[index]] = args[index + 1];
}

if (args.Length % 2 != 0 ||
    options.Keys.Any(key => key is not ("--port" or "--api-key" or "--baidu-api-key" or "--baidu-secret-key")) ||
    !options.TryGetValue("--port", out var portText) || !int.TryParse(portText, out var port) || port is < 1 or > 65535 ||
    !options.TryGetValue("--api-key", out var apiKey) ||
    options.ContainsKey("--baidu-api-key") != options.ContainsKey("--baidu-secret-key"))
{
    Console.Error.WriteLine("usage: ProviderServer --port <port> --api-key <key> [--baidu-api-key <key> --baidu-secret-key <secret>]");
    return 2;
}

// Without Baidu keys, the chat key serves as both Baidu keys.
using var server = new ProviderStandIn(
    port,
    apiKey,
    options.GetValueOrDefault("--baidu-api-key", apiKey),
    options.GetValueOrDefault("--baidu-secret-key", apiKey))
{
    Log = Console.WriteLine,
};
Console.WriteLine($"Provider stand-in listening on {server.Origin} (Ctrl+C to stop)");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
return 0;
