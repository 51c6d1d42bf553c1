// Stand-in for the remote stable update-policy server that StableUpdatePolicyService
// (Pelrenor.Core.Updates) fetches from; the real server's address is not in the code.
// Serves one policy file on 127.0.0.1 for GET on any path; the file is read on every request,
// so editing it changes the next answer. Point the plug-in at it with
// PELRENOR_UPDATE_POLICY_URL=http://127.0.0.1:<port>/stable/Pelrenor-AutoCAD.json
// Usage: dotnet run --project stubs/UpdatePolicyServer -- <policy.json> [port]
using System.Net;

if (args.Length is < 1 or > 2 || (args.Length == 2 && !int.TryParse(args[1], out _)))
{
    Console.Error.WriteLine("usage: UpdatePolicyServer <policy.json> [port]");
    return 2;
}

var policyPath = Path.GetFullPath(args[0]);
var port = args.Length == 2 ? int.Parse(args[1]) : 8765;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Serving {policyPath} at http://127.0.0.1:{port}/ (Ctrl+C to stop)");
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };

while (listener.IsListening)
{
    HttpListenerContext context;
    try
    {
        context = await listener.GetContextAsync();
    }
    catch (Exception) when (!listener.IsListening)
    {
        break;
    }

    var response = context.Response;
    int status;
    byte[] body;
    if (context.Request.HttpMethod != "GET")
    {
        status = 405;
        body = [];
    }
    else if (!File.Exists(policyPath))
    {
        status = 404;
        body = [];
    }
    else
    {
        status = 200;
        body = File.ReadAllBytes(policyPath);
        response.ContentType = "application/json; charset=utf-8";
    }

    response.StatusCode = status;
    response.ContentLength64 = body.Length;
    await response.OutputStream.WriteAsync(body);
    response.Close();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.RawUrl} -> {status}");
}

return 0;
