using System.Diagnostics;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TelviNix.Tests
{
    /// <summary>
    /// Runs the connection-server stand-in on https://localhost:7443, and answers its
    /// xDroppedConn posts through the function's own Run.
    /// </summary>
    public sealed class ConnsFixture : IDisposable
    {
        private const int TelviNixPort = 7190;
        private readonly Process _conns;
        private readonly HttpListener _listener = new HttpListener();
        private readonly StringBuilder _output = new StringBuilder();

        public ConnsFixture()
        {
            Harness.Start();
            string root = Harness.RepoRoot();
            Run(root, "bash", "stubs/GARNODEXConns/setup-cert.sh");
            Run(root, "dotnet", "build -v q -nologo -c Release stubs/GARNODEXConns");

            _listener.Prefixes.Add($"http://127.0.0.1:{TelviNixPort}/");
            _listener.Start();
            _ = Task.Run(ServeDroppedConnAsync);

            var info = new ProcessStartInfo("dotnet", $"stubs/GARNODEXConns/bin/Release/net10.0/GARNODEXConns.dll --port 7443 --telvinix http://127.0.0.1:{TelviNixPort}")
            {
                WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true
            };
            _conns = Harness.Launch(info, _output);
            Assert.True(WaitFor("GARNODEXConns stand-in on"), Output);
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public bool WaitFor(string text, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !Output.Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            return Output.Contains(text);
        }

        private static void Run(string root, string file, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = root });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        private async Task ServeDroppedConnAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext call;
                try
                {
                    call = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var context = new DefaultHttpContext();
                context.Request.Method = call.Request.HttpMethod;
                context.Request.Body = call.Request.InputStream;
                var result = call.Request.Url.AbsolutePath == "/api/xDroppedConn" ? await DroppedConn.Run(context.Request, null) : new NotFoundResult();
                call.Response.StatusCode = result is OkObjectResult ? 200 : 404;
                byte[] body = Encoding.UTF8.GetBytes((result as OkObjectResult)?.Value as string ?? "");
                await call.Response.OutputStream.WriteAsync(body);
                call.Response.Close();
            }
        }

        public void Dispose()
        {
            _conns.Kill(entireProcessTree: true);
            _conns.Dispose();
            _listener.Close();
        }
    }
}
