/*
 * Holds the bodies client PCs exchange with the service: periodic registration, immediate status
 * changes, machine events, cancellation, binary downloads, dropped-connection lists, async
 * completions, models held in video memory, and blob storage. Only BlobResponse does more than
 * hold properties, through a constructor that requires the file id. The client's timestamp is
 * named ClientTimeStamp on most pairs but xCliTimeStamp on the binaries and dropped-connection
 * pairs. Code that echoes it by name has to handle both spellings.
 */
using System;
using System.Collections.Generic;
using VideoAdapters = TelviNix.GetActiveServers.VideoAdapters;

namespace GARNODEXData
{
    // Request (_S) and response (_R) bodies of the HTTP functions. Each _R echoes the client's
    // timestamp and adds the server's UTC time, for telemetry.

    public class cPeriodReg_S
    {
        public string UniqueID { get; set; }
        public string MachineName { get; set; }
        public ClientRuntimePerformance RuntimeData { get; set; }
        public List<cModule> ModulesInfo { get; set; }
        public TimeSpan OSRuntime { get; set; }
        public List<NetAdapters> NetAdapters { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime LocalSystemTime { get; set; }
        public bool WSConnected { get; set; }
        public bool OnACPower { get; set; }
        public int BatteryPerc { get; set; }
        public uint IdleSeconds { get; set; }
        public TimeSpan RoundTripTm { get; set; }
        /// <summary>
        /// This is a ulong capability value. The comparable members are SystemCalcCapabilities on
        /// cImmediateChange_S and SystemCalcCapability on cRegistration_S and
        /// ClientRuntimePerformance. A name-matching serializer does not map them onto each other.
        /// </summary>
        public ulong SystemCapability { get; set; }
        public double GPUCapability { get; set; }
        public double ServiceCallsPerHour { get; set; }
        public string[] IpAddrs { get; set; }
        public List<VideoAdapters> GraphicsAdapters { get; set; }
    }

    public class cPeriodReg_R
    {
        public string ReqStatus { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    public class cImmediateChange_S
    {
        public string UniqueIndx { get; set; }
        public cModule NewAppAvailable { get; set; }
        public DateTime LocalSystemTime { get; set; }
        public bool WSConnected { get; set; }
        public string WSEndpointAddress { get; set; }
        public uint IdleSeconds { get; set; }
        public bool OnACPower { get; set; }
        public int BatteryPerc { get; set; }
        /// <summary>
        /// This is named RoundTripTm on cPeriodReg_S and RoundtripLatency on cRegistration_S, so
        /// each body fills only its own name.
        /// </summary>
        public TimeSpan RoundtripLatency { get; set; }
        public ulong SystemCalcCapabilities { get; set; }
        public double GPUCalcCapabilities { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }

    public class cImmediateChange_R
    {
        public string ReqStatus { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    public class cRegEvent_S
    {
        public string MachineName { get; set; }
        public string EventDesc { get; set; }
        public DateTime LocalSystemTime { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }

    public class cRegEvent_R
    {
        public string ReqStatus { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    /// <summary>
    /// Init also has a static Hashtable field named MachineEvents. Inside Init the simple name
    /// resolves to that field, so this class must be written as GARNODEXData.MachineEvents there.
    /// </summary>
    public class MachineEvents
    {
        public string EventDesc { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class xRequestCancel_S
    {
        public string ConnectionInstance { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }

    public class xRequestCancel_R
    {
        public string ReqStatus { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    public class xRequestBinaries_S
    {
        public string AppBinariesNeeded { get; set; }
        public DateTime xCliTimeStamp { get; set; }
    }

    public class xRequestBinaries_R
    {
        /// <summary>
        /// Both Newtonsoft.Json and System.Text.Json write a byte array as one base64 string, which
        /// is about a third larger. For example, a 3 MB binary becomes about 4 MB of JSON text.
        /// </summary>
        public byte[] Binaries { get; set; }
        public string ReqStatus { get; set; }
        public DateTime xCliTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    public class xDroppedConns_S
    {
        public List<string> DroppedConnections { get; set; }
        public DateTime xCliTimeStamp { get; set; }
    }

    public class xDroppedConns_R
    {
        public string ReqStatus { get; set; }
        public DateTime xCliTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    public class AsyncRequestCompletion_S
    {
        /// <summary>
        /// This is spelled CausalityID here but CausalityId on cExecuteRequest and
        /// cExecuteResponse. A case-sensitive reader, such as System.Text.Json with default
        /// options, treats the two as different keys.
        /// </summary>
        public string CausalityID { get; set; }
        public string UniqueID { get; set; }
        public int ReturnCode { get; set; }
        public bool Cancelled { get; set; }
        public bool Timeout { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }

    public class AsyncRequestCompletion_R
    {
        public string ReqStatus { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    /// <summary>
    /// The property names ModelName and SizeVram are also the keys the data layer reads back from
    /// the stored JSON.
    /// </summary>
    public class LoadedModelStats
    {
        public string ModelName { get; set; }
        public DateTime ExpiresAt { get; set; }
        public long SizeVram { get; set; }
    }

    public class ModelsInVRam_S
    {
        public string MachineName { get; set; }
        public List<LoadedModelStats> ModelsInVRamNow { get; set; }
        public DateTime LatestModelExpiry { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }

    public class ModelsInVRam_R
    {
        public string Status { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    /// <summary>
    /// BlobStore's body; read with System.Text.Json, so the names are case-sensitive.
    /// </summary>
    public class BlobRequest
    {
        public string Action { get; set; }
        public string Data { get; set; }
        public string Id { get; set; }
        public string SetGuid { get; set; }
    }

    /// <summary>
    /// The only constructor takes the file id, so every response is built with one. A deserializer
    /// reading this type must bind the JSON FileId through the fileId parameter, because no
    /// parameterless constructor exists.
    /// </summary>
    public class BlobResponse
    {
        public string FileId { get; set; }

        public BlobResponse(string fileId)
        {
            FileId = fileId;
        }
    }
}
