using GARNODEXData;
using Newtonsoft.Json;

namespace TelviNix.Tests
{
    /// <summary>
    /// The jobs that keep their state in the MYCS database.
    /// </summary>
    public class DatabaseJobsTests
    {
        [Fact]
        public async Task ServicePing_answers_the_knock_and_counts_registered_modules()
        {
            Assert.Equal("Who's there?", Harness.Text(await ServicePing.Run(Harness.Request("POST", "Knock, knock"))));
            Harness.NewModule();
            int count = (int)Harness.Scalar("SELECT COUNT(*) FROM RegisteredModules");
            Assert.Equal("RegisteredModules row count: " + count, Harness.Text(await ServicePing.Run(Harness.Request("GET"))));
        }

        [Fact]
        public async Task ClientReg_registers_a_new_PC_with_its_module_and_a_known_ID_only_refreshes()
        {
            string module = Harness.NewModule();
            var pc = Harness.NewPc(module, "{\"models\":[{\"name\":\"llama3\"}]}");
            var reply = await Harness.Register(pc);

            Assert.Equal("OK", reply.ReqStatus);
            Assert.True(reply.ID > 0);
            Assert.Equal("localhost:7443", reply.SocketEndpoint);
            Assert.StartsWith(pc.MachineName + "://4321>", reply.UniqueID);
            Assert.Equal(reply.UniqueID, Harness.Scalar("SELECT UniqueIndx FROM Machines WHERE Id = @id", ("@id", reply.ID)));
            Assert.Equal("{\"models\":[{\"name\":\"llama3\"}]}", Harness.Scalar(
                "SELECT mm.JsonBlobContext FROM ModulesOnMachines mm JOIN RegisteredModules r ON r.Id = mm.ModuleID WHERE mm.MachineID = @id AND r.ModuleBinaryFileName = @m",
                ("@id", reply.ID), ("@m", module + ".e.1")));

            Harness.Scalar("UPDATE Machines SET LastUpdated = @t WHERE Id = @id", ("@t", DateTime.UtcNow.AddHours(-1)), ("@id", reply.ID));
            pc.ID = reply.ID;
            var again = await Harness.Register(pc);
            Assert.Equal("OK", again.ReqStatus);
            Assert.Equal(reply.ID, again.ID);
            Assert.Equal(1, (int)Harness.Scalar("SELECT COUNT(*) FROM Machines WHERE MachineName = @n", ("@n", pc.MachineName)));
            Assert.True((DateTime)Harness.Scalar("SELECT LastUpdated FROM Machines WHERE Id = @id", ("@id", reply.ID)) > DateTime.UtcNow.AddMinutes(-5));
        }

        [Fact]
        public async Task ClientReg_turns_away_old_clients_bad_bodies_and_all_when_blocked()
        {
            var old = Harness.NewPc();
            old.ClientVersion = "2.0.0.2024-01-31";
            Assert.Equal("Client not supported", Harness.Text(await ClientReg.Run(Harness.Request("POST", JsonConvert.SerializeObject(old)), null)));
            Assert.Equal("Exception", Harness.Text(await ClientReg.Run(Harness.Request("POST", "{\"ClientVersion\":\"2.0\"}"), null)));

            Init.BlockNewClients = true;
            try
            {
                Assert.Equal("Not accepting clients right now", Harness.Text(await ClientReg.Run(Harness.Request("POST", JsonConvert.SerializeObject(Harness.NewPc())), null)));
            }
            finally
            {
                Init.BlockNewClients = false;
            }
        }

        [Fact]
        public async Task ClientReg_hands_out_the_connection_servers_in_turn()
        {
            Harness.Start();
            var configured = Init.WebSockEndPoints;
            Init.WebSockEndPoints = new WebSocketEndpointManager("conns-a:7443, conns-b:7443");
            try
            {
                var endpoints = new List<string>();
                for (int i = 0; i < 3; i++)
                {
                    endpoints.Add((await Harness.Register(Harness.NewPc())).SocketEndpoint);
                }
                Assert.Equal(new[] { "conns-a:7443", "conns-b:7443", "conns-a:7443" }, endpoints);
            }
            finally
            {
                Init.WebSockEndPoints = configured;
            }
        }

