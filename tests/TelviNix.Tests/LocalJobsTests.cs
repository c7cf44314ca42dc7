/*
 * Tests for functions and helpers exercised in-process: Alive, DumpHashTable, RegisterEvent with
 * the CliQry event and runtime reports, HTQuery with the machine cache, xRequestBinaries,
 * BlobStore with DownloadFile, the blob cleanup scheduler, command-line parsing, the key store,
 * DeepCopy and Shuffle. Most calls go through Harness.Request, which starts the shared state
 * first. Tests that touch Init before building any request call Harness.Start themselves. Tests
 * that fill the static MYCSCache clear or delete their entries again, because other tests read the
 * same cache.
 */
using System.Text;
using GARNODEXData;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using TalvaRel;

namespace TelviNix.Tests
{
    /// <summary>
    /// The jobs that need neither the database nor the connection server.
    /// </summary>
    public class LocalJobsTests
    {
        [Fact]
        public void Alive_answers_OK()
        {
            var result = new Alive(NullLogger<Alive>.Instance).Run(Harness.Request("GET"));
            Assert.Equal("OK", Harness.Text(result));
        }

        [Fact]
        public async Task DumpHashTable_answers_an_empty_string()
        {
            // The body and the Machine query make no difference; the answer is an empty string.
            var result = await DumpHashTable.Run(Harness.Request("POST", "{\"a\":1}", "?Machine=x"), null);
            Assert.Equal("", Harness.Text(result));
        }

        private static Task<Microsoft.AspNetCore.Mvc.IActionResult> RegisterEventOf(string machine, string desc)
        {
            // Posts a cRegEvent_S with both local and UTC timestamps and returns the raw result
            // for the caller to unwrap.
            var body = JsonConvert.SerializeObject(new cRegEvent_S { MachineName = machine, EventDesc = desc, LocalSystemTime = DateTime.Now, ClientTimeStamp = DateTime.UtcNow });
            return RegisterEvent.Run(Harness.Request("POST", body), null);
        }

        [Fact]
        public async Task RegisterEvent_is_reported_by_CliQry_events_whatever_the_name_case()
        {
            // Registered as ev-Pc1 and queried as EV-pc1. The report names the machine
            // upper-cased, so the lookup ignores case.
            var reply = JsonConvert.DeserializeObject<cRegEvent_R>(Harness.Text(await RegisterEventOf("ev-Pc1", "disk full")));
            Assert.Equal("OK", reply.ReqStatus);

            string report = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?Machine=EV-pc1&Evt=true"), null));
            Assert.Contains("Machine: EV-PC1", report);
            Assert.Contains("disk full", report);

            // Without a machine every cached one is listed; one without events adds "{}".
            var cache = Init.MYCSCache.GetDict();
            // The cache is cleared again before the asserts run, so a failing assert cannot leave
            // these two entries behind for other tests.
            cache.Clear();
            cache["ev-a"] = new cRegistration_S { UniqueIndx = "ev-a", MachineName = "ev-Pc1" };
            cache["ev-b"] = new cRegistration_S { UniqueIndx = "ev-b", MachineName = "ev-quiet" };
            string all = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?Evt=true"), null));
            cache.Clear();
            Assert.Contains("disk full", all);
            // The quiet machine contributes "{}", and the listing ends with a blank line.
            Assert.EndsWith("{}\n\n", all);
        }

        [Fact]
        public async Task Machine_events_keep_the_last_30()
        {
            // 31 events against a limit of 30: event #0 must drop out and #30 must stay.
            for (int i = 0; i < 31; i++)
            {
                await RegisterEventOf("ev-pc30", "event #" + i + ";");
            }
            string report = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?Machine=ev-pc30&Evt=true"), null));
            Assert.DoesNotContain("event #0;", report);
            Assert.Contains("event #30;", report);
            // Splitting on "event #" yields one more piece than there are occurrences, hence the
            // -1.
            Assert.Equal(30, report.Split("event #").Length - 1);
        }

