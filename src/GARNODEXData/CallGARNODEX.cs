/*
 * Defines the data shapes of a work call and its telemetry: the caller's request and the lines
 * streamed back to it, the request and answer lines exchanged with a connection server, a timing
 * context, and per-application counters. Only two parts have behaviour. Properties marked with
 * SensitiveAttribute are set to null by AttributeProcessor.ProcessDataStructure before a record is
 * logged, and cAppTracking's counters are raised with Interlocked. xTelContext is a property of
 * both cExecuteRequest and cExecuteResponse, so one timing record can go out with the request and
 * come back on its answer lines.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;

namespace GARNODEXData
{
    /// <summary>
    /// Marks a member that TelviNix.AttributeProcessor clears before a record goes to telemetry.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SensitiveAttribute : Attribute
    {
    }

    /// <summary>
    /// A caller's work request (DoWork body).
    /// </summary>
    public class CallGARNODEX_S
    {
        public string Module { get; set; }
        public string Version { get; set; }
        public ExecutionHints Hints { get; set; }
        public string[] CmdLineParms { get; set; }
        /// <summary>
        /// ProcessDataStructure nulls this, Secr and ContextIn in place on the object it receives,
        /// so a request that must keep them after logging has to be copied before it is handed
        /// over.
        /// </summary>
        [Sensitive]
        public string[] FileAttachments { get; set; }
        public string Interpreter { get; set; }
        public string EndVisibleOutputSignal { get; set; }
        [Sensitive]
        public string Secr { get; set; }
        [Sensitive]
        public string ContextIn { get; set; }
        public string DbgForceClient { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        /// <summary>
        /// Nullable, so a body that omits it deserializes to null rather than 0, and a missing
        /// chunk number stays distinct from chunk 0.
        /// </summary>
        public int? ChunkNumber { get; set; }
        public string ChunkGroupID { get; set; }
    }

    /// <summary>
    /// One line of DoWork's streamed answer.
    /// </summary>
    public class CallGARNODEX_R
    {
        public TimeSpan GARNODEXInternalResponseTm { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string UniqueID { get; set; }
        public bool EndOfResponse { get; set; }
        public string ReqID { get; set; }
        public string Output { get; set; }
        public string ChunkGroupId { get; set; }
        public string ContextOut { get; set; }
        public int CallResponseCode { get; set; }
        public TimeSpan ExecutionTime { get; set; }
        public TimeSpan TotalProcessorTime { get; set; }
        public TimeSpan UserProcessorTime { get; set; }
        public long ExecutionWorkingSet { get; set; }
        public long ExecutionPrivateBytes { get; set; }
        public string ExceptionMessage { get; set; }
        /// <summary>
        /// WebSocketError is an enum whose zero value is Success, so an answer that never sets this
        /// reports Success.
        /// </summary>
        public WebSocketError wsError { get; set; }
    }

    /// <summary>
    /// The request TelviNix posts to a connection server's /api/GARNODEXInvokeEndPoint.
    /// </summary>
    public class cExecuteRequest
    {
        public xTelContext InternalTelContext { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public ExecutionHints Hints { get; set; }
        public string[] InputParms { get; set; }
        public string UniqueIndx { get; set; }
        public bool OnboardCommand { get; set; }
        public string Module { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// No property of this class carries [Sensitive], so ProcessDataStructure leaves
        /// FileAttachments, SecrPrincipal and Context unchanged if a cExecuteRequest is passed to
        /// telemetry.
        /// </summary>
        public string[] FileAttachments { get; set; }
        public string Interpreter { get; set; }
        public string EndVisibleOutputSignal { get; set; }
        public string SecrPrincipal { get; set; }
        public string Context { get; set; }
        public string CausalityId { get; set; }
        public bool PopulateBinaries { get; set; }
        public int NodeNumRoundtrips { get; set; }
    }

    /// <summary>
    /// One newline-delimited line of a connection server's answer.
    /// </summary>
    public class cExecuteResponse
    {
        public DateTime ServerTimeStamp { get; set; }
        public int ReturnCode { get; set; }
        public bool EndOfResponse { get; set; }
        public string Exception { get; set; }
        public string CausalityId { get; set; }
        public string Output { get; set; }
        public xTelContext InternalTelContext { get; set; }
        public string MYCSEndpoint { get; set; }
        public string MYCCEndpoint { get; set; }
        public TimeSpan MYCSDuration { get; set; }
        public ExecutionHints Hints { get; set; }
        public string UniqueIndx { get; set; }
        public string Context { get; set; }
        public TimeSpan ExecutionTime { get; set; }
        public TimeSpan TotalProcessorTime { get; set; }
        public TimeSpan UserProcessorTime { get; set; }
        public long ExecutionWorkingSet { get; set; }
        public long ExecutionPrivateBytes { get; set; }
        /// <summary>
        /// As on CallGARNODEX_R, a value that was never set reads as WebSocketError.Success.
        /// </summary>
        public WebSocketError wsError { get; set; }
    }

    /// <summary>
    /// Path and timing telemetry that travels with a request and its response.
    /// </summary>
    public class xTelContext
    {
        public string Sequence { get; set; }
        /// <summary>
        /// A point that was never stamped stays at default(DateTime), which is DateTime.MinValue,
        /// so readers must treat that value as unset rather than as a real time.
        /// </summary>
        public DateTime Point_1 { get; set; }
        public DateTime Point_2 { get; set; }
        public DateTime Point_3 { get; set; }
        public DateTime Point_4 { get; set; }
        public DateTime Point_5 { get; set; }
        public DateTime Point_6 { get; set; }
        public DateTime Point_7 { get; set; }
        public DateTime Point_8 { get; set; }
        public DateTime Point_9 { get; set; }
        public DateTime Point_10 { get; set; }
        public DateTime Point_11 { get; set; }
        public DateTime Point_12 { get; set; }
        /// <summary>
        /// These counts and flags default to 0 and false, so a context that was never filled in
        /// reads as zero candidates rather than as missing.
        /// </summary>
        public int NumCandidatePCs { get; set; }
        public int HowManyBusy { get; set; }
        public int NumWithModule { get; set; }
        public int NumOKToRouteTo { get; set; }
        public int NumWithModelInMem { get; set; }
        public int OutstandingCallsOnFoundPC { get; set; }
        public int MillsecondsSinceLastCall { get; set; }
        public string FoundUniqueID { get; set; }
        public bool IsGPUDependent { get; set; }
        public bool IsBroadDistribution { get; set; }
        public bool ClientWithoutModuleFoundNotOKToInstall { get; set; }
        public bool ScannedToLookForLeasyBusyMachine { get; set; }
        public bool AllRejectedAsBusy { get; set; }
        public bool DoesFoundPCHaveModule { get; set; }
        public bool OKToRouteToFoundPC { get; set; }
    }

    /// <summary>
    /// Per-application request counters; they are fields so the Incr* methods can be atomic.
    /// </summary>
    public class cAppTracking
    {
        /// <summary>
        /// These are public long fields because Interlocked.Increment needs a ref to a field, and a
        /// property cannot supply one. In a 32-bit process a plain read of a long is not atomic, so
        /// Interlocked.Read gives a consistent value there.
        /// </summary>
        public long Calls;
        public long SendError;
        public long Error;
        public long OK;
        /// <summary>
        /// No constructor creates Machines or Stats, so both are null until they are assigned.
        /// </summary>
        public List<string> Machines { get; set; }
        public cAppExecutionStats Stats { get; set; }
        public TimeSpan AvServiceRoundTripTm { get; set; }

        /// <summary>
        /// Each Incr method adds exactly one atomically, so concurrent callers lose no counts; at
        /// long.MaxValue the next increment wraps to long.MinValue.
        /// </summary>
        public void IncrCalls() => System.Threading.Interlocked.Increment(ref Calls);
        public void IncrOK() => System.Threading.Interlocked.Increment(ref OK);
        public void IncrErrors() => System.Threading.Interlocked.Increment(ref Error);
        public void IncrSendErrors() => System.Threading.Interlocked.Increment(ref SendError);
    }

    /// <summary>
    /// One set of an application's costs: elapsed and processor time, private bytes, working set
    /// and a time. Its properties have no synchronisation.
    /// </summary>
    public class cAppExecutionStats
    {
        public TimeSpan ExecutionTm { get; set; }
        public TimeSpan ProcessorTm { get; set; }
        public long PrivateBytes { get; set; }
        public long WorkingSet { get; set; }
        public DateTime Time { get; set; }
    }
}