        internal static cPeriodReg_S Report(string uniqueId, string machine, string module)
        {
            return new cPeriodReg_S
            {
                UniqueID = uniqueId, MachineName = machine, LocalSystemTime = DateTime.Now, WSConnected = true, OnACPower = true, BatteryPerc = 80,
                IdleSeconds = 12, RoundTripTm = TimeSpan.FromMilliseconds(40), SystemCapability = 61000, GPUCapability = 2.5, ServiceCallsPerHour = 3,
                OSRuntime = TimeSpan.FromHours(2), IpAddrs = new[] { "10.1.2.3" }, ClientTimeStamp = DateTime.UtcNow,
                NetAdapters = new List<NetAdapters> { new NetAdapters { NetType = System.Net.NetworkInformation.NetworkInterfaceType.Ethernet, GatewayAddresses = new[] { "10.1.2.1" } } },
                RuntimeData = new ClientRuntimePerformance { AvCPU = 33.5, PercCPUOver80 = 2, AvMemAvailable = 4e9, AvPgSec = 7, ClientTimeStamp = DateTime.UtcNow },
                ModulesInfo = new List<cModule> { new cModule { ModuleGroupName = module + ".e.1", AvModuleExecutionTime = 9.25 } }
            };
        }

        [Fact]
        public async Task PeriodicUpdate_updates_a_connected_PC_and_keeps_its_report()
        {
            string module = Harness.NewModule();
            var pc = Harness.NewPc(module);
            var reg = await Harness.Register(pc);
            string body = JsonConvert.SerializeObject(Report(reg.UniqueID, pc.MachineName, module));

            var before = JsonConvert.DeserializeObject<cPeriodReg_R>(Harness.Text(await PeriodicUpdate.Run(Harness.Request("POST", body), null)));
            Assert.Equal("Not found", before.ReqStatus);

            Harness.Connect(reg.ID);
            var after = JsonConvert.DeserializeObject<cPeriodReg_R>(Harness.Text(await PeriodicUpdate.Run(Harness.Request("POST", body), null)));
            Assert.Equal("OK", after.ReqStatus);

            Assert.Equal(33.5, (double)Harness.Scalar("SELECT RAvCPU FROM Machines WHERE Id = @id", ("@id", reg.ID)));
            Assert.Equal(1, (int)Harness.Scalar("SELECT HardNetWired + RuntimeReceived - 1 FROM Machines WHERE Id = @id", ("@id", reg.ID)));
            Assert.Equal(9.25, (double)Harness.Scalar("SELECT AvModuleExecutionTime FROM ModulesOnMachines WHERE MachineID = @id", ("@id", reg.ID)));
            string kept = Harness.Text(await CliQry.Run(Harness.Request("GET", "", "?Machine=" + pc.MachineName), null));
            Assert.Contains("; 33.5; 7; 0", kept);
        }

        [Fact]
        public async Task ImmediateChange_updates_a_connected_PC_and_not_an_unknown_one()
        {
            var pc = Harness.NewPc();
            var reg = await Harness.Register(pc);
            Harness.Connect(reg.ID);
            var change = new cImmediateChange_S { UniqueIndx = reg.UniqueID, BatteryPerc = 55, WSConnected = true, WSEndpointAddress = "localhost:7443", LocalSystemTime = DateTime.Now, RoundtripLatency = TimeSpan.FromMilliseconds(20), SystemCalcCapabilities = 70000, ClientTimeStamp = DateTime.UtcNow };

            var ok = JsonConvert.DeserializeObject<cImmediateChange_R>(Harness.Text(await ImmediateChange.Run(Harness.Request("POST", JsonConvert.SerializeObject(change)), null)));
            Assert.Equal("OK", ok.ReqStatus);
            Assert.Equal(55, (int)Harness.Scalar("SELECT BatteryPerc FROM Machines WHERE Id = @id", ("@id", reg.ID)));
            Assert.Equal(70000L, (long)Harness.Scalar("SELECT SystemCalcCapability FROM Machines WHERE Id = @id", ("@id", reg.ID)));

            change.UniqueIndx = "nobody://1>x";
            var missing = JsonConvert.DeserializeObject<cImmediateChange_R>(Harness.Text(await ImmediateChange.Run(Harness.Request("POST", JsonConvert.SerializeObject(change)), null)));
            Assert.Equal("Not found", missing.ReqStatus);
        }

