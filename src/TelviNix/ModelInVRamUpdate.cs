/*
 * Keeps a lock-guarded in-memory list of which models each machine holds in VRAM, updated from two
 * sides. The HTTP function takes one machine's current model list, replaces that machine's entries
 * in Init.ModelsInCache and then rewrites its database records. A timer in CachedModels first
 * drops expired items. It then pulls models recorded by other hosts through GARNODEXDataLayer,
 * passing the time of the previous pull, and replaces each reported machine's entries in the same
 * way. Names are lower-cased when stored and in every lookup, so matching ignores case.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using GARNODEXData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;

namespace TelviNix
{
    public class ModelInVRamUpdate
    {
        /// <summary>
        /// Machine and model names are lower-cased in the constructor, so a null name throws on
        /// construction.
        /// </summary>
        public class CachedModelItem
        {
            public string   MachineName     { get; set; }
            public DateTime ExpiryDateUTC   { get; set; }
            public string   ModelName       { get; set; }
            public long     SizeVRam        { get; set; }
            public CachedModelItem(string machinename, DateTime expirydate, string modelname, long sizevram)
            {
                    MachineName     = machinename.ToLower();
                    ExpiryDateUTC   = expirydate; 
                    ModelName       = modelname.ToLower();
                    SizeVRam        = sizevram;
            }
        }
        public class CachedModels
        {
            /// <summary>
            /// Only read or changed inside lock(_lock). RemoveExpiredItems swaps in a new list
            /// rather than editing this one.
            /// </summary>
            private List<CachedModelItem> _cachedModelItems = new List<CachedModelItem>();
            // The timer and the requests change the list on different threads.
            private readonly object _lock = new object();
            private readonly System.Timers.Timer _timerRemoveExpiredAndOtherMYCSClientsInVram;
            /// <summary>
            /// Time of the last pull from the data layer. It starts at a fixed early value and is
            /// reset to DateTime.Now after each pull.
            /// </summary>
            private DateTime _lastCallToFindInVramModels = new DateTime(1969, 1, 23);

            /// <summary>
            /// The timer starts at once with a 30-second interval. OnTimerElapsed uses that
            /// interval to spot its first tick and then switches to 60 seconds, and AutoReset keeps
            /// it firing.
            /// </summary>
            public CachedModels()
            {
                _timerRemoveExpiredAndOtherMYCSClientsInVram = new System.Timers.Timer(30000);      // Settle down - start with 30 seconds
                _timerRemoveExpiredAndOtherMYCSClientsInVram.Elapsed += OnTimerElapsed;
                _timerRemoveExpiredAndOtherMYCSClientsInVram.AutoReset = true;
                _timerRemoveExpiredAndOtherMYCSClientsInVram.Start();
            }

            public void Add(CachedModelItem item)
            {
                lock (_lock)
                {
                    _cachedModelItems.Add(item);
                }
            }

            /// <summary>
            /// Builds and returns a new list under the lock, so the caller can iterate it while the
            /// timer or requests change the cache. The argument is lower-cased before each compare,
            /// so a null name throws once the cache holds any item.
            /// </summary>
            public List<string> GetModelsByMachine(string machinename)
            {
                List<string> models = new List<string>();

                lock (_lock)
                {
                    foreach (var item in _cachedModelItems)
                    {
                        if (item.MachineName == machinename.ToLower())
                        {
                            models.Add(item.ModelName);
                        }
                    }
                }
                return models;
            }

            /// <summary>
            /// Same pattern as GetModelsByMachine, matched on the model name. A machine appears
            /// once per matching item, so it can repeat.
            /// </summary>
            public List<string> GetMachinesByModelName(string modelname)
            {
                List<string> machines = new List<string>();

                lock (_lock)
                {
                    foreach (var item in _cachedModelItems)
                    {
                        if (item.ModelName == modelname.ToLower())
                        {
                            machines.Add(item.MachineName);
                        }
                    }
                }
                return machines;
            }

            public void RemoveByMachineName(string machinename)
            {
                lock (_lock)
                {
                    // Walks backwards so RemoveAt shifts only items already checked. Every entry
                    // for the machine is removed, not just the first.
                    for (int i = _cachedModelItems.Count - 1; i >= 0; i--)
                    {
                        if (_cachedModelItems[i].MachineName == machinename.ToLower())
                        {
                            _cachedModelItems.RemoveAt(i);
                        }
                    }
                }
            }

            /// <summary>
            /// Keeps only items whose ExpiryDateUTC is later than DateTime.Now, read once before
            /// the lock. An item expiring exactly at that moment is dropped.
            /// </summary>
            public void RemoveExpiredItems()
            {
                DateTime currentDateTime = DateTime.Now;

                lock (_lock)
                {
                    _cachedModelItems = _cachedModelItems
                        .Where(item => item.ExpiryDateUTC > currentDateTime)
                        .ToList();
                }
            }

            private void OnTimerElapsed(object sender, ElapsedEventArgs e)
            {
                RemoveExpiredItems();

                // Example: on the first tick the interval is still 30000, so the data layer gets
                // "None" and the interval becomes 60000. Every later tick passes this host's own
                // machine name.
                string allowOtherMachines = System.Environment.MachineName;
                if (_timerRemoveExpiredAndOtherMYCSClientsInVram.Interval == 30000) 
                {
                    allowOtherMachines = "None";
                    _timerRemoveExpiredAndOtherMYCSClientsInVram.Interval = 60000;
                }

                // The pull runs after expiry cleanup, so items it adds are not checked for expiry
                // until the next tick. A null result leaves the cache unchanged.
                CachedModelItem[] results = GARNODEXDataLayer.FindInVramModelsOnOtherGARNODEXSes(allowOtherMachines, _lastCallToFindInVramModels);
                _lastCallToFindInVramModels = DateTime.Now; // Set here to track when was the last time it was queried.
                if (results != null)
                {
                    // A machine's earlier models are removed once, before the first of its new ones
                    // is added.
                    var refreshedMachines = new HashSet<string>();
                    foreach (CachedModelItem itemFromAnotherMachine in results)
                    {
                        if (refreshedMachines.Add(itemFromAnotherMachine.MachineName))
                            Init.ModelsInCache.RemoveByMachineName(itemFromAnotherMachine.MachineName);
                        // Writes go to Init.ModelsInCache, not through this instance.
                        Init.ModelsInCache.Add(itemFromAnotherMachine);
                    }
                }
            }
        }

        private readonly ILogger<ModelInVRamUpdate> _logger;

        public ModelInVRamUpdate(ILogger<ModelInVRamUpdate> logger)
        {
            _logger = logger;
        }

        [Function("ModelInVRamUpdate")]
        public static async Task<IActionResult> RunAsync(
            [HttpTrigger(AuthorizationLevel.Function, "post")] HttpRequest req)
            {
            // Every path returns HTTP 200. The body is the JSON of modResp on success or database
            // failure. It is plain text starting "Exception: " when reading, deserializing or the
            // machine-name check fails.
            ModelsInVRam_S modRcvd = new();
            ModelsInVRam_R modResp = new();
            string resp;    

            try
            {
                string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
                var deserializedData = JsonConvert.DeserializeObject<ModelsInVRam_S>(requestBody);
                if (deserializedData != null)
                {
                    modRcvd = deserializedData;
                }
                else
                {
                    throw new Exception("Deserialization returned null");
                }

                // A machine name is required because both the cache entries and the database
                // records are replaced under it.
                if ((modRcvd.MachineName != null) && (modRcvd.MachineName != ""))
                {
                    Console.WriteLine("ModelInVRamUpdate MachineName: " + modRcvd.MachineName);
                }
                else
                {
                    throw new Exception("MachineName is null or empty");
                }
                modResp.ClientTimeStamp = modRcvd.ClientTimeStamp;
                modResp.ServerTimeStamp = DateTime.UtcNow;

                // A null model list skips both cache and database and still answers OK. An empty
                // list clears the machine's cache entries and still writes the database.
                if (modRcvd.ModelsInVRamNow != null)
                {
                    // Serialized before the loop, so the database gets the list as received, with
                    // the model names' original casing.
                    string strListModels = JsonConvert.SerializeObject(modRcvd.ModelsInVRamNow);
                    // Add an item to the cache (for faster lookup on 'ModelInVramQuery')
                    // First remove any items in the cache from this MachineName
                    Init.ModelsInCache.RemoveByMachineName(modRcvd.MachineName.ToLower());
                    foreach (LoadedModelStats loadedModelStats in modRcvd.ModelsInVRamNow)
                    {
                        var cachedItem = new CachedModelItem(modRcvd.MachineName.ToLower(),
                                            loadedModelStats.ExpiresAt,
                                            loadedModelStats.ModelName,
                                            loadedModelStats.SizeVram);
                        Init.ModelsInCache.Add(cachedItem);
                    }

                    try
                    {
                        // Runs after the cache has already been replaced, so a database failure
                        // leaves the new cache entries in place. The record carries this host's
                        // machine name as well as the reporting one.
                        GARNODEXDataLayer.DeleteAndInsertVRamRecords(modRcvd.MachineName.ToLower(),
                                                                strListModels,
                                                                Environment.MachineName, 
                                                                modRcvd.LatestModelExpiry);
                    }
                    catch (System.Exception e)
                    {
                        // The database failure shows only in Status inside the JSON; the HTTP
                        // status stays 200.
                        modResp.Status = "Error updating DB";
                        resp = "Error updating DB: " + e.Message;
                        return new OkObjectResult(JsonConvert.SerializeObject(modResp));
                    }
                }
                modResp.Status = "OK"; 
                resp = JsonConvert.SerializeObject(modResp);
            }
            catch (Exception e)
            {
                // This reply is plain text, so modResp is not sent.
                resp = "Exception: " + e.Message;
                modResp.Status = "Exception";
            }
            return new OkObjectResult(resp);
        }
   }
}
