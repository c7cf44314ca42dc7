// Stand-in for the Azure Functions host, which cannot be installed here. It does the host's part
// for HTTP-triggered functions of a .NET isolated worker and no more: it launches the worker with
// the arguments and environment the real host gives it (plus the arguments after "--"), serves
// the host side of the worker's gRPC stream (handshake, function metadata and loading,
// invocations, logs), and serves http://127.0.0.1:<port>/api/<FunctionName>, forwarding each call
// to the worker's own HTTP listener and relaying its answer as it streams. It stops with the
// worker, with the worker's exit code, and stops the worker when it stops.
//
// Usage: FunctionsHost --worker-dir <worker build folder> [--port 7071] [-- <worker arguments>]
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FunctionsHost;
using Microsoft.AspNetCore.Server.Kestrel.Core;

int dash = Array.IndexOf(args, "--");
string[] own = dash < 0 ? args : args[..dash];
string[] workerArgs = dash < 0 ? Array.Empty<string>() : args[(dash + 1)..];
string Option(string name, string fallback)
{
    int i = Array.IndexOf(own, name);
    return i >= 0 && i + 1 < own.Length ? own[i + 1] : fallback;
}
int port = int.Parse(Option("--port", "7071"));
string workerDir = Path.GetFullPath(Option("--worker-dir", "."));

var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
int grpcPort = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = null;
    // gRPC needs its own HTTP/2-only cleartext listener.
    kestrel.Listen(IPAddress.Loopback, grpcPort, o => o.Protocols = HttpProtocols.Http2);
    kestrel.Listen(IPAddress.Loopback, port, o => o.Protocols = HttpProtocols.Http1);
});
builder.Services.AddGrpc(o => o.MaxReceiveMessageSize = null);
var worker = new WorkerChannel(workerDir);
builder.Services.AddSingleton(worker);

var app = builder.Build();
app.MapGrpcService<FunctionRpcService>();
app.Map("/api/{name}", (HttpContext context, string name) => worker.ForwardAsync(context, name));

await app.StartAsync();

var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(workerDir, "worker.config.json"))).RootElement.GetProperty("description");
var start = new ProcessStartInfo(config.GetProperty("defaultExecutablePath").GetString()) { WorkingDirectory = workerDir };
start.ArgumentList.Add(Path.Combine(workerDir, config.GetProperty("defaultWorkerPath").GetString()));
foreach (string arg in new[] { "--functions-uri", $"http://127.0.0.1:{grpcPort}/", "--functions-worker-id", Guid.NewGuid().ToString(),
    "--functions-request-id", Guid.NewGuid().ToString(), "--functions-grpc-max-message-length", "2147483647" }.Concat(workerArgs))
{
    start.ArgumentList.Add(arg);
}
start.Environment["FUNCTIONS_APPLICATION_DIRECTORY"] = workerDir;
start.Environment["FUNCTIONS_WORKER_DIRECTORY"] = workerDir;
using var process = Process.Start(start);
process.Exited += (_, _) =>
{
    Environment.ExitCode = process.ExitCode;
    app.Lifetime.StopApplication();
};
process.EnableRaisingEvents = true;
app.Lifetime.ApplicationStopping.Register(() =>
{
    // The worker's open stream would otherwise hold the shutdown.
    if (!process.HasExited)
    {
        process.Kill(entireProcessTree: true);
    }
});
Console.WriteLine($"Functions host stand-in: http://127.0.0.1:{port}/api/<FunctionName>, worker pid {process.Id}");

await app.WaitForShutdownAsync();
