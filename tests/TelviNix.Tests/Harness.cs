/*
 * Shared helpers for the tests: they start the service's state once, build requests, read replies,
 * and set up modules and machines. Start runs Init.SetupLogging and Init.Go behind a lock and a
 * flag, using an in-memory configuration that points MasterAppCache at a temp folder and the
 * connection endpoint at localhost:7443. Request calls Start itself, so any test that builds a
 * request gets an initialised service. Request backs both the request and response bodies with
 * MemoryStreams, which Text and Written read back. The assembly attribute turns off parallel runs,
 * because tests share static caches and database tables.
 */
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
        /// <summary>
        /// Read and written only under _lock, so Init.Go runs at most once per test process even
        /// when tests start together.
        /// </summary>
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
                // Set before Init.Go. The RequestCancel test sends this same value as
                // ConnectionInstance.
                GARNODEXData.GARNODEXGlobals.gGARNODEXConnsEndpoints = "localhost:7443";
                var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["CONFIGKEY"] = "test",
                    ["MasterAppCache"] = MasterAppCache,
                }).Build();
                Init.Go(configuration);
                // Set only after Init.Go returns, so if it throws, the next Start tries again.
                _started = true;
            }
        }

        /// <summary>
        /// The repository's root, the folder that holds start.sh.
        /// </summary>
        public static string RepoRoot()
        {
            // Walks up from the test binaries' folder. If no ancestor holds start.sh,
            // GetDirectoryName eventually returns null and Path.Combine throws.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "start.sh")))
            {
                root = Path.GetDirectoryName(root);
            }
            return root;
        }

        /// <summary>
        /// Starts a program, gathering what it prints into output.
        /// </summary>
        public static System.Diagnostics.Process Launch(System.Diagnostics.ProcessStartInfo info, StringBuilder output)
        {
            var process = System.Diagnostics.Process.Start(info);
            // Both streams feed one StringBuilder from separate threads, so the lock serialises
            // the appends; anything reading output while the process runs must lock it the same
            // way. At end of stream, e.Data is null and AppendLine adds a bare newline.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            // Handlers are attached before reading begins so no early line is lost.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Returns the request of a new DefaultHttpContext. The query must start with '?', because
        /// QueryString rejects a non-empty value without it.
        /// </summary>
        public static HttpRequest Request(string method, string body = "", string query = "")
        {
            Start();
            var context = new DefaultHttpContext();
            context.Request.Method = method;
            context.Request.QueryString = new QueryString(query);
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            // A MemoryStream response body lets Written read back what a streaming function wrote.
            context.Response.Body = new MemoryStream();
            return context.Request;
        }

        public static string Text(IActionResult result)
        {
            // Fails the test unless the result is an OkObjectResult, then casts its value to
            // string.
            return (string)Assert.IsType<OkObjectResult>(result).Value;
        }

        /// <summary>
        /// What a function wrote straight to the response.
        /// </summary>
        public static string Written(HttpRequest req)
        {
            // The cast holds only for requests built by Request, which set a MemoryStream response
            // body.
            var body = (MemoryStream)req.HttpContext.Response.Body;
            return Encoding.UTF8.GetString(body.ToArray());
        }

        /// <summary>
        /// Opens a new connection for each call. Returns the first column of the first row: null
        /// when there are no rows, DBNull for a SQL NULL.
        /// </summary>
        public static object Scalar(string sql, params (string Name, object Value)[] parameters)
        {
            using var conn = new System.Data.SqlClient.SqlConnection(GARNODEXDataLayer.ConnString);
            conn.Open();
            var cmd = new System.Data.SqlClient.SqlCommand(sql, conn);
            foreach (var (name, value) in parameters)
            {
                cmd.Parameters.AddWithValue(name, value);
            }
            return cmd.ExecuteScalar();
        }

        public static string NewModule()
        {
            // "mod" plus 10 hex characters of a new GUID, e.g. mod3f2a9c01be, keeps names unique
            // across runs. The row stores the name with the .e.1 suffix.
            string module = "mod" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Scalar("INSERT INTO RegisteredModules (ModuleBinaryFileName) VALUES (@name)", ("@name", module + ".e.1"));
            return module;
        }

        public static GARNODEXData.cRegistration_S NewPc(string module = null, string json = null)
        {
            // A random machine name keeps each registration distinct. With a module, the PC lists
            // it once under the upper-cased <MODULE>.E.1 group, with an average execution time of
            // 1.5 and the optional JSON blob.
            return new GARNODEXData.cRegistration_S
            {
                MachineName = "pc-" + Guid.NewGuid().ToString("N").Substring(0, 10), ClientPid = 4321, PhysicalRam = 16_000_000_000,
                ProcessorArch = "x64", ProcessorCount = 8, ProcessorID = "BFEBFBFF000906EA", ClientVersion = "2.1.0.2025-03-01",
                OSVer = "Windows 11", IPHostname = "host", IPAddresses = new[] { "10.1.2.3" }, Timezone = "UTC", SystemCalcCapability = 50000,
                OnACPower = true, RegClientTimeStamp = DateTime.UtcNow, CurrentMachineTime = DateTime.Now,
                ModulesInfo = module == null ? new List<GARNODEXData.cModule>() : new List<GARNODEXData.cModule>
                {
                    new GARNODEXData.cModule { ModuleGroupName = module.ToUpper() + ".E.1", AvModuleExecutionTime = 1.5, JsonBlob = json, JsonValidationParam = 1 }
                }
            };
        }

        public static async Task<GARNODEXData.cRegistration_R> Register(GARNODEXData.cRegistration_S pc)
        {
            // Text fails the test unless ClientReg answers with an OkObjectResult.
            string reply = Text(await ClientReg.Run(Request("POST", Newtonsoft.Json.JsonConvert.SerializeObject(pc)), null));
            return Newtonsoft.Json.JsonConvert.DeserializeObject<GARNODEXData.cRegistration_R>(reply);
        }

        /// <summary>
        /// Connects a registered PC the way its connection server does.
        /// </summary>
        public static void Connect(int id)
        {
            // Marks machine id as WebSocket-connected from a fixed address with pid 4321 through
            // the data layer, with no real socket, then closes the data layer.
            var db = new GARNODEXDataLayer();
            db.UpdateMachineWSConnection(id, "127.0.0.1:50000", 4321);
            db.Close();
        }
    }
}