        [Fact]
        public async Task GetActiveServers_and_Api_report_connected_PCs()
        {
            string module = Harness.NewModule();
            var pc = Harness.NewPc(module, "{\"models\":[{\"name\":\"mistral-7b\"},{\"size\":\"3\"},{\"name\":\"llama3\"}]}");
            var reg = await Harness.Register(pc);
            Harness.Connect(reg.ID);

            var req = Harness.Request("GET", "", "?showMachines=1");
            await GetActiveServers.RunAsync(req, null);
            string html = Harness.Written(req);
            Assert.StartsWith("<html>", html);
            Assert.Contains(System.Net.WebUtility.HtmlEncode(reg.UniqueID), html);

            string api = Harness.Text(Api.Run(Harness.Request("GET"), null));
            Assert.Contains("Machine Name: " + pc.MachineName + "\n", api);
            Assert.Contains("  - mistral-7b\n", api);
            Assert.Contains("  - llama3\n", api);
        }

        [Fact]
        public async Task xDroppedConn_takes_PCs_out_of_the_cache_and_marks_them()
        {
            var reg = await Harness.Register(Harness.NewPc());
            Harness.Connect(reg.ID);
            Init.MYCSCache.GetDict()[reg.UniqueID] = new cRegistration_S { UniqueIndx = reg.UniqueID, MachineName = "x" };

            string body = JsonConvert.SerializeObject(new xDroppedConns_S { DroppedConnections = new List<string> { reg.UniqueID } });
            var reply = JsonConvert.DeserializeObject<xDroppedConns_R>(Harness.Text(await DroppedConn.Run(Harness.Request("POST", body), null)));

            Assert.Equal("OK", reply.ReqStatus);
            Assert.False(Init.MYCSCache.GetDict().ContainsKey(reg.UniqueID));
            Assert.Equal(false, Harness.Scalar("SELECT WSConnected FROM Machines WHERE Id = @id", ("@id", reg.ID)));
        }

        [Fact]
        public async Task AsyncRequestCompletion_records_the_outcome_and_cancelled_wins_over_timeout()
        {
            var db = new GARNODEXDataLayer();
            var ids = new[] { "done", "cancelled", "timeout" }.Select(n => db.InsertAsyncRequest("pc-async://1>x", "mod", n + Guid.NewGuid(), DateTime.UtcNow)).ToArray();
            db.Close();
            var flags = new[] { (false, false), (true, true), (false, true) };
            for (int i = 0; i < 3; i++)
            {
                string causality = (string)Harness.Scalar("SELECT UniqueID FROM AsyncRequests WHERE Id = @id", ("@id", ids[i]));
                string body = JsonConvert.SerializeObject(new AsyncRequestCompletion_S { CausalityID = causality, UniqueID = "pc-async://1>x", ReturnCode = 7, Cancelled = flags[i].Item1, Timeout = flags[i].Item2 });
                var reply = JsonConvert.DeserializeObject<AsyncRequestCompletion_R>(Harness.Text(await AsyncRequestCompletion.Run(Harness.Request("POST", body), null)));
                Assert.Equal("OK", reply.ReqStatus);
            }
            Assert.Equal(new[] { 1, 2, 3 }, ids.Select(id => (int)Harness.Scalar("SELECT State FROM AsyncRequests WHERE Id = @id", ("@id", id))));
            Assert.Equal(7, (int)Harness.Scalar("SELECT ReturnCode FROM AsyncRequests WHERE Id = @id", ("@id", ids[0])));
        }

