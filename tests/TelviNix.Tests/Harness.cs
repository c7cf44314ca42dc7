using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using TelviNix;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelviNix.Tests
{
    /// <summary>
    /// Starts the service's shared state once, as Program does, and builds requests the way the
    /// worker hands them to a function.
    /// </summary>
    public static class Harness
    {
        private static readonly object _lock = new object();
        private static bool _started;
        public static readonly string MasterAppCache = Path.Combine(Path.GetTempPath(), "telvinix-tests-apps");

        public static void Start()
        {
            lock (_lock)
            {
                if (_started)
                {
                    return;
                }
                Init.SetupLogging();
                GARNODEXData.GARNODEXGlobals.gGARNODEXConnsEndpoints = "localhost:7443";
                var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["CONFIGKEY"] = "test",
                    ["MasterAppCache"] = MasterAppCache,
                }).Build();
                Init.Go(configuration);
                _started = true;
            }
        }

        public static HttpRequest Request(string method, string body = "", string query = "")
        {
            Start();
            var context = new DefaultHttpContext();
            context.Request.Method = method;
            context.Request.QueryString = new QueryString(query);
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            context.Response.Body = new MemoryStream();
            return context.Request;
        }

        public static string Text(IActionResult result)
        {
            return (string)Assert.IsType<OkObjectResult>(result).Value;
        }
    }
}