        [Fact]
        public async Task CliQry_gives_an_empty_object_for_an_unknown_machine()
        {
            // An unknown machine gives "{}" both for the event report and for the runtime report.
            Assert.Equal("{}", Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?Machine=nobody&Evt=true"), null)));
            Assert.Equal("{}", Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?Machine=nobody"), null)));
        }

        [Fact]
        public async Task Runtime_reports_keep_the_last_30_per_machine()
        {
            // Called directly because AddRuntimeRecToMachineHT uses Init.MachineRuntimeStats
            // before any request is built.
            Harness.Start();
            for (int i = 0; i < 31; i++)
            {
                // AvCPU carries i, 0 to 30, so the rows show which records survive.
                PeriodicUpdate.AddRuntimeRecToMachineHT(Init.MachineRuntimeStats, "rt-pc", new ClientRuntimePerformance { AvCPU = i, AvPgSec = 1, ClientTimeStamp = DateTime.UtcNow });
            }
            // Stored as rt-pc and queried as RT-PC.
            string report = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?Machine=RT-PC"), null));
            string[] rows = report.Trim().Split('\n');
            Assert.Equal("DateTime; AvCPU; AvPagesSec", rows[0]);
            // A header plus 30 rows: record 0 is gone, so the first data row has AvCPU 1 and the
            // last has 30.
            Assert.Equal(31, rows.Length);
            Assert.Contains("; 1; 1; 0", rows[1]);
            Assert.Contains("; 30; 1; 0", rows[30]);
        }

        [Fact]
        public async Task HTQuery_and_CliQry_report_the_cached_machines()
        {
            Harness.Start();
            var pc = new cRegistration_S
            {
                UniqueIndx = "cachepc://4242>abcdefghijklmnop", MachineName = "cachepc", ProcessorCount = 8, SystemCalcCapability = 50000,
                RuntimeReceived = true, OutstandingCalls = 1, RuntimeData = new ClientRuntimePerformance { AvCPU = 20, AvMemAvailable = 2e9 },
                ModulesInfo = new List<cModule>()
            };
            // Clearing first makes this the only node, so HTQuery's totals describe exactly this
            // machine.
            Init.MYCSCache.GetDict().Clear();
            Init.MYCSCache.GetDict().Add(pc.UniqueIndx, pc);
            try
            {
                string ht = Harness.Text(await HTQuery.Run(Harness.Request("GET"), null));
                Assert.Contains("\tNodes:\t\t\t1;", ht);
                Assert.Contains("\tTotal Processors:\t8;", ht);
                Assert.Contains("Primes/Sec:\t\t200,000;", ht);
                Assert.Contains("cachepc://4242*", ht);
                // OutstandingCalls = 1 shows up as the one slot taken.
                Assert.Contains("Slots Taken:\t\t1/1 (100.00%)", ht);

                string tuning = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?AlgTuning=true"), null));
                // Each AlgTuning line is the UniqueIndx followed directly by "Proc: ", then the
                // processor count, SystemCalcCapability and AvCPU.
                Assert.Equal(pc.UniqueIndx + "Proc: 8 50000 20\n", tuning);

                // With no query, CliQry answers with the cached registrations as a JSON list.
                string all = Harness.Text(await CliQry.Run(Harness.Request("GET"), null));
                Assert.Equal("cachepc", JsonConvert.DeserializeObject<List<cRegistration_S>>(all).Single().MachineName);

                // Empty while the only cached machine lists no modules.
                Assert.Equal("", Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?ExecTimes=true"), null)));
                var fast = new cRegistration_S { UniqueIndx = "fastpc", MachineName = "fastpc", ModulesInfo = new List<cModule> { new cModule { ModuleGroupName = "M.E.1", AvModuleExecutionTime = 1 } } };
                var slow = new cRegistration_S { UniqueIndx = "slowpc", MachineName = "slowpc", ModulesInfo = new List<cModule> { new cModule { ModuleGroupName = "m.e.1", AvModuleExecutionTime = 9 } } };
                Init.MYCSCache.GetDict().Add(slow.UniqueIndx, slow);
                Init.MYCSCache.GetDict().Add(fast.UniqueIndx, fast);
                // Both machines list the module under a different case. Asking for one PC returns
                // fastpc, the lower AvModuleExecutionTime (1 against 9), even though slowpc was
                // added first.
                Assert.Equal("fastpc", Assert.Single(CliQry.ListOfPCsWithModuleOrderedByExecTime("m.e.1", NumToReturn: 1)).Key);
                DateTime earliest = default, scheduled = default; int rejected = 0, total = 0;
                // GetDebugInfo fills its ref arguments; only the scheduled time is checked, and it
                // must not be in the future.
                Init.MYCSCache.GetDebugInfo(ref earliest, ref scheduled, ref rejected, ref total);
                Assert.True(scheduled <= DateTime.Now);
            }
            finally
            {
                // Deletes by key in finally, so the cache loses these entries even when an assert
                // fails.
                Init.MYCSCache.Delete(new List<string> { pc.UniqueIndx, "fastpc", "slowpc" });
            }
        }

        [Fact]
        public async Task xRequestBinaries_returns_a_module_from_the_master_app_cache()
        {
            Harness.Start();
            // A file in gMasterAppCache named as requested comes back as its bytes. An absent name
            // gives "File doesnt exist" and null Binaries.
            File.WriteAllBytes(Path.Combine(GARNODEXGlobals.gMasterAppCache, "binmod.e.1.zip"), new byte[] { 1, 2, 3 });
            var found = JsonConvert.DeserializeObject<xRequestBinaries_R>(Harness.Text(await xRequestBinaries.Run(
                Harness.Request("POST", "{\"AppBinariesNeeded\":\"binmod.e.1.zip\"}"), null)));
            Assert.Equal("OK", found.ReqStatus);
            Assert.Equal(new byte[] { 1, 2, 3 }, found.Binaries);

            var missing = JsonConvert.DeserializeObject<xRequestBinaries_R>(Harness.Text(await xRequestBinaries.Run(
                Harness.Request("POST", "{\"AppBinariesNeeded\":\"nomod.e.1.zip\"}"), null)));
            Assert.Equal("File doesnt exist", missing.ReqStatus);
            Assert.Null(missing.Binaries);
        }

        private static Task<IActionResult> Blob(object body)
        {
            // Serialized with System.Text.Json. The anonymous objects' property names (Action,
            // Data, Id, SetGuid) become the JSON keys.
            return BlobStore.Run(Harness.Request("POST", System.Text.Json.JsonSerializer.Serialize(body)), NullLogger.Instance);
        }

        [Fact]
        public async Task BlobStore_puts_gets_and_deletes_and_DownloadFile_serves_the_blob()
        {
            string guid = Guid.NewGuid().ToString();
            // A PUT with SetGuid stores the blob as "<guid>-a.txt". The action is sent as PUT here
            // and in lower case later, so its case does not matter.
            var put = Assert.IsType<OkObjectResult>(await Blob(new { Action = "PUT", Data = Convert.ToBase64String(Encoding.UTF8.GetBytes("hello")), Id = "a.txt", SetGuid = guid }));
            string id = Assert.IsType<BlobResponse>(put.Value).FileId;
            Assert.Equal(guid + "-a.txt", id);

            var got = Assert.IsType<FileContentResult>(await Blob(new { Action = "get", Id = id }));
            Assert.Equal("hello", Encoding.UTF8.GetString(got.FileContents));

            // DownloadFile finds the blob by the GUID alone and offers it under its full stored
            // name.
            var download = Assert.IsType<FileStreamResult>(await DownloadFile.Run(Harness.Request("GET", "", "?id=" + guid)));
            Assert.Equal(id, download.FileDownloadName);
            Assert.Equal("hello", new StreamReader(download.FileStream).ReadToEnd());

            // After the delete, both BlobStore get and DownloadFile answer 404.
            Assert.IsType<OkResult>(await Blob(new { Action = "delete", Id = id }));
            Assert.IsType<NotFoundObjectResult>(await Blob(new { Action = "get", Id = id }));
            Assert.IsType<NotFoundObjectResult>(await DownloadFile.Run(Harness.Request("GET", "", "?id=" + guid)));
        }

        [Fact]
        public async Task BlobStore_and_DownloadFile_reject_bad_requests()
        {
            // Each bad input gets its own 400: an unknown action, an Id with path segments, a PUT
            // without Data, and a body that is not JSON. DownloadFile also rejects an id
            // containing '*'.
            Assert.Equal("Invalid action.", Assert.IsType<BadRequestObjectResult>(await Blob(new { Action = "list" })).Value);
            Assert.Equal("Invalid id.", Assert.IsType<BadRequestObjectResult>(await Blob(new { Action = "get", Id = "../../etc/passwd" })).Value);
            Assert.Equal("Missing data for PUT.", Assert.IsType<BadRequestObjectResult>(await Blob(new { Action = "put", Id = "x" })).Value);
            Assert.Equal("Invalid JSON format.", Assert.IsType<BadRequestObjectResult>(await BlobStore.Run(Harness.Request("POST", "not json"), NullLogger.Instance)).Value);
            Assert.IsType<BadRequestObjectResult>(await DownloadFile.Run(Harness.Request("GET", "", "?id=a*")));

            // Before any blob is stored the folder is missing: 500, and the server path is not sent.
            var download = Harness.Request("GET", "", "?id=a");
            // The storage folder is made missing by switching to a new empty working directory.
            // The finally block restores the old one, because the working directory is shared by
            // the whole process.
            string cwd = Directory.GetCurrentDirectory();
            string empty = Directory.CreateTempSubdirectory().FullName;
            Directory.SetCurrentDirectory(empty);
            try
            {
                var failed = Assert.IsType<ObjectResult>(await DownloadFile.Run(download));
                Assert.Equal(500, failed.StatusCode);
                // The error text must not contain the temporary folder's path.
                Assert.DoesNotContain(empty, (string)failed.Value);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public async Task BlobCleanupScheduler_sweeps_files_older_than_a_day()
        {
            // Needed before reading Init.GARNODEXStorageDir.
            Harness.Start();
            Directory.CreateDirectory(Init.GARNODEXStorageDir);
            string old = Path.Combine(Init.GARNODEXStorageDir, "old-" + Guid.NewGuid());
            string fresh = Path.Combine(Init.GARNODEXStorageDir, "fresh-" + Guid.NewGuid());
            File.WriteAllText(old, "x");
            File.WriteAllText(fresh, "y");
            // Only old is backdated, 25 hours, past the one-day limit; fresh keeps its current
            // write time.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-25));

            BlobCleanupScheduler.Start();
            // Polls up to 50 times at 100 ms, about five seconds, for the scheduler's sweep.
            for (int i = 0; i < 50 && File.Exists(old); i++)
            {
                await Task.Delay(100);
            }
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));
            File.Delete(fresh);
        }

        [Fact]
        public void ParseRawConfigParamsMYCS_reads_the_settings_and_names_the_empty_ones()
        {
            // Lower-case flags fill the settings GatewayDomain and GatewayPort. The port also
            // comes back as the int 7071, and --connsep comes back unchanged as the connection
            // list.
            ServiceUtils.ParseRawConfigParamsMYCS(["--gatewaydomain", "gw.local", "--gatewayport", "7071", "--connsep", "a:1,b:2"], false,
                out var parsed, out var errors, out int provider, out string conns);
            Assert.Empty(errors);
            Assert.Equal("gw.local", parsed["GatewayDomain"]);
            Assert.Equal("7071", parsed["GatewayPort"]);
            Assert.Equal(7071, provider);
            Assert.Equal("a:1,b:2", conns);

            // The empty domain and the empty --connsep each produce one error naming their
            // setting, the latter as ConnsEndPoint; the valid port adds none.
            ServiceUtils.ParseRawConfigParamsMYCS(["--gatewaydomain", "", "--gatewayport", "7071", "--connsep", ""], false,
                out _, out errors, out _, out _);
            Assert.Equal(2, errors.Count);
            Assert.Contains(errors, e => e.Contains("GatewayDomain"));
            Assert.Contains(errors, e => e.Contains("ConnsEndPoint"));
        }

        [Fact]
        public void CredentialManagerGarnoDex_saves_reads_back_and_deletes_a_key()
        {
            // A unique app name keeps the saved key apart from other entries. After the delete,
            // the lookup returns null.
            string app = "telvinix-test-" + Guid.NewGuid().ToString("N");
            string key = CredentialManagerGarnoDex.GenerateGarnoDexKey();
            CredentialManagerGarnoDex.SaveGarnoDexKey(app, key);
            Assert.Equal(key, CredentialManagerGarnoDex.GetGarnoDexKey(app));
            CredentialManagerGarnoDex.DeleteGarnoDexKey(app);
            Assert.Null(CredentialManagerGarnoDex.GetGarnoDexKey(app));
        }

        [Fact]
        public void DeepCopy_is_independent_and_Shuffle_keeps_every_item()
        {
            var original = new CallGARNODEX_S { Module = "m", CmdLineParms = new[] { "a" } };
            // The copy must have its own array: changing the copy's CmdLineParms leaves the
            // original's unchanged, while plain fields such as Module carry over.
            var copy = original.DeepCopy();
            copy.CmdLineParms[0] = "b";
            Assert.Equal("a", original.CmdLineParms[0]);
            Assert.Equal("m", copy.Module);

            var items = Enumerable.Range(0, 50).ToList();
            // Shuffle reorders in place. Sorting the result must give back 0 through 49, so no
            // item is lost or duplicated.
            items.Shuffle();
            Assert.Equal(Enumerable.Range(0, 50), items.OrderBy(i => i));
        }
    }
}