        [Fact]
        public async Task ModelInVRamUpdate_is_cached_stored_and_found_by_other_servers()
        {
            Harness.Start();
            string machine = "VRAM-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var since = DateTime.Now.AddSeconds(-5);
            var sent = new ModelsInVRam_S
            {
                MachineName = machine, LatestModelExpiry = DateTime.Now.AddHours(1), ClientTimeStamp = DateTime.UtcNow,
                ModelsInVRamNow = new List<LoadedModelStats> { new LoadedModelStats { ModelName = "Llama3", SizeVram = 4_500_000_000, ExpiresAt = DateTime.Now.AddHours(1) } }
            };
            var reply = JsonConvert.DeserializeObject<ModelsInVRam_R>(Harness.Text(await ModelInVRamUpdate.RunAsync(Harness.Request("POST", JsonConvert.SerializeObject(sent)))));
            Assert.Equal("OK", reply.Status);
            Assert.Equal(sent.ClientTimeStamp, reply.ClientTimeStamp);
            Assert.True(reply.ServerTimeStamp > since.ToUniversalTime());
            Assert.Equal(new List<string> { "llama3" }, Init.ModelsInCache.GetModelsByMachine(machine));

            var other = GARNODEXDataLayer.FindInVramModelsOnOtherGARNODEXSes("another-server", since).Single(i => i.MachineName == machine.ToLower());
            Assert.Equal("llama3", other.ModelName);
            Assert.Equal(4_500_000_000, other.SizeVRam);
            Assert.DoesNotContain(GARNODEXDataLayer.FindInVramModelsOnOtherGARNODEXSes(Environment.MachineName, since), i => i.MachineName == machine.ToLower());

            var nameless = JsonConvert.SerializeObject(new ModelsInVRam_S { ModelsInVRamNow = sent.ModelsInVRamNow });
            Assert.Equal("Exception: MachineName is null or empty", Harness.Text(await ModelInVRamUpdate.RunAsync(Harness.Request("POST", nameless))));
        }

        [Fact]
        public void The_model_cache_timer_takes_in_models_other_servers_hold()
        {
            Harness.Start();
            string machine = "other-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string models = JsonConvert.SerializeObject(new[]
            {
                new LoadedModelStats { ModelName = "Phi3", SizeVram = 1000, ExpiresAt = DateTime.Now.AddHours(1) },
                new LoadedModelStats { ModelName = "Gemma", SizeVram = 2000, ExpiresAt = DateTime.Now.AddHours(1) }
            });
            GARNODEXDataLayer.DeleteAndInsertVRamRecords(machine, models, "other-server", DateTime.Now.AddHours(1));

            // The timer first fires 30 s after the start, then every minute.
            for (int i = 0; i < 700 && !Init.ModelsInCache.GetModelsByMachine(machine).Contains("phi3"); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { "gemma", "phi3" }, Init.ModelsInCache.GetModelsByMachine(machine).OrderBy(m => m));
        }

        [Fact]
        public async Task Session_cleanup_and_the_start_disconnect_stale_PCs()
        {
            var stale = await Harness.Register(Harness.NewPc());
            var elsewhere = await Harness.Register(Harness.NewPc());
            var fresh = await Harness.Register(Harness.NewPc());
            foreach (var reg in new[] { stale, elsewhere, fresh })
            {
                Harness.Connect(reg.ID);
            }
            Harness.Scalar("UPDATE Machines SET LastUpdated = @t WHERE Id = @id", ("@t", DateTime.UtcNow.AddHours(-1)), ("@id", stale.ID));
            Harness.Scalar("UPDATE Machines SET WebSockEndPointServer = 'gone:9' WHERE Id = @id", ("@id", elsewhere.ID));

            int marked = -1;
            var db = new GARNODEXDataLayer();
            db.MachineSessionCleanup(ref marked);
            db.Close();
            Assert.True(marked >= 1);
            GARNODEXDataLayer.UpdateWSConnectedStatus(Init.WebSockEndPoints);

            Func<int, object> connected = id => Harness.Scalar("SELECT WSConnected FROM Machines WHERE Id = @id", ("@id", id));
            Assert.Equal(false, connected(stale.ID));
            Assert.Equal(false, connected(elsewhere.ID));
            Assert.Equal(true, connected(fresh.ID));
        }
    }
}
