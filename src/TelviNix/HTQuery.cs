/*
 * Reports on and refills a cache of candidate PCs for jobs, backed by the database. The HTTP
 * function Run reads the shared CacheDriver and MachineCursor held in Init, totals processor,
 * memory and CPU figures, and formats them as a text report. ChooseCandidatePCs is the main
 * selection path. It lets CacheDriver.Populate decide whether to fetch a new batch of machines,
 * whose size the MachineCursor sets. For augmented modules it adds machines that hold the
 * requested model, then returns a capability-sorted copy of the cache. Populate grows or shrinks
 * the cursor from load and rejection figures and schedules its next database call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Microsoft.Azure.Functions.Worker.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Threading;
using GARNODEXData;
using System.Reflection.Metadata;
using System.Linq;
using System.Xml.Linq;
using Serilog;
using Newtonsoft.Json.Linq;


namespace TelviNix
{
    public static class HTQuery
    {
        // debug call to test the algorithm - implement GET returning status of the cluster
        [Function("HTQuery")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            Microsoft.Extensions.Logging.ILogger log)
        {
            // Any exception while reading the cache or building the text is logged through Serilog
            // and answered with a 400 response carrying the exception message.
            try
            {
                // Every machine returned by the cache counts as a node; NumProcessors is reused
                // further down to hold this node count.
                int NumNonZombies = 0;
                double NumProcessors = 0;
                double TotalFreeMemInBytes = 0;
                double TotalCPUAvailable = 0;
                ulong Primes = 0;

                // Get stats from the cache
                int CountOfMachinesWithRT = 0;
                // GetMachines returns a copy taken under the cache lock, so this loop works on a
                // snapshot.
                foreach (cRegistration_S pc in Init.MYCSCache.GetMachines())
                {
                    NumNonZombies++;
                    NumProcessors += pc.ProcessorCount;
                    // Adds four times each machine's SystemCalcCapability; the sum is printed as
                    // Primes/Sec.
                    Primes += pc.SystemCalcCapability * 4;
                    // Memory and CPU are summed only for machines that have sent runtime data, and
                    // CountOfMachinesWithRT counts those for the average below.
                    if (pc.RuntimeReceived)
                    {
                        TotalFreeMemInBytes += pc.RuntimeData.AvMemAvailable;
                        // Free CPU is 100 minus the average CPU, so two machines at 30% and 50%
                        // add 70 + 50 = 120.
                        TotalCPUAvailable += (100 - pc.RuntimeData.AvCPU);
                        CountOfMachinesWithRT++;
                    }
                }
                // Average usage over machines with runtime data: the 120 above over two machines
                // gives (1 - 120/200) * 100 = 40%.
                double AvUsage = (1.0 - (TotalCPUAvailable / (100 * CountOfMachinesWithRT))) * 100;


                // Converts bytes to decimal gigabytes, so 2.5e9 bytes prints as 2.500 GB.
                TotalFreeMemInBytes = TotalFreeMemInBytes / 1e9;
                DateTime EarliestCallToDB = new DateTime(0);
                DateTime ScheduledCallToDB = new DateTime(0);
                int RejectedRequests = 0;
                int TotalRequests = 0;
                int CurrentCursor = 0;

                string responseMessage = "Totals\n" +
                     "\tNodes:\t\t\t" + NumNonZombies.ToString() + ";\n" +
                    "\tTotal Processors:\t" + NumProcessors.ToString() + "; \n" +
                    "\tTotal Ram Available:\t" + TotalFreeMemInBytes.ToString("###,###,###,###,##0.000") + " GB; \n" +
                    "\tTotal CPU Available:\t" + TotalCPUAvailable.ToString("#,###,###,##0.00") + "%; (Average PC CPU Usage: " + AvUsage.ToString("#0.00") + "%)\n" +
                    "\tPrimes/Sec:\t\t" + Primes.ToString("#,###,###,##0") + "; \n";
                // Fills the four values with the cache's next database call times and its request
                // counters since the last call.
                Init.MYCSCache.GetDebugInfo(ref EarliestCallToDB, ref ScheduledCallToDB, ref RejectedRequests, ref TotalRequests);
                Init.MYCSCursor.GetDebugInfo(ref CurrentCursor);
                responseMessage = responseMessage + "\tEarliest Call To DB:\t" + EarliestCallToDB.ToString() + "\n";
                responseMessage = responseMessage + "\tScheduled Call:\t\t" + ScheduledCallToDB.ToString() + "\n";
                responseMessage = responseMessage + "\tCursor Size:\t\t" + CurrentCursor.ToString() + "\n";
                // Maxed shows IsMaxed as evaluated at the moment of the report.
                responseMessage = responseMessage + "\tMaxed:\t\t\t" + Init.MYCSCache.IsMaxed().ToString() + "\n";

                // A second snapshot, sorted so machines with the most cached calls come first.
                List<cRegistration_S> CachedClients = Init.MYCSCache.GetMachines();
                CachedClients.Sort(ComparePCsByCacheHits); // show fewer usage at the end of the list

                int CountOfCalls = 0;
                string shortID = "";
                int pid = 0; string MachineName = "";
                string Details = "";
                foreach (cRegistration_S client in CachedClients)
                {
                    // The returned label names the machine in the row; the ref outputs are not
                    // used further here.
                    shortID = DoWork.UniqueIDAndPid(client.UniqueIndx, ref MachineName, ref pid);
                    // An asterisk marks machines that have sent runtime data.
                    if (client.RuntimeReceived)
                        shortID = shortID + "*";
                    // Outstanding calls summed over all cached machines are reported as taken
                    // slots.
                    CountOfCalls += client.OutstandingCalls;
                    // Each row shows the label, cached calls (Num) and outstanding calls (O),
                    // padded to fixed widths.
                    Details = Details + "\t\t" + shortID.PadRight(25) + " Num:" + client.CallsInCache.ToString().PadRight(4) + " O:" + client.OutstandingCalls.ToString().PadRight(2);
                    if (client.RuntimeReceived)
                        Details = Details + " CPU:" + client.RuntimeData.AvCPU.ToString("#0.00") + "\n";
                    else
                        Details = Details + "\n";

                }
                // Capacity is one slot per cached machine, not per processor, so 3 outstanding
                // calls over 4 machines prints 3/4 (75.00%).
                NumProcessors = NumNonZombies;
                double PercentBusy = (CountOfCalls / NumProcessors) * 100;
                responseMessage = responseMessage + "\tSlots Taken:\t\t" + CountOfCalls + "/" + NumProcessors + " (" + PercentBusy.ToString("#0.00") + "%)\n\n";
                responseMessage = responseMessage + Details;

                return new OkObjectResult(responseMessage);
            }
            catch (Exception ex)
            {
                // Logs to the static Serilog logger rather than the injected ILogger.
                Log.Error(ex, "Error in HTQuery function");
                return new BadRequestObjectResult("Error processing request: " + ex.Message);

            }

        }

        // Helper method for HTQuery function - when queried, return a list of active PCs in the cluster
        private static void GetNonZombies(ref string responseMessage, ref int pid, ref string shortID, ref string MachineName)
        {
            // Uses a short-lived data layer that is closed right after the fetch, before any
            // formatting.
            GARNODEXDataLayer MYCS = new GARNODEXDataLayer();
            List<cRegistration_S> NonZombies = MYCS.GetAllMachines(false);
            MYCS.Close();
            // The header counts every fetched machine, while the loop lists only those with
            // WSConnected set, so the count can exceed the rows.
            responseMessage = responseMessage + "\n\tNon-Zombies (" + NonZombies.Count.ToString() + ")\n";
            var NZ = from p in NonZombies orderby p.MachineName select p; // cast the list as a queryable object and sort rows by machine name
            foreach (cRegistration_S z in NZ)
            {
                if (z.WSConnected)
                {
                    shortID = DoWork.UniqueIDAndPid(z.UniqueIndx, ref MachineName, ref pid);
                    // Start and last-update times are printed in the server's local time.
                    responseMessage = responseMessage + "\t\t" + shortID.PadRight(25) + " Connected: " + z.WSConnected.ToString().PadRight(5) + " Start: " + z.RegClientTimeStamp.ToLocalTime().ToString().PadRight(23) + " LastUpd: " + z.LastUpdatedUtc.ToLocalTime().ToString().PadRight(23) + "\n";
                }

            }
            responseMessage = responseMessage + "\n\n";
        }

        // Helper method for HTQuery function
        private static void GetZombies(ref string responseMessage, ref int pid, ref string shortID, ref string MachineName)
        {
            // Same pattern as GetNonZombies but with GetAllMachines(true), and every fetched
            // machine is listed whatever its connection state.
            GARNODEXDataLayer MYCS = new GARNODEXDataLayer();
            List<cRegistration_S> Zombies = MYCS.GetAllMachines(true);
            MYCS.Close();
            responseMessage = responseMessage + "\tZombies (" + Zombies.Count.ToString() + ")\n";
            var Z = from p in Zombies orderby p.MachineName select p;
            foreach (cRegistration_S z in Z)
            {
                shortID = DoWork.UniqueIDAndPid(z.UniqueIndx, ref MachineName, ref pid);
                responseMessage = responseMessage + "\t\t" + shortID.PadRight(23) + " Connected: " + z.WSConnected.ToString().PadRight(5) + " Start: " + z.RegClientTimeStamp.ToLocalTime().ToString().PadRight(23) + " LastUpd: " + z.LastUpdatedUtc.ToLocalTime().ToString().PadRight(23) + "\n";

            }
            responseMessage = responseMessage + "\n\n";
        }


        /// <summary>
        /// Refreshes the cache and returns every cached machine, sorted by capability, as a JSON
        /// array. The caller's list only has to pass the null check, because ChooseCandidatePCs
        /// replaces the local reference. A null list makes it return at once, and the result is the
        /// JSON text null. The empty module name keeps augmentation off.
        /// </summary>
        public static string HTQueryProc(List<cRegistration_S> CandidatePCs)
        {
            bool fDBCalled;
            // chooose all the machines
            ChooseCandidatePCs(ref CandidatePCs, "", null, out fDBCalled, 7);
            // save the ref parameter
            return JsonConvert.SerializeObject(CandidatePCs);
        }

        // Return a list of PCs which can satisfy this job - start with the list from database, then add something from cache
        public static void ChooseCandidatePCsOld(List<cRegistration_S> CandidatePCs, int NumPCs = 10)
        {
            // A null list is left alone; otherwise matches are appended to whatever the caller
            // passed in.
            if (CandidatePCs == null)
                return;
            GARNODEXDataLayer MYCS = new GARNODEXDataLayer();
            // Fetches a batch the size of the current cursor straight from the database, without
            // going through the cache.
            List<cRegistration_S> allPCs = MYCS.GetMachineBatch(Environment.MachineName, Init.MYCSCursor.Get(), false, Init.ClientsToInclude);
            MYCS.Close();



            foreach (cRegistration_S c in allPCs)
            {
                // Machines without runtime data are accepted only within six minutes of
                // Init.MYCSStart, and then only if WSConnected; after that they are skipped.
                if (!c.RuntimeReceived)
                {
                    if (DateTime.Now - Init.MYCSStart < new TimeSpan(0, 6, 0))
                        if (c.WSConnected)
                            CandidatePCs.Add(c);
                    continue;
                }
                // A machine with runtime data qualifies only if connected, on AC power, with at
                // most one outstanding call, average CPU at most 60, PercCPUOver80 at most 10, at
                // least 5e8 bytes of free memory and AvPgSec at most 500.
                if (c.WSConnected && c.OutstandingCalls <= 1 && c.OnACPower && c.RuntimeReceived &&
                    !(c.RuntimeData.AvCPU > 60) && !(c.RuntimeData.PercCPUOver80 > 10) &&
                    !(c.RuntimeData.AvMemAvailable < (5e8)) && !(c.RuntimeData.AvPgSec > 500))
                {
                    TimeSpan max = new TimeSpan(0, 0, 5);
                    // A round trip above five seconds excludes the machine even when every other
                    // test passes.
                    if (c.RoundtripLatency > max)
                        continue;

                    CandidatePCs.Add(c);
                }
            }
            // Highest SystemCalcCapability first.
            CandidatePCs.Sort(ComparePCsByCapability);

        }

        /// <summary>
        /// True when ModuleName agrees with some non-empty entry of Init.AugmentedModules, ignoring
        /// case, over the length of the shorter of the two. With an entry llama, both llama-7b and
        /// ll match, while llx does not.
        /// </summary>
        private static bool IsAugmentedModule(string ModuleName)
        {
            if (Init.AugmentedModules.Length == 0)
                return false;
            // A null or empty module name never matches, even though a zero-length comparison
            // would.
            if (string.IsNullOrEmpty(ModuleName))
                return false;
            foreach (string AM in Init.AugmentedModules)
            {
                if (!string.IsNullOrEmpty(AM))
                {
                    int Length = Math.Min(ModuleName.Length, AM.Length);
                    bool IsPrefixMatch = true;
                    for (int Index = 0; Index < Length; Index++)
                    {
                        char Left = Char.ToLower(ModuleName[Index]);
                        char Right = Char.ToLower(AM[Index]);
                        if (Left != Right)
                        {
                            IsPrefixMatch = false;
                            break;
                        }
                    }
                    if (IsPrefixMatch)
                        return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Refreshes the shared cache if its schedule calls for it and adds machines holding the
        /// requested model for augmented modules. It then replaces the caller's list with a
        /// capability-sorted copy of the whole cache. fDBCalled reports whether Populate queried
        /// the database; the Augment path is not reflected in it.
        /// </summary>
        public static void ChooseCandidatePCs(ref List<cRegistration_S> CandidatePCs, string ModuleBinaryName, cExecuteRequest? xc, out bool fDBCalled, int NumPCs = 10)
        {
            fDBCalled = false;
            // A null list returns at once, with fDBCalled false and no cache refresh.
            if (CandidatePCs == null)
                return;
            MachineCursor mc = Init.MYCSCursor;
            CacheDriver cd = Init.MYCSCache;
            lock (cd) // one process allowed inside pop ulate
            {
                cd.Populate(mc, out fDBCalled);
            }
            if (IsAugmentedModule(ModuleBinaryName))
            {
                // The first input parameter is taken as the model name; without one the cache is
                // not augmented and an error is logged.
                if (xc != null && xc.InputParms != null && xc.InputParms.Length > 0)
                {
                    // now augment with a model name, under the same lock as Populate
                    lock (cd)
                    {
                        cd.Augment(ModuleBinaryName, "Model", xc.InputParms[0]);
                    }
                }
                else
                    Serilog.Log.Error("Unexpected lack of input param");
            }
            // The list is a fresh copy, so sorting it leaves the cache dictionary untouched.
            CandidatePCs = cd.GetMachines();
            CandidatePCs.Sort(ComparePCsByCapability); //sort
        }

        /// <summary>
        /// Nulls sort before any machine; otherwise y is compared with x, so machines with more
        /// CallsInCache come first and equal counts compare as equal.
        /// </summary>
        private static int ComparePCsByCacheHits(cRegistration_S? x, cRegistration_S? y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                else
                    return -1;
            }
            if (y == null)
                return 1;
            int comparison;
            comparison = y.CallsInCache.CompareTo(x.CallsInCache);
            if (comparison != 0)
                return comparison;
            return x.CallsInCache.CompareTo(y.CallsInCache);
        }

        /// <summary>
        /// Same ordering scheme as ComparePCsByCacheHits, applied to SystemCalcCapability: nulls
        /// first, then highest capability first.
        /// </summary>
        private static int ComparePCsByCapability(cRegistration_S? x, cRegistration_S? y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                else
                    return -1;
            }
            if (y == null)
                return 1;
            int comparison;
            comparison = y.SystemCalcCapability.CompareTo(x.SystemCalcCapability);
            if (comparison != 0)
                return comparison;
            return x.SystemCalcCapability.CompareTo(y.SystemCalcCapability);
        }

        // implementation of the cache. used to implement ChooseMachines.
        public class CacheDriver
        {            
            /// <summary>
            /// Cached machines keyed by UniqueIndx; the dictionary is also the object locked around
            /// all writes made in this class and most reads.
            /// </summary>
            private Dictionary<string, cRegistration_S> PCCache;
            /// <summary>
            /// When false, Populate filters stressed machines out of each fetched batch; a maxed
            /// service sets it true and a quiet cache sets it back.
            /// </summary>
            private bool fStressed = false; // allow clients who are stressed into the cache
            /// <summary>
            /// Counters since the last database call that feed the rejection ratio; Populate zeroes
            /// both after each call.
            /// </summary>
            private int NumRequestsSinceLastDBCall = 0;
            private int NumRejectionsSinceLastDBCall = 0;
            /// <summary>
            /// Model names seen in fetched machines; cleared at every database call.
            /// </summary>
            CacheAugmentation Augmentations = new CacheAugmentation();
            // knobs

            DateTime EarliestCallToDB = DateTime.Now;
            /// <summary>
            /// The first forced database call comes five minutes after construction, while
            /// EarliestCallToDB allows load-driven calls from the start.
            /// </summary>
            DateTime ScheduledCallToDB = DateTime.Now + new TimeSpan(0, 5, 0);
            /// <summary>
            /// Starts far in the past, so the one-minute window in ExcessiveRejections stays closed
            /// while it keeps this value.
            /// </summary>
            DateTime LastTimeRejected = new DateTime(1969, 1, 23); // long ago

            // ctor
            public CacheDriver()
            {
                PCCache = new Dictionary<string, cRegistration_S>();
            }

            public void RequestAccepted()
            {
                // Interlocked keeps counts from concurrent callers from being lost, since no lock
                // is taken here.
                _ = Interlocked.Increment(ref NumRequestsSinceLastDBCall);
                return;
            }
            /// <summary>
            /// A rejection counts in both totals, so the ratio is rejections over all requests.
            /// </summary>
            public void RequestRejected()
            {
                _ = Interlocked.Increment(ref NumRejectionsSinceLastDBCall);
                _ = Interlocked.Increment(ref NumRequestsSinceLastDBCall);
            }

            /// <summary>
            /// True if the last rejection is under a minute old, or more than 5% of requests since
            /// the last database call were rejected. For example, 3 rejections out of 50 requests
            /// gives 0.06 and returns true. With no requests the ratio stays 0.
            /// </summary>
            private bool ExcessiveRejections()
            {
                if ((DateTime.Now - LastTimeRejected) < new TimeSpan(0, 1, 0))
                    return true; // too many rejections in the last minute
                double PercRejected = 0.0;
                if (NumRequestsSinceLastDBCall != 0)
                    PercRejected = (double)NumRejectionsSinceLastDBCall / NumRequestsSinceLastDBCall;
                if (PercRejected > 0.05) // over 5% are rejected
                    return true;
                return false;
            }

            private void PrimaryAndSecondaryClientsOnly()
            {
                // Only flips the flag; it takes effect at the next database batch.
                fStressed = false;
            }

            private void StressedClientsOK()
            {
                fStressed = true;
            }

            /// <summary>
            /// Fetches machines that hold the given model only the first time that value is seen
            /// since the last reset. The value is recorded under Key first, so repeat calls skip
            /// the fetch. Results merge in add-only mode, so no cached machine is removed. It
            /// returns false in every case.
            /// </summary>
            public bool Augment(string Module, string Key, string Value)
            {
                if (Augmentations.GetKeysByValue(Value).Count == 0)
                {
                    Augmentations.AddData(Key, Value);  // check
                    GARNODEXDataLayer mycs = new GARNODEXDataLayer();
                    List<cRegistration_S> machinesWithModel = mycs.GetMachinesWithModel(Environment.MachineName, 80, Value);
                    mycs.Close();
                    lock (PCCache)
                    {
                        UpdatePCCache(PCCache, machinesWithModel, true);
                    }
                }
                return false;
            }

            /// <summary>
            /// Merges a database batch into the given dictionary. With AddOnly false, entries whose
            /// key is absent from the batch are dropped first, so the cache follows the batch
            /// membership. Existing entries are never replaced, so the cached objects stay the same
            /// instances.
            /// </summary>
            public void UpdatePCCache(Dictionary<string, cRegistration_S> PCCache, List<cRegistration_S> ClientsFromDB, bool AddOnly)
            {
                // A set of batch keys makes each membership test below constant time.
                var clientsUniqueIndices = new HashSet<string>(ClientsFromDB.Select(client => client.UniqueIndx));

                // Remove clients from _cache that are not in clientList (optional)
                if (!AddOnly)
                {
                    // Keys are copied with ToList first because a Dictionary cannot be changed
                    // while its keys are being enumerated.
                    var keysToRemove = PCCache.Keys.Where(key => !clientsUniqueIndices.Contains(key)).ToList();
                    foreach (var key in keysToRemove)
                    {
                        PCCache.Remove(key);
                    }
                }

                // Update or add clients from clientList
                foreach (var client in ClientsFromDB)
                {
                    // If a batch holds the same UniqueIndx twice, the first entry wins.
                    if (!PCCache.ContainsKey(client.UniqueIndx))
                        // add PC to the cache
                        PCCache.Add(client.UniqueIndx, client);
                    // if the PC already existed, the clusterservice updates it in background. no need to do anything.
                }
                return;
            }
            /// <summary>
            /// A call is forced once ScheduledCallToDB has passed. After EarliestCallToDB, a call
            /// also happens if the cache holds under half the cursor size, or if the service is
            /// maxed; when maxed, the cursor also grows and stressed clients are admitted. A quiet
            /// cache with few rejections shrinks the cursor without calling. The return value and
            /// fDBCalled both report whether the database was queried.
            /// </summary>
            public bool Populate(MachineCursor mc, out bool fDBCalled)
            {
                bool DoCall = false;
                bool fMaximize = false; // snapshot of IsMaxed - not updating in the middle
                fDBCalled = false;
                if (DateTime.Now > ScheduledCallToDB)
                    DoCall = true;
                else if (DateTime.Now > EarliestCallToDB)
                {
                    // test if i should call anyway
                    if (PCCache.Count < (mc.Get() / 2))
                        DoCall = true;
                    else if (IsMaxed())
                    {
                        // increase the cursor size
                        _ = mc.Increment();
                        DoCall = true;
                        StressedClientsOK();
                    }
                    else if (LessThan25PercBusy() && !ExcessiveRejections()) // if the cache is not stressed and < 25% of the clients are busy
                    {
                        // decrease the cursor size
                        _ = mc.Decrement();
                        PrimaryAndSecondaryClientsOnly(); // reset tradeoff when this happens
                    }
                }
                if (DoCall)
                {
                    // Model names are cleared so ExtractModelNames rebuilds them from the new
                    // batch, and Augment will fetch again for models not in it.
                    Augmentations.Reset();
                    lock (PCCache)
                    {
                        GARNODEXDataLayer mycs = new GARNODEXDataLayer();
                        // Batch size is the current cursor, between 80 and 240 in steps of 40.
                        List<cRegistration_S> batch = mycs.GetMachineBatch(Environment.MachineName, mc.Get(), fMaximize, Init.ClientsToInclude);
                        mycs.Close();

                        fDBCalled = true;
                        Console.WriteLine("");

                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("***** DB Call");
                        Console.ResetColor();

                        if (!fStressed)
                        {
                            // remove stressed ones - but let a few through, every so often
                            batch = RemoveStressedClients(batch);
                        }

                        // Full merge: machines missing from the new batch leave the cache.
                        UpdatePCCache(PCCache, batch, false);

                        if (fMaximize && (PCCache.Count / mc.Get()) < 0.5)  // decr only if it's not filling up
                        {
                            // reduce the cursor size
                            _ = mc.Decrement();
                        }
                        // Names found here make Augment skip those models later, since
                        // GetKeysByValue is then non-empty.
                        ExtractModelNames(batch);
                    }

                    var random = new Random();
                    // this the way we're implementing a juste la poursuite - primary and secondary ( stressed) + aux clients
                    // when we get stressed, we expand the cache with stressed PCs
                    double rand = random.NextDouble();
                    // Random spread of 0 to 120 seconds: rand 0.25 gives 30 seconds, and the cast
                    // to long truncates to whole seconds.
                    double NumSeconds = 120 * rand;
                    EarliestCallToDB = DateTime.Now + new TimeSpan((long)NumSeconds * TimeSpan.TicksPerSecond); // make sure we wait up to 120 seconds before doing a DB call
                    ScheduledCallToDB = DateTime.Now + new TimeSpan(0, 5, 0);  // make sure we do a DB call every 5 min

                    // Counters restart, so the rejection ratio covers only requests after this
                    // call.
                    NumRejectionsSinceLastDBCall = 0;
                    NumRequestsSinceLastDBCall = 0;

                }
                return DoCall;

            }

            /// <summary>
            /// Reads each module's JsonBlob as an object with a models array and records each named
            /// model under the key Model. Bad JSON in one blob is logged and the scan goes on; any
            /// other failure ends the scan with a log entry. The distinct names are then printed to
            /// the console in sorted order.
            /// </summary>
            public void ExtractModelNames(List<cRegistration_S> clients)
            {
                try
                {
                    foreach (var client in clients)
                    {
                        if (client.ModulesInfo != null)
                        {
                            foreach (var module in client.ModulesInfo)
                            {
                                if (!string.IsNullOrEmpty(module.JsonBlob))
                                {
                                    try
                                    {
                                        var modelsContainer = JsonConvert.DeserializeObject<ModelsContainer>(module.JsonBlob);
                                        if (modelsContainer?.Models != null)
                                        {
                                            // An entry without a name is skipped.
                                            foreach (var model in modelsContainer.Models.Where(m => m.Name != null))
                                            {
                                                Augmentations.AddData("Model", model.Name);
                                            }
                                        }
                                    }
                                    catch (Newtonsoft.Json.JsonException ex)
                                    {
                                        Log.Error($"Error parsing JSON blob: {ex.Message}");
                                    }
                                }
                            }
                        }
                    }
                    // The reverse map's keys are the model names, so each name is printed once
                    // however often it was added.
                    var sorted = Augmentations.GetSortedValues();
                    Console.Write("Models:");
                    foreach (var id in sorted)
                    {
                        Console.Write(id + ", ");
                    }
                    Console.WriteLine();
                }
                catch (Exception ex)
                {
                    Log.Error($"Error extracting model names: {ex.Message}");
                }
            }

            /// <summary>
            /// Filters a batch down to machines not flagged as busy. Null gives null. Otherwise a
            /// machine without runtime data that registered less than ten minutes ago is kept.
            /// Others are dropped when average CPU exceeds 60, PercCPUOver80 exceeds 10 or the
            /// round trip exceeds five seconds.
            /// </summary>
            private List<cRegistration_S> RemoveStressedClients(List<cRegistration_S> InList)
            {
                List<cRegistration_S> Result = new List<cRegistration_S>();
                if (InList == null)
                    return null;

                if (DateTime.Now - Init.MYCSStart < new TimeSpan(0, 6, 0))  // the first call is primery and secondary - it will always return a full list
                    return InList;
                foreach (cRegistration_S candidatePC in InList)
                {
                    // The registration time is compared against UtcNow.
                    if (!candidatePC.RuntimeReceived && (DateTime.UtcNow - candidatePC.RegClientTimeStamp) < new TimeSpan(0, 10, 0))
                    {
                        Result.Add(candidatePC);
                        continue;
                    }
                    // A machine past the ten-minute grace with no RuntimeData skips both CPU tests
                    // and is judged on latency alone.
                    if (candidatePC.RuntimeData != null && candidatePC.RuntimeData.AvCPU > 60)
                        continue;
                    if (candidatePC.RuntimeData != null && candidatePC.RuntimeData.PercCPUOver80 > 10)
                        continue;
                    TimeSpan max = new TimeSpan(0, 0, 5);

                    if (candidatePC.RoundtripLatency > max)
                        continue;
                    Result.Add(candidatePC);
                }
                return Result;
            }

            public void GetDebugInfo(ref DateTime EarliestCallToDB, ref DateTime ScheduledCallToDB, ref int RejectedRequests, ref int TotalRequests)
            {
                // Plain copies for the report; no lock is taken.
                EarliestCallToDB = this.EarliestCallToDB;
                ScheduledCallToDB = this.ScheduledCallToDB;
                RejectedRequests = NumRejectionsSinceLastDBCall;
                TotalRequests = NumRequestsSinceLastDBCall;
            }
            public void DebugCallDBNow()
            {
                // Both times are now in the past, so the next Populate queries the database.
                EarliestCallToDB = DateTime.Now;
                ScheduledCallToDB = DateTime.Now;
            }

            /// <summary>
            /// True when under a quarter of cached machines have an outstanding call: 2 busy of 10
            /// gives 0.2 and returns true. With an empty cache 0/0 is NaN, the comparison is false
            /// and it returns false.
            /// </summary>
            private bool LessThan25PercBusy()
            {
                int NumClients;
                int NumBusyClients = 0;
                // The count is taken under the same lock as the busy machines it is compared with.
                lock (PCCache)
                {
                    NumClients = PCCache.Count;
                    foreach (KeyValuePair<string, cRegistration_S> p in PCCache)
                    {
                        if (p.Value.OutstandingCalls >= 1)
                            NumBusyClients++;
                    }
                }
                if (((double)NumBusyClients / NumClients) < 0.25)
                    return true;
                return false;
            }
            public bool IsMaxed()
            {
                bool fMaxed = false;
                // Maxed when DoWork.CurrentServiceUtilization reports 65 or more; the rejection
                // check only runs when it does not.
                if (DoWork.CurrentServiceUtilization() >= 65)
                    fMaxed = true;
                if (!fMaxed)
                    fMaxed = ExcessiveRejections();

                return fMaxed;
            }

            public Dictionary<string, cRegistration_S> GetDict()
            {
                // Returns the live dictionary itself, not a snapshot as GetMachines does.
                return PCCache;
            }

            public int NumMachines()
            {
                return PCCache.Count;
            }

            public List<cRegistration_S> GetMachines()
            {
                // The new list holds the cached objects, so callers can sort or trim it without
                // changing the dictionary.
                List<cRegistration_S> Result = new List<cRegistration_S>();
                // Populate and Augment update the dictionary under the same lock.
                lock (PCCache)
                {
                    foreach (KeyValuePair<string, cRegistration_S> kv in PCCache)
                    {
                        Result.Add(kv.Value);
                    }
                }
                return Result;
            }

            public cRegistration_S? FindMachineInCache(string MachineName)
            {
                // Matches MachineName ignoring case across entries with different UniqueIndx.
                // Among several matches it keeps the one with fewest outstanding calls, and on
                // ties the first seen. Returns null when none match.
                cRegistration_S? orig = null;
                lock (PCCache)
                {
                    foreach (KeyValuePair<string, cRegistration_S> kv in PCCache)
                    {
                        if (kv.Value.MachineName.ToLower() == MachineName.ToLower())
                        {
                            if (orig == null)
                                orig = kv.Value;
                            else if (orig.OutstandingCalls > kv.Value.OutstandingCalls)
                                orig = kv.Value; // choose one with fewer active calls
                        }
                    }
                }
                return orig;
            }

            public void Delete(List<string> UniqueIndxes)
            {
                lock (PCCache)
                {
                    // Indexes not in the cache are ignored.
                    foreach (string UniqueIndx in UniqueIndxes)
                    {
                        if (PCCache.ContainsKey(UniqueIndx))
                            PCCache.Remove(UniqueIndx);
                    }
                }
            }

            /// <summary>
            /// One entry of a module's models array; ExtractModelNames reads only Name.
            /// </summary>
            public class ModelItem
            {
                [JsonProperty("id")]
                public string? Id { get; set; }

                [JsonProperty("name")]
                public string? Name { get; set; }

                [JsonProperty("size")]
                public string? Size { get; set; }
            }

            public class ModelsContainer
            {
                [JsonProperty("models")]
                public List<ModelItem>? Models { get; set; }
            }

            // this class cache data it sees issed by the client which is not sent by the server. 
            public class CacheAugmentation
            {
                /// <summary>
                /// Last value stored per key; with the single key Model used by both callers, it
                /// holds only the latest name.
                /// </summary>
                private Dictionary<string, string> primaryDictionary = new Dictionary<string, string>();
                /// <summary>
                /// Maps each value to every key it was added under; Augment treats a non-empty list
                /// as already seen.
                /// </summary>
                private Dictionary<string, List<string>> reverseDictionary = new Dictionary<string, List<string>>();

                public void AddData(string key, string value)
                {
                    primaryDictionary[key] = value;

                    if (!reverseDictionary.ContainsKey(value))
                    {
                        reverseDictionary[value] = new List<string>();
                    }
                    // Duplicates are kept, so adding Model and x twice gives the list [Model,
                    // Model].
                    reverseDictionary[value].Add(key);
                }

                public string? GetDataByKey(string key)
                {
                    string? result;
                    if (primaryDictionary.TryGetValue(key, out result))
                    {
                        return result;
                    }
                    return null; // Key not found
                }
                public List<string> GetKeysByValue(string value)
                {
                    if (reverseDictionary.ContainsKey(value))
                    {
                        // Returns the stored list itself, so a caller's changes alter the map.
                        return reverseDictionary[value];
                    }
                    return new List<string>(); // Value not found
                }

                public void Reset()
                {
                    // Both maps are replaced with new ones rather than cleared.
                    primaryDictionary = new Dictionary<string, string>();
                    reverseDictionary = new Dictionary<string, List<string>>();

                }

                public int Count()
                {
                    return primaryDictionary.Count;
                }

                public List<string> GetSortedValues()
                {
                    // Distinct values ordered with the default string comparer.
                    var sortedList = reverseDictionary.Keys.OrderBy(key => key).ToList();
                    return sortedList;
                }
            }
        }
        public class MachineCursor
        {
            private int iSize;  // how far into the m/c list we go

            /// <summary>
            /// The cursor moves between 80 and 240 in steps of 40, starting at 80.
            /// </summary>
            private readonly int minCursor = 80;
            private readonly int upgradestep = 40;
            private readonly int maxCursor = 240;
            public MachineCursor()
            {
                iSize = minCursor;
            }
            public void GetDebugInfo(ref int CursorSize)
            {
                CursorSize = this.iSize;
            }
            public int Increment()
            {
                // Grows only while below the maximum: from 200 one step gives 240, and further
                // calls stay at 240.
                if (iSize < maxCursor)
                    iSize += upgradestep;
                return iSize;
            }
            public int Decrement()
            {
                // From 120 one step gives 80, and at 80 it stays 80.
                if (iSize > minCursor)
                    iSize -= upgradestep;
                return iSize;
            }
            public void Reset()
            {
                iSize = minCursor;
            }
            public int Get()
            {
                return iSize;
            }
        }

    }
}
