/*
 * Keeps the service's process-wide state in static fields and fills them in Go, which must run
 * before anything reads them; until then the reference fields are null. Go reads its settings from
 * IConfiguration and creates the shared tables. It builds the endpoint rotation from
 * GARNODEXGlobals.gGARNODEXConnsEndpoints, so that value must be set first. It then starts blob
 * cleanup and a recurring session-cleanup timer, and finally refreshes the stored connection
 * status. LastSetOfCandidatePCs and LastModule are not set by Go.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARNODEXData;
using Microsoft.Extensions.Configuration;
using Serilog;
using TalvaRel;

namespace TelviNix
{
    /// <summary>
    /// The service's shared state, given its values by Go at start, and the background work that
    /// nothing else starts.
    /// </summary>
    public static class Init
    {
        public static HTQuery.CacheDriver MYCSCache;
        public static HTQuery.MachineCursor MYCSCursor;
        public static ModelInVRamUpdate.CachedModels ModelsInCache;
        /// <summary>
        /// Dictionary and Hashtable give no protection against concurrent writers. Of these tables
        /// only RouteLookupTable is a concurrent collection.
        /// </summary>
        public static Dictionary<string, List<ClientRuntimePerformance>> MachineRuntimeStats;
        public static Hashtable MachineEvents;
        public static Dictionary<string, cAppTracking> AppTrackingStats;
        public static ConcurrentDictionary<string, bool> RouteLookupTable;
        public static List<Minions> ListOfMinionGroups;
        public static WebSocketEndpointManager WebSockEndPoints;
        public static List<cRegistration_S> LastSetOfCandidatePCs;
        public static string LastModule;
        public static string[] AugmentedModules;
        public static ClientType ClientsToInclude;
        public static DateTime MYCSStart;
        public static string GARNODEXStorageDir;
        public static string GARNODEXInstance;
        public static string ConfigKey;
        public static bool BlockNewRequests;
        public static bool BlockNewClients;
        public static bool QueueMaxAchieved;
        public static long NumCalls;
        public static long NumRoundTrips;

        public static void SetupLogging()
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        }

        public static void Go(IConfiguration configuration)
        {
            // This is local time, not UTC, so comparing it with UTC stamps needs a conversion.
            MYCSStart = DateTime.Now;
            GARNODEXInstance = Environment.MachineName;
            // The IConfiguration indexer gives null for a missing key, so ConfigKey can be null.
            ConfigKey = configuration[Constants.CONFIGKEY];
            MYCSCache = new HTQuery.CacheDriver();
            MYCSCursor = new HTQuery.MachineCursor();
            ModelsInCache = new ModelInVRamUpdate.CachedModels();
            MachineRuntimeStats = new Dictionary<string, List<ClientRuntimePerformance>>();
            MachineEvents = new Hashtable();
            AppTrackingStats = new Dictionary<string, cAppTracking>();
            RouteLookupTable = new ConcurrentDictionary<string, bool>();
            ListOfMinionGroups = new List<Minions>();
            // If the endpoint list is null or empty, the manager holds no endpoints and Next()
            // returns null.
            WebSockEndPoints = new WebSocketEndpointManager(GARNODEXGlobals.gGARNODEXConnsEndpoints);

            // DownloadFile reads the same folder.
            GARNODEXStorageDir = Path.Combine(Directory.GetCurrentDirectory(), "GARNODEXStorage");
            // A MasterAppCache setting wins. Without it, the folder is LocalApplicationData joined
            // with Constants.SERVICEAPPDATAROOT.
            GARNODEXGlobals.gMasterAppCache = configuration["MasterAppCache"]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.SERVICEAPPDATAROOT);
            Directory.CreateDirectory(GARNODEXGlobals.gMasterAppCache);

            // Entries are trimmed and empty ones dropped. For example, "a, b,,c " gives
            // ["a","b","c"], and a missing setting gives an empty array.
            AugmentedModules = (configuration["AugmentedModules"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The name is matched ignoring case, and a missing setting means Both. An unknown name
            // throws, which stops Go before the timers start.
            ClientsToInclude = Enum.Parse<ClientType>(configuration["ClientsToInclude"] ?? nameof(ClientType.Both), true);
            // A missing key gives false. A value that does not convert to bool, such as "yes",
            // makes GetValue throw.
            BlockNewClients = configuration.GetValue<bool>("BlockNewClients");
            BlockNewRequests = configuration.GetValue<bool>("BlockNewRequests");

            BlobCleanupScheduler.Start();

            // Disposing any earlier timer keeps a repeated Go from leaving two cleanup timers
            // running.
            ClientReg.SessionCleanupTimer?.Dispose();
            // The interval is in milliseconds and AutoReset defaults to true, so this repeats.
            // Elapsed runs on the thread pool, so a cleanup slower than the interval can overlap
            // the next one.
            ClientReg.SessionCleanupTimer = new System.Timers.Timer(Constants.REPORTINGINTERVAL);
            ClientReg.SessionCleanupTimer.Elapsed += (sender, e) => RunSessionCleanup();
            ClientReg.SessionCleanupTimer.Start();

            GARNODEXDataLayer.UpdateWSConnectedStatus(WebSockEndPoints);
        }

        private static void RunSessionCleanup()
        {
            int recordsMarked = 0;
            GARNODEXDataLayer db = new GARNODEXDataLayer();
            // The number of machines marked comes back through the ref argument.
            db.MachineSessionCleanup(ref recordsMarked);
            db.Close();
            Log.Information("Session cleanup marked {RecordsMarked} machines disconnected", recordsMarked);
        }
    }
}
