/*
 * End-to-end tests for DoWork, AsyncRequestCompletion and RequestCancel. Each test drives a
 * function with a hand-built HttpRequest and reads what the function wrote to the response.
 * ConnectedPcWithModule builds a full candidate: a registered module with a file in the master app
 * cache, a registered PC listing that module, and an open WebSocket to the connection server. It
 * then polls until the database marks the PC connected and refreshes the cache. Call serializes a
 * request, runs DoWork and splits the written body into newline-delimited CallGARNODEX_R records.
 * The shared ConnsFixture exposes what the connection server printed, and tests wait on that text
 * to see what reached it.
 */
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using GARNODEXData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace TelviNix.Tests
{
    /// <summary>
    /// DoWork and RequestCancel end to end, through the connection-server stand-in; a PC counts as
    /// connected once its WebSocket to the stand-in is open.
    /// </summary>
    public class DoWorkTests : IClassFixture<ConnsFixture>
    {
        /// <summary>
        /// Shared by every test in the class. Its Output and WaitFor show what the connection
        /// server printed, and Output doubles as the failure message.
        /// </summary>
        private readonly ConnsFixture _conns;

        /// <summary>
        /// xUnit builds a new instance for each test, so the reset below runs before every test,
        /// not once per class.
        /// </summary>
        public DoWorkTests(ConnsFixture conns)
        {
            _conns = conns;
            // Only the PCs a test connects are candidates.
            Harness.Scalar("UPDATE Machines SET WSConnected = 0");
        }

        /// <summary>
        /// Everything ConnectedPcWithModule creates for one PC: the module name, the registration
        /// sent, the server's reply (ID, UniqueID, socket endpoint) and the open socket that keeps
        /// it connected.
        /// </summary>
        private class Pc
        {
            public string Module;
            public cRegistration_S Registration;
            public cRegistration_R Reply;
            public ClientWebSocket Socket;
        }

        private static async Task<Pc> ConnectedPcWithModule()
        {
            var pc = new Pc { Module = Harness.NewModule() };
            // A two-byte file named <module>.e.1.zip, matching the .e.1 binary name that NewModule
            // registered in the database.
            File.WriteAllBytes(Path.Combine(GARNODEXGlobals.gMasterAppCache, pc.Module + ".e.1.zip"), new byte[] { 80, 75 });
            pc.Registration = Harness.NewPc(pc.Module);
            pc.Reply = await Harness.Register(pc.Registration);
            pc.Socket = new ClientWebSocket();
            // The query carries the ID and UniqueID from the registration reply, and pid 4321 to
            // match ClientPid in NewPc. UniqueID is escaped because it goes inside the query
            // string.
            await pc.Socket.ConnectAsync(new Uri($"wss://{pc.Reply.SocketEndpoint}/?ID={pc.Reply.ID}&UniqueID={Uri.EscapeDataString(pc.Reply.UniqueID)}&pid=4321"), CancellationToken.None);
            // Polls up to 100 times at 100 ms, about ten seconds, until WSConnected is set for
            // this machine. On timeout the loop just ends, and the later asserts report the
            // failure.
            for (int i = 0; i < 100 && !(bool)Harness.Scalar("SELECT WSConnected FROM Machines WHERE Id = @id", ("@id", pc.Reply.ID)); i++)
            {
                await Task.Delay(100);
            }
            // Runs the ExecTimes query after the connection, before any call looks for candidates.
            await RefreshCache();
            return pc;
        }

        /// <summary>
        /// A CliQry ExecTimes query whose reply is discarded; the tests use it to refresh the
        /// cache.
        /// </summary>
        private static Task RefreshCache() => CliQry.Run(Harness.Request("GET", "", "?ExecTimes=true"), null);

        /// <summary>
        /// Runs DoWork and returns its IActionResult together with each non-empty line of the
        /// written body, parsed as a CallGARNODEX_R.
        /// </summary>
        private static async Task<(IActionResult Result, List<CallGARNODEX_R> Lines)> Call(CallGARNODEX_S call)
        {
            HttpRequest req = Harness.Request("POST", JsonConvert.SerializeObject(call));
            var result = await DoWork.RunAsync(req, null, CancellationToken.None);
            // RemoveEmptyEntries drops the empty piece after the final newline, so each element is
            // one JSON record.
            var lines = Harness.Written(req).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JsonConvert.DeserializeObject<CallGARNODEX_R>).ToList();
            return (result, lines);
        }

        /// <summary>
        /// Module plus Version "1" lines up with the &lt;module&gt;.e.1 names used for the zip file
        /// and database row. The alpha and beta parameters reappear in the PC's output.
        /// </summary>
        private static CallGARNODEX_S CallOf(string module, ExecutionHints hints = ExecutionHints.None) =>
            new CallGARNODEX_S { Module = module, Version = "1", Hints = hints, CmdLineParms = new[] { "alpha", "beta" }, ClientTimeStamp = DateTime.UtcNow };

        [Fact]
        public async Task DoWork_streams_the_PCs_answer_and_the_reports_show_the_call()
        {
            var pc = await ConnectedPcWithModule();
            var report = DatabaseJobsTests.Report(pc.Reply.UniqueID, pc.Registration.MachineName, pc.Module);
            // Posts a periodic report for this PC and refreshes the cache before the call, so the
            // reports checked afterwards have runtime data.
            Assert.Contains("\"OK\"", Harness.Text(await PeriodicUpdate.Run(Harness.Request("POST", JsonConvert.SerializeObject(report)), null)));
            await RefreshCache();

            var (result, lines) = await Call(CallOf(pc.Module));

            // DoWork writes its answer straight to the response, so the returned result is empty.
            // Two lines are expected: an interim one, then a final one with EndOfResponse set.
            Assert.IsType<EmptyResult>(result);
            Assert.Equal(2, lines.Count);
            Assert.False(lines[0].EndOfResponse);
            Assert.True(lines[1].EndOfResponse);
            // The expected output is the upper-cased module group with version, the parameters
            // joined by a space, and the PC's UniqueID.
            Assert.Equal($"{pc.Module}.E.1(alpha beta) ran on {pc.Reply.UniqueID}\n", lines[1].Output);
            Assert.Equal(pc.Reply.UniqueID, lines[1].UniqueID);

            string ht = Harness.Text(await HTQuery.Run(Harness.Request("GET"), null));
            // HTQuery lists the PC in its UniqueIDAndPid form followed by an asterisk.
            Assert.Contains(DoWork.UniqueIDAndPid(pc.Reply.UniqueID) + "*", ht);
            string candidates = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?Candidates=true"), null));
            // The Candidates report shows only the first 15 characters of the UniqueID.
            Assert.Contains(pc.Reply.UniqueID.Substring(0, 15) + "; Calc:61000; ExecTm:9.25\n", candidates);
            string tuning = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?AlgTuning=true"), null));
            Assert.Contains(pc.Reply.UniqueID + "Proc: 8 61000 33.5", tuning);
            string tracking = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?AppTrack=true"), null));
            // AppTrack must show at least one received request and one call of this module that
            // ended OK.
            Assert.Matches(@"ReqReceived:[1-9]", tracking);
            Assert.Contains($"{pc.Module}.e.1; Calls:1; OK:1;", tracking);
        }

        [Fact]
        public async Task DoWork_answers_404_without_a_module_a_PC_or_the_forced_client()
        {
            // Three 404 paths in turn: an unknown module, a DbgForceClient that names no PC, and a
            // registered module with no connected PC, since the constructor cleared WSConnected.
            var unregistered = await Call(CallOf("nosuchmodule"));
            Assert.Equal("Requested module not registered", Assert.IsType<NotFoundObjectResult>(unregistered.Result).Value);

            string module = Harness.NewModule();
            File.WriteAllBytes(Path.Combine(GARNODEXGlobals.gMasterAppCache, module + ".e.1.zip"), new byte[] { 80, 75 });
            var forced = CallOf(module);
            forced.DbgForceClient = "no-such-pc";
            Assert.Equal("NOT FOUND: Forced client not found", Assert.IsType<NotFoundObjectResult>((await Call(forced)).Result).Value);

            await RefreshCache();
            Assert.Equal("No PCs available", Assert.IsType<NotFoundObjectResult>((await Call(CallOf(module))).Result).Value);
            string tracking = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?AppTrack=true"), null));
            // The failed send appears on the module's own AppTrack line as SendError:1; (?m) lets
            // ^ match at that line's start.
            Assert.Matches($@"(?m)^{module}\.e\.1; [^\n]*; SendError:1\(", tracking);
        }

        [Fact]
        public async Task DoWork_gathers_chunks_and_runs_them_on_the_last()
        {
            var pc = await ConnectedPcWithModule();
            // The first chunk has RequestChunk without LastChunk. It gets a single reply carrying
            // a new ChunkGroupId, and the connection server must not yet print an Invoke line for
            // the module.
            var first = CallOf(pc.Module, ExecutionHints.RequestChunk);
            first.ChunkNumber = 1;
            var (_, firstLines) = await Call(first);
            string group = Assert.Single(firstLines).ChunkGroupId;
            Assert.NotNull(group);
            Assert.DoesNotContain("Invoke " + pc.Module, _conns.Output);

            // The last chunk carries LastChunk and the group ID from the first reply. Its reply
            // keeps that group, and the test then waits for the connection server's Invoke line
            // for this PC.
            var last = CallOf(pc.Module, ExecutionHints.RequestChunk | ExecutionHints.LastChunk);
            last.ChunkNumber = 2;
            last.ChunkGroupID = group;
            var (_, lastLines) = await Call(last);
            Assert.Equal(group, Assert.Single(lastLines).ChunkGroupId);
            Assert.True(_conns.WaitFor($"Invoke {pc.Module} 1 on {pc.Reply.UniqueID}"), _conns.Output);
        }

        [Fact]
        public async Task An_async_call_answers_its_ID_and_AsyncRequestCompletion_completes_it()
        {
            var pc = await ConnectedPcWithModule();
            // With Async set, the final line's Output ends in "ID: <n>", the AsyncRequests row,
            // whose State starts at 0.
            var (_, lines) = await Call(CallOf(pc.Module, ExecutionHints.Async));
            var end = lines.Last();
            int id = int.Parse(Regex.Match(end.Output, @"ID: (\d+)$").Groups[1].Value);
            Assert.Equal(0, (int)Harness.Scalar("SELECT State FROM AsyncRequests WHERE Id = @id", ("@id", id)));

            // Completion is matched by the ReqID and UniqueID of that final line; afterwards the
            // row's State is 1.
            string body = JsonConvert.SerializeObject(new AsyncRequestCompletion_S { CausalityID = end.ReqID, UniqueID = end.UniqueID, ReturnCode = 0 });
            Assert.Contains("\"OK\"", Harness.Text(await AsyncRequestCompletion.Run(Harness.Request("POST", body), null)));
            Assert.Equal(1, (int)Harness.Scalar("SELECT State FROM AsyncRequests WHERE Id = @id", ("@id", id)));
        }

        [Fact]
        public async Task RequestCancel_acknowledges_and_the_connection_server_receives_it()
        {
            string marker = Guid.NewGuid().ToString();
            // Built by hand with a fresh Marker, so the exact body text can be found in the
            // connection server's output. ConnectionInstance matches the endpoint Harness.Start
            // configures.
            string body = "{\"ConnectionInstance\":\"localhost:7443\",\"Marker\":\"" + marker + "\"}";
            var reply = JsonConvert.DeserializeObject<xRequestCancel_R>(Harness.Text(await RequestCancel.Run(Harness.Request("POST", body), null)));
            Assert.Equal("OK", reply.ReqStatus);
            Assert.True(_conns.WaitFor("Cancel received: " + body), _conns.Output);
        }

        [Fact]
        public async Task Closing_the_PCs_WebSocket_takes_it_out_of_the_cache_and_the_database()
        {
            var pc = await ConnectedPcWithModule();
            // One call puts the PC into MYCSCache. Closing the socket must then remove it from the
            // cache and clear WSConnected once the connection server reports the disconnect.
            await Call(CallOf(pc.Module));
            Assert.True(Init.MYCSCache.GetDict().ContainsKey(pc.Reply.UniqueID));

            await pc.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            Assert.True(_conns.WaitFor("PC disconnected: " + pc.Reply.UniqueID), _conns.Output);
            Assert.False(Init.MYCSCache.GetDict().ContainsKey(pc.Reply.UniqueID));
            // ExecuteScalar returns a boxed bool, so the comparison is made against object false.
            Assert.Equal(false, Harness.Scalar("SELECT WSConnected FROM Machines WHERE Id = @id", ("@id", pc.Reply.ID)));
        }
    }
}
