// Part of the Azure Functions host stand-in (see Program.cs): the worker's gRPC stream and the
// HTTP calls forwarded to it.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using FunctionsHost.Rpc;
using Grpc.Core;

namespace FunctionsHost
{
    public class FunctionRpcService : FunctionRpc.FunctionRpcBase
    {
        private readonly WorkerChannel _worker;

        public FunctionRpcService(WorkerChannel worker)
        {
            _worker = worker;
        }

        public override async Task EventStream(IAsyncStreamReader<StreamingMessage> requestStream, IServerStreamWriter<StreamingMessage> responseStream, ServerCallContext context)
        {
            var writer = Task.Run(async () =>
            {
                await foreach (var message in _worker.Outgoing.Reader.ReadAllAsync(context.CancellationToken))
                {
                    await responseStream.WriteAsync(message);
                }
            });
            await foreach (var message in requestStream.ReadAllAsync(context.CancellationToken))
            {
                _worker.Receive(message);
            }
        }
    }

    public class WorkerChannel
    {
        private class Function
        {
            public string Id;
            public HashSet<string> Methods;
        }

        private readonly string _workerDir;
        private readonly ConcurrentDictionary<string, Function> _functions = new(StringComparer.OrdinalIgnoreCase);
        private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly HttpClient _client = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private string _httpUri;
        private int _loading;

        public Channel<StreamingMessage> Outgoing { get; } = Channel.CreateUnbounded<StreamingMessage>();

        public WorkerChannel(string workerDir)
        {
            _workerDir = workerDir;
        }

        private void Send(StreamingMessage message)
        {
            message.RequestId = Guid.NewGuid().ToString();
            Outgoing.Writer.TryWrite(message);
        }

        public void Receive(StreamingMessage message)
        {
            switch (message.ContentCase)
            {
                case StreamingMessage.ContentOneofCase.StartStream:
                    // HostVersion is fixed at 4.0.0 in this stub, whereas the Functions host
                    // reports its own version.
                    Send(new StreamingMessage { WorkerInitRequest = new WorkerInitRequest { HostVersion = "4.0.0", WorkerDirectory = _workerDir, FunctionAppDirectory = _workerDir } });
                    break;
                case StreamingMessage.ContentOneofCase.WorkerInitResponse:
                    Check("worker init", message.WorkerInitResponse.Result);
                    _httpUri = message.WorkerInitResponse.Capabilities["HttpUri"].TrimEnd('/');
                    Send(new StreamingMessage { FunctionsMetadataRequest = new FunctionsMetadataRequest { FunctionAppDirectory = _workerDir } });
                    break;
                case StreamingMessage.ContentOneofCase.FunctionMetadataResponse:
                    var metadata = message.FunctionMetadataResponse.FunctionMetadataResults;
                    _loading = metadata.Count;
                    foreach (var function in metadata)
                    {
                        if (string.IsNullOrEmpty(function.FunctionId))
                        {
                            function.FunctionId = Guid.NewGuid().ToString();
                        }
                        _functions[function.Name] = new Function { Id = function.FunctionId, Methods = HttpMethods(function) };
                        Send(new StreamingMessage { FunctionLoadRequest = new FunctionLoadRequest { FunctionId = function.FunctionId, Metadata = function } });
                    }
                    break;
                case StreamingMessage.ContentOneofCase.FunctionLoadResponse:
                    Check("function load", message.FunctionLoadResponse.Result);
                    if (Interlocked.Decrement(ref _loading) == 0)
                    {
                        _ready.TrySetResult();
                    }
                    break;
                case StreamingMessage.ContentOneofCase.InvocationResponse:
                    Check("invocation " + message.InvocationResponse.InvocationId, message.InvocationResponse.Result);
                    break;
                case StreamingMessage.ContentOneofCase.RpcLog:
                    var log = message.RpcLog;
                    // This stub only writes worker logs to the console, whereas the Functions host
                    // passes them to its own logging pipeline.
                    Console.WriteLine($"[{log.Level}] {log.Category}: {log.Message}{(log.Exception == null ? "" : " " + log.Exception.Message)}");
                    break;
            }
        }

        private static void Check(string what, StatusResult result)
        {
            if (result != null && result.Status != StatusResult.Types.Status.Success)
            {
                Console.WriteLine($"{what}: {result.Status} {result.Exception?.Message}");
            }
        }

        /// <summary>
        /// The methods the function's HTTP trigger allows; null when it allows every method, or
        /// when it has no HTTP trigger.
        /// </summary>
        private static HashSet<string> HttpMethods(RpcFunctionMetadata function)
        {
            foreach (string raw in function.RawBindings)
            {
                var binding = JsonDocument.Parse(raw).RootElement;
                if (binding.TryGetProperty("type", out var type) && type.GetString().Equals("httpTrigger", StringComparison.OrdinalIgnoreCase))
                {
                    if (!binding.TryGetProperty("methods", out var methods) || methods.ValueKind != JsonValueKind.Array)
                    {
                        return null;
                    }
                    return methods.EnumerateArray().Select(m => m.GetString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
            }
            return new HashSet<string>();
        }

        public async Task ForwardAsync(HttpContext context, string name)
        {
            await _ready.Task.WaitAsync(context.RequestAborted);
            if (!_functions.TryGetValue(name, out var function) || (function.Methods != null && !function.Methods.Contains(context.Request.Method)))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            string invocationId = Guid.NewGuid().ToString();
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), _httpUri + context.Request.Path + context.Request.QueryString);
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body, context.RequestAborted);
            if (body.Length > 0)
            {
                request.Content = new ByteArrayContent(body.ToArray());
            }
            foreach (var header in context.Request.Headers)
            {
                if (header.Key is "Host" or "Transfer-Encoding" or "Content-Length")
                {
                    continue;
                }
                if (!request.Headers.TryAddWithoutValidation(header.Key, (IEnumerable<string>)header.Value))
                {
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, (IEnumerable<string>)header.Value);
                }
            }
            request.Headers.Add("x-ms-invocation-id", invocationId);

            Send(new StreamingMessage { InvocationRequest = new InvocationRequest { InvocationId = invocationId, FunctionId = function.Id, TraceContext = new RpcTraceContext() } });
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);

            context.Response.StatusCode = (int)response.StatusCode;
            foreach (var header in response.Headers.Concat(response.Content.Headers))
            {
                if (header.Key != "Transfer-Encoding")
                {
                    context.Response.Headers[header.Key] = header.Value.ToArray();
                }
            }
            await using var stream = await response.Content.ReadAsStreamAsync(context.RequestAborted);
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, context.RequestAborted)) > 0)
            {
                await context.Response.Body.WriteAsync(buffer.AsMemory(0, read), context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
            }
        }
    }
}
