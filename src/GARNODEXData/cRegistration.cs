/*
 * Describes a client PC for registration: cRegistration_S carries its hardware, network, power,
 * load and module data, and cRegistration_R is the answer. cModule, NetAdapters and
 * ClientRuntimePerformance are the nested parts. Several members repeat values that the periodic
 * and immediate-change bodies in Messages.cs also carry, under other names.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using VideoAdapters = TelviNix.GetActiveServers.VideoAdapters;

namespace GARNODEXData
{
    /// <summary>
    /// A client PC as it registers (ClientReg body) and as the data layer reads it back from
    /// Machines; the Tmp* members are routing scratch values of DoWork.
    /// </summary>
    public class cRegistration_S
    {
        public int ID { get; set; }
        public int DBIdentity { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public string UniqueIndx { get; set; }
        public ulong UniqueIndxHash { get; set; }
        public string MachineName { get; set; }
        public string IPHostname { get; set; }
        /// <summary>
        /// cPeriodReg_S sends the addresses as IpAddrs. Only a body of this type fills IPAddresses.
        /// </summary>
        public string[] IPAddresses { get; set; }
        public string OSVer { get; set; }
        public string ProcessorArch { get; set; }
        public ulong PhysicalRam { get; set; }
        public int ProcessorCount { get; set; }
        public string ClientVersion { get; set; }
        public string ProcessorID { get; set; }
        public string Timezone { get; set; }
        public DateTime CurrentMachineTime { get; set; }
        public DateTime RegClientTimeStamp { get; set; }
        /// <summary>
        /// The periodic body calls the same list type NetAdapters and the video list
        /// GraphicsAdapters, while this class uses myAdapters and myGraphicsCards.
        /// </summary>
        public List<NetAdapters> myAdapters { get; set; }
        public List<VideoAdapters> myGraphicsCards { get; set; }
        public string ListenSocketAddr { get; set; }
        public bool WSConnected { get; set; }
        public bool OnACPower { get; set; }
        public int BatteryPerc { get; set; }
        public uint IdleSeconds { get; set; }
        public TimeSpan RoundtripLatency { get; set; }
        public TimeSpan OSRuntime { get; set; }
        public bool RuntimeReceived { get; set; }
        /// <summary>
        /// ClientRuntimePerformance has a member with the same name, so one registration can hold
        /// two values that need not agree.
        /// </summary>
        public ulong SystemCalcCapability { get; set; }
        public double GPUCalcCapability { get; set; }
        public int OutstandingCalls { get; set; }
        public double ServiceCallsPerHour { get; set; }
        public string WebSockEndpointServer { get; set; }
        public ClientRuntimePerformance RuntimeData { get; set; }
        public List<cModule> ModulesInfo { get; set; }
        public int ClientPid { get; set; }
        public string EndMarker { get; set; }
        public int CallsInCache { get; set; }
        public int WorkitemsAssigned { get; set; }
        public int WorkitemsReturned { get; set; }
        public DateTime LastRequestTime { get; set; }
        public bool TmpContainsModuleWereLookingFor { get; set; }
        public bool TmpDataInMem { get; set; }
        public bool TmpOKToRouteTo { get; set; }
    }

    public class cRegistration_R
    {
        public string ReqStatus { get; set; }
        public string SocketEndpoint { get; set; }
        public string UniqueID { get; set; }
        public int ID { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }

    public class cModule
    {
        public string ModuleGroupName { get; set; }
        /// <summary>
        /// The averages and deviation are doubles, but the RAM figures are ulong, so they cannot be
        /// negative and JSON must give them as whole numbers.
        /// </summary>
        public double AvModuleExecutionTime { get; set; }
        public double StDevModuleExecutionTime { get; set; }
        public double AvModuleProcessorTm { get; set; }
        public ulong AvModuleRamUseWS { get; set; }
        public ulong AvModuleRamUsePB { get; set; }
        public string JsonBlob { get; set; }
        public int JsonValidationParam { get; set; }
    }

    public class NetAdapters
    {
        /// <summary>
        /// Both common JSON serializers write this enum as its number by default. For example,
        /// Ethernet is 6 and Wireless80211 is 71, and readers must map those numbers back.
        /// </summary>
        public NetworkInterfaceType NetType { get; set; }
        public string[] GatewayAddresses { get; set; }
    }

    public class ClientRuntimePerformance
    {
        public double AvCPU { get; set; }
        public double PercCPUOver80 { get; set; }
        public double AvMemAvailable { get; set; }
        public double AvPgSec { get; set; }
        public double PercPgSecOver500 { get; set; }
        public double AvDiskQ { get; set; }
        public double PercDiskQOver20 { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public ulong SystemCalcCapability { get; set; }
    }
}
