/*
 * Accepts a work call over HTTP, or from an in-process minion group, and picks a registered PC to
 * run the requested module. It forwards the call to that PC's endpoint and streams the PC's
 * line-by-line JSON results back to the caller. DoWorkWork drives the flow: it parses the call,
 * updates per-app stats, and rejects calls when average outstanding work per PC is too high. It
 * then checks the module zip exists, lets FinalizeClientSelection choose a PC and
 * DispatchWorktoGARNODEXConnsAsync forward the call, and reroutes when the PC is reported lost.
 * Shared state lives in Init and in each cRegistration_S, whose OutstandingCalls drives both load
 * rejection and PC choice.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Collections.Generic;
using GARNODEXData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Diagnostics;
using System.Data;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.InteropServices;
using TalvaRel;
using Microsoft.AspNetCore.Http.Features;

namespace TelviNix
{
    /// <summary>
    /// Holds only static members, so every request thread shares the same rr selector, HttpClient
    /// and Init state.
    /// </summary>
    public static class DoWork
    {
        /// <summary>
        /// Combines local time as yyyyMMdd:HHmmss.ffff, this instance's Init.GARNODEXInstance and a
        /// GUID in 32-digit N form, so IDs stay distinct even when two calls fall in the same
        /// ten-thousandth of a second.
        /// </summary>
        public static string GenerateCausalityId()
        {
            return $"{DateTime.Now:yyyyMMdd:HHmmss.ffff}-{Init.GARNODEXInstance}-{Guid.NewGuid():N}";
        }

        /// <summary>
        /// Azure Functions HTTP entry point, POST only; it passes a null minion so DoWorkWork reads
        /// the call from the request body and streams results into this response.
        /// </summary>
        [Function("DoWork")]
        public static async Task<IActionResult> RunAsync(
            [HttpTrigger(AuthorizationLevel.User, "post", Route = null)] HttpRequest req,
            ILogger log, CancellationToken cancellationToken) => await DoWorkWork(null, req, log, cancellationToken);

        /// <summary>
        /// A null InternalCall means an external HTTP call; a non-null one means a minion group is
        /// replaying its aggregated call, and chunks are handed to the minion instead of being
        /// written to HTTP. Every path through the try ends either in an early result (503, 404,
        /// 500 or a chunk acknowledgement) or in the empty result at the end, after the PC's output
        /// has been streamed. Requests and responses are returned to telemetry in the finally
        /// block.
        /// </summary>
        public static async Task<IActionResult> DoWorkWork(GARNODEXMinion InternalCall, HttpRequest req, ILogger log, CancellationToken cancellationToken)
        {
            // Reset from previous
            GARNODEXData.cExecuteRequest xc = new() { InternalTelContext = new xTelContext(), ServerTimeStamp = DateTime.UtcNow };
            // The response shares the request's server timestamp so both sides of the telemetry
            // start from one instant; xr is the record the finally block hands to TelemetryBuffer.
            GARNODEXData.cExecuteResponse xr = new() { ServerTimeStamp = xc.ServerTimeStamp };
            CallGARNODEX_S c = null;
            // Local-time start used for every round-trip duration below, including chunk timings
            // and the MYCSDuration written in finally.
            var intRoundTripStart = DateTime.Now;
            cRegistration_S SelectedPC = null;
            string respMessage = "";

            // Checked before the try, so a blocked call skips all counters and telemetry and still
            // answers 200 with a plain text message.
            if (Init.BlockNewRequests)
            {
                respMessage = "Not accepting requests at this time";
                return new OkObjectResult(respMessage);
            }

            try
            {
                // Get inputs
                string theCaller = GetCallerIpAddress(req);

                // An external call's JSON body is the CallGARNODEX_S; an internal call reuses the
                // aggregated call built by its minion group and never reads the body.
                if (InternalCall == null)
                {
                    var requestBody = await new StreamReader(req.Body).ReadToEndAsync();
                    c = JsonConvert.DeserializeObject<CallGARNODEX_S>(requestBody);
                }
                else
                {
                    c = InternalCall.AggregatedCall;
                }

                // s is the client-facing response object; it is filled from each line the PC
                // returns and re-serialized for every streamed chunk.
                CallGARNODEX_R s = new();
                // Registered before the busy check, so calls rejected as too busy still count
                // toward the app's Calls total.
                cAppTracking Track = AppTrackingRegistration(c);

                // We recieved a request so increment are atomic counter
                Interlocked.Increment(ref Init.NumCalls);
                // Received counts every call that gets past parsing while accepted is counted
                // after the busy check, so their difference includes the too-busy rejections.
                Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestsReceived);

                // check for a user import and to match to our Secr principal
                CheckAndExtractUserInfo(c);

                // Check for too busy
                var (isNotTooBusy, rejectionCode) = IsServiceTooBusy(xc, xr, ref respMessage);
                // On rejection the result is the 503 built by RejectCall; xr already carries
                // return code -3, so the finally block records the rejection JSON as Output.
                if (!isNotTooBusy)
                {
                    return rejectionCode;
                }

                // The cache is told about acceptances here and about rejections inside
                // IsServiceTooBusy, so both outcomes reach it.
                Init.MYCSCache.RequestAccepted();
                Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestsAccepted);

                // Do this to allow us to stream an acknowledgement message on the response prior to completing the request
                req.HttpContext.Response.StatusCode = 200;
                // Setting status and content type before any write lets the chunk writers flush
                // newline-delimited JSON while the remote PC is still working.
                req.HttpContext.Response.ContentType = "application/json";

                // handle chunking request on server
                if (InternalCall == null)
                {
                    // Only external calls are checked for chunking; an internal call already is
                    // the aggregate of its chunks.
                    if (GARNODEXMinion.IsMinionRequest(c))
                    {
                        // ProcessMinionChunks returns false on every path, so an external chunk
                        // request always ends here, either after its acknowledgement line has been
                        // written or with the -6 error result.
                        var (continueProcessing, custReturn) = await ProcessMinionChunks(req, log, xr, c, s, intRoundTripStart, Track, cancellationToken);
                        if (!continueProcessing)
                        {
                            respMessage = Newtonsoft.Json.JsonConvert.SerializeObject(custReturn);
                            return custReturn;
                        }
                    }
                }

                // Determine if the requested module is registered as an app, ensure there is something
                if (!IsModuleRegistered(c, out string ModuleBinaryName, out bool OnboardCommand))
                {
                    // No module registered to service this request
                    respMessage = "Requested module not registered";
                    // Return code -2 marks an unregistered module; SetErrorCode also sets
                    // EndOfResponse so telemetry sees the call as finished.
                    Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestErrors);
                    SetErrorCode(xr, -2);
                    return new NotFoundObjectResult(respMessage);
                }

                // Prep for remote call
                xc.Hints = c.Hints;
                xc.InputParms = c.CmdLineParms;
                xc.FileAttachments = c.FileAttachments;
                xc.Module = c.Module;
                xc.Interpreter = c.Interpreter;
                xc.OnboardCommand = OnboardCommand;
                xc.SecrPrincipal = c.Secr;
                xc.UniqueIndx = null;                 // filled in later
                xc.Version = c.Version;
                xc.Context = c.ContextIn;             // Pass client memory context, if any, back to client with execution request
                // Assign a causality id to be able to track this execution request as it flows through the system
                xc.CausalityId = GenerateCausalityId();
                xc.EndVisibleOutputSignal = c.EndVisibleOutputSignal;
                // Starts as success; dispatch replaces xr with the PC's last response, so this
                // value only remains if nothing is dispatched.
                xr.ReturnCode = 0;

                // Forced client for debug
                if (c.DbgForceClient != null)
                {
                    // The forced client is looked up in the in-memory cache first and then in the
                    // database, so a PC stored but not yet cached can still be forced.
                    cRegistration_S machineInfo = Init.MYCSCache.FindMachineInCache(c.DbgForceClient);
                    if (machineInfo == null)
                    {
                        GARNODEXDataLayer dbLayer = new();
                        machineInfo = dbLayer.FindMachine(c.DbgForceClient);
                        dbLayer.Close();
                    }

                    if (machineInfo != null)
                    {
                        // A forced PC bypasses FinalizeClientSelection, busy filtering and router
                        // checks; only the binary upload is still decided from its module list.
                        xc.UniqueIndx = machineInfo.UniqueIndx;
                        SelectedPC = machineInfo;

                        var forcedEndpoint = "https://" + SelectedPC.WebSockEndpointServer + "/api/GARNODEXInvokeEndPoint";
                        DetermineIfNeedToPopulateBinaries(c, SelectedPC, xc);
                        xr.MYCSEndpoint = req.Host.ToString();
                        xr.MYCCEndpoint = SelectedPC.WebSockEndpointServer;
                        // Forced calls dispatch once here; the retry loop below requires
                        // DbgForceClient to be null, so a lost forced PC is not replaced by
                        // another.
                        xr = await DispatchWorktoGARNODEXConnsAsync(req, InternalCall, c, s, forcedEndpoint, xc, SelectedPC, Track, intRoundTripStart, cancellationToken);
                    }
                    else
                    {
                        respMessage = "NOT FOUND: Forced client not found";
                        Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestErrors);
                        // -4 marks a forced client that neither the cache nor the database knows.
                        SetErrorCode(xr, -4);
                        return new NotFoundObjectResult(respMessage);
                    }
                }
                else
                {
                    // Finalize our client selection and assign the SelectedPC 
                    SelectedPC = FinalizeClientSelection(xc, ModuleBinaryName);
                }

                // Only normal selection can leave SelectedPC null here, because the forced branch
                // either sets it or returns.
                if (SelectedPC == null)
                {
                    // Might need to give a PC more time to free up
                    SelectedPC = RetryForAWhileIncaseOtherClientFreesUp(SelectedPC, xc, ModuleBinaryName);

                    // The retry polls for up to three seconds; a PC found then is counted as a
                    // retry rather than a failure.
                    if (SelectedPC == null)
                    {
                        // -1 means no PC could take the call; the app's tracking entry records a
                        // send error and the cached machine loads are printed.
                        respMessage = NoClientFoundCleanUp(Track);
                        Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestRetryFail);
                        SetErrorCode(xr, -1);
                        return new NotFoundObjectResult(respMessage);
                    }
                    else
                    {
                        Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestRetries);
                    }
                }


                var MachineName = SelectedPC.UniqueIndx.Split('>')[0];
                // Every PC exposes the same route on its own WebSockEndpointServer host, so
                // rerouting only changes the host part of the URL.
                var ConnsEndpoint = "https://" + SelectedPC.WebSockEndpointServer + "/api/GARNODEXInvokeEndPoint";

                // Dispatches until a response is not a lost-client result, removing each lost PC
                // and reselecting. The loop also stops once the cache holds no machines; if the
                // cache is already empty here, nothing is dispatched and the method ends with the
                // empty result. Forced clients never enter it.
                while (Init.MYCSCache.NumMachines() > 0 && c.DbgForceClient == null)
                {
                    xr.MYCSEndpoint = req.Host.ToString();
                    xr.MYCCEndpoint = SelectedPC.WebSockEndpointServer;
                    xr = await DispatchWorktoGARNODEXConnsAsync(req, InternalCall, c, s, ConnsEndpoint, xc, SelectedPC, Track, intRoundTripStart, cancellationToken);
                    // A null result means the stream ended without a usable line; it is not
                    // treated as a lost PC, so no reroute happens.
                    if (xr == null || !IsLostClient(xr))
                        break;

                    // Removing it from the cache keeps the fallback path of
                    // FinalizeClientSelection, which reads the whole cache, from picking the same
                    // PC again.
                    DeleteLostClient(SelectedPC);

                    // We call here to route to another PC
                    SelectedPC = FinalizeClientSelection(xc, ModuleBinaryName);

                    if (SelectedPC == null)
                    {
                        respMessage = NoClientFoundCleanUp(Track);
                        Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestRetryFail);
                        SetErrorCode(xr, -1);
                        return new NotFoundObjectResult(respMessage);
                    }

                    Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestRetries);
                }
            }
            catch (System.Exception e)
            {
                // Any exception from parsing, selection or dispatch lands here, including those
                // rethrown by DispatchWorktoGARNODEXConnsAsync.
                var ExceptionName = e.GetType().Name;
                log?.LogWarning("{ExceptionType} caught. Message: {Message}, StackTrace: {StackTrace}",
                ExceptionName, e.Message, e.StackTrace);

                // Frame 1 is one level above the current method; its file name and line are only
                // filled in when debug symbols are available.
                StackFrame sf = new StackFrame(1, true);
                Console.WriteLine($"{DateTime.Now}: {ExceptionName}: {e.Message} {sf.GetFileName()} {sf.GetFileLineNumber()}");

                // The inner message is appended because wrapped errors, such as the
                // HttpRequestException wrapped by dispatch, keep the useful detail inside.
                var ExceptionMsg = e.Message + ": " + (e.InnerException?.Message ?? "No inner exception");

                // If possible return detailed info
                if (xr != null)
                {
                    // The HResult becomes the telemetry return code, so the dispatch error for a
                    // stream without an end flag is recorded as -5.
                    xr.Exception = ExceptionMsg;
                    xr.ReturnCode = e.HResult;
                }
                Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestErrors);

                // The caller gets a 500 with only the outer message as Detail; the combined
                // message with the inner exception stays in telemetry.
                return new ObjectResult(new ProblemDetails
                {
                    Status = StatusCodes.Status500InternalServerError,
                    Title = "An unexpected error occurred",
                    Detail = e.Message
                })
                {
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }
            finally
            {
                // Let's write some tracking stats out to azure tables
                if (xr != null && c != null && !GARNODEXMinion.IsMinionRequest(c))
                {
                    // CausalityId is replaced by the JSON of
                    // AttributeProcessor.ProcessDataStructure applied to c.DeepCopy(), so the
                    // telemetry record carries that processed form of the whole call.
                    xr.CausalityId = JsonConvert.SerializeObject(AttributeProcessor.ProcessDataStructure(c.DeepCopy()));
                    // Total time spent in this function, from entry to the point telemetry is
                    // written.
                    xr.MYCSDuration = DateTime.Now - intRoundTripStart;
                    xr.MYCSEndpoint = req.Host.ToString();
                    if (SelectedPC != null)
                        xr.MYCCEndpoint = SelectedPC.WebSockEndpointServer;
                    else
                        xr.MYCCEndpoint = "";

                    // Only failed calls replace Output with the local message; the output returned
                    // by a PC on success is kept.
                    if (xr.ReturnCode != 0)
                        xr.Output = respMessage;

                    // Timing points reported on the response are first copied into the request's
                    // context, then a copy of that context is attached to the response, so the
                    // recorded entry merges both sides.
                    if (xc.InternalTelContext != null)
                    {
                        if (xr != null && xr.InternalTelContext != null)
                        {
                            CopyPathAndTimingTelemetry(xc, xr);
                        }
                        xr.InternalTelContext = xc.InternalTelContext.DeepCopy();
                    }

                    // One entry per finished non-minion call, including too-busy rejections and
                    // module-not-found errors, as long as the call was parsed.
                    TelemetryBuffer.Add(xr);
                }
            }

            // For HTTP calls the output was already written and flushed by
            // WriteResponseChunkAsync; internal callers collect it through their minion.
            return new EmptyResult();
        }

        /// <summary>
        /// Applies hysteresis on utilization: a calm service rejects at 75 percent or more, while
        /// one already flagged keeps rejecting until utilization falls below 62.5. The tuple's
        /// second item is only meaningful when the first is false.
        /// </summary>
        static private (bool, IActionResult) IsServiceTooBusy(GARNODEXData.cExecuteRequest xc, GARNODEXData.cExecuteResponse xr, ref string respMessage)
        {
            // Locking the cache serializes the read and update of Init.QueueMaxAchieved across
            // concurrent calls, and CurrentServiceUtilization relies on running under this lock.
            lock (Init.MYCSCache)
            {
                var UtilizationPerc = CurrentServiceUtilization();

                // If Not busy currently but whwere at our threshhold mark the StatusLine so we can reject incoming requests
                // if we are in GraceTime cooloff mode then require less utilization in orer to reset QueueMaxAchieved
                if ((!Init.QueueMaxAchieved && UtilizationPerc >= 75.0) || (Init.QueueMaxAchieved && UtilizationPerc >= 62.5))
                {
                    Init.QueueMaxAchieved = true;

                    // Reject the caller since the service is under too much load
                    var aResult = RejectCall(UtilizationPerc);
                    Init.MYCSCache.RequestRejected();
                    SetErrorCode(xr, -3);
                    // Sequence "TooBusy" marks the rejection in the request telemetry that the
                    // finally block attaches to the response.
                    xc.InternalTelContext.Sequence = "TooBusy";
                    respMessage = JsonConvert.SerializeObject(aResult);
                    return (false, aResult);
                }
                else if (Init.QueueMaxAchieved && UtilizationPerc <= 62.5)
                {
                    Init.QueueMaxAchieved = false;
                }
            }

            return (true, new EmptyResult());
        }

        /// <summary>
        /// Copies the sequence string and the twelve timing points reported by the remote side into
        /// the request context, overwriting the Point_1 and Point_2 values dispatch set there.
        /// </summary>
        private static void CopyPathAndTimingTelemetry(GARNODEXData.cExecuteRequest xc, GARNODEXData.cExecuteResponse xr)
        {
            xc.InternalTelContext.Sequence = xr.InternalTelContext.Sequence;
            xc.InternalTelContext.Point_1 = xr.InternalTelContext.Point_1;
            xc.InternalTelContext.Point_2 = xr.InternalTelContext.Point_2;
            xc.InternalTelContext.Point_3 = xr.InternalTelContext.Point_3;
            xc.InternalTelContext.Point_4 = xr.InternalTelContext.Point_4;
            xc.InternalTelContext.Point_5 = xr.InternalTelContext.Point_5;
            xc.InternalTelContext.Point_6 = xr.InternalTelContext.Point_6;
            xc.InternalTelContext.Point_7 = xr.InternalTelContext.Point_7;
            xc.InternalTelContext.Point_8 = xr.InternalTelContext.Point_8;
            xc.InternalTelContext.Point_9 = xr.InternalTelContext.Point_9;
            xc.InternalTelContext.Point_10 = xr.InternalTelContext.Point_10;
            xc.InternalTelContext.Point_11 = xr.InternalTelContext.Point_11;
            xc.InternalTelContext.Point_12 = xr.InternalTelContext.Point_12;
        }

        /// <summary>
        /// Collects the chunks of a split call into a Minions group and answers every chunk with a
        /// short acknowledgement; only the last chunk starts execution through Mobilize. The first
        /// item of the result is false on every path, so DoWorkWork always stops after this method.
        /// </summary>
        private static async Task<(bool, IActionResult)> ProcessMinionChunks(HttpRequest req, ILogger log, GARNODEXData.cExecuteResponse xr, CallGARNODEX_S c, CallGARNODEX_R s, DateTime intRoundTripStart, cAppTracking Track, CancellationToken cancellationToken)
        {
            try
            {
                // add this one minion to the list of candidates ready to send
                var minion = new GARNODEXMinion(c);
                // AddChunk is static, so the chunk is recorded in shared minion state in addition
                // to being wrapped in the minion object above.
                GARNODEXMinion.AddChunk(c);

                Minions minions;
                // The first chunk creates the group and adds it to Init.ListOfMinionGroups; later
                // chunks join the group found by c.ChunkGroupID, which matches the ID every
                // acknowledgement returns.
                if (GARNODEXMinion.IsFirstChunk(c))
                {
                    // Create a new minions list and add this one minion
                    minions = new Minions(minion);
                    Init.ListOfMinionGroups.Add(minions);
                }
                else
                {
                    // add this new minion to the list
                    // find the list to add to
                    minions = MinionManager.FindMinionsByID(c.ChunkGroupID);
                    minions.AddMinion(minion);
                }

                // If this is the last chunk arriving then bonza time to fire off execution
                // other wise constuct a response that we have received it. If last chunks return that we are executing.
                if (!GARNODEXMinion.IsLastChunk(c))
                {
                    // Construct last chunk resposnse
                    s.ChunkGroupId = minions.MinionsUniqueID;
                    // Each non-final chunk gets its own acknowledgement line carrying the group
                    // ID, with EndOfResponse set.
                    await WritePreResponseChunkAsync(req, c, s, Track, intRoundTripStart);

                    // Don't do anything until we receive the last chunk
                    return (false, new EmptyResult());
                }

                // Add the remaining connection info
                minions.AddConnectionAndStateInfo(req, log, cancellationToken);
                // Mobilize runs only after the last chunk, once the group holds the request,
                // logger and cancellation token of this final HTTP call.
                await minions.Mobilize();

                // Construct last chunk resposnse
                s.ChunkGroupId = minions.MinionsUniqueID;
                await WritePreResponseChunkAsync(req, c, s, Track, intRoundTripStart);
                return (false, new EmptyResult());   // Don't do anything until we receive the last chunk
            }
            catch (Exception e)
            {
                Interlocked.Increment(ref GARNODEXData.GARNODEXGlobals.gRequestErrors);
                // -6 marks a chunk-handling failure; the exception message and any inner message
                // become the result body.
                SetErrorCode(xr, -6);
                var minionProcessingError = new ObjectResult(e.Message + "; " + e.InnerException?.Message);
                return (false, minionProcessingError);
            }
        }

        /// <summary>
        /// Sets the return code and marks the response finished. Codes set in this file: -1 no PC,
        /// -2 module not registered, -3 too busy, -4 forced client unknown, -6 chunk failure; -5
        /// arrives through an exception HResult.
        /// </summary>
        static private void SetErrorCode(GARNODEXData.cExecuteResponse xr, int ErrorCode)
        {
            xr.ReturnCode = ErrorCode;
            xr.EndOfResponse = true;
        }

        /// <summary>
        /// Secr is parsed as JSON and its USERDOMAIN, USERNAME and USERDNSDomain values are read;
        /// text that is not valid JSON throws, which ends in DoWorkWork's catch.
        /// </summary>
        static private void CheckAndExtractUserInfo(GARNODEXData.CallGARNODEX_S c)
        {
            // check for a user import and to match to our Secr principal
            if (c.Secr != null)
            {
                dynamic jsonObject = JsonConvert.DeserializeObject(c.Secr);

                string domain = jsonObject.USERDOMAIN;
                string username = jsonObject.USERNAME;
                string dnsdomain = jsonObject.USERDNSDomain;

                // We have a joined machine
                if (!string.IsNullOrEmpty(domain) && !string.IsNullOrEmpty(dnsdomain))
                {
                }
            }
        }

        /// <summary>
        /// Turns one line from the PC into a client chunk: it stamps timings and IDs, updates app
        /// stats on the final chunk, registers async work, and writes the JSON line to HTTP unless
        /// the call is minion-driven. It returns the serialized chunk in both cases.
        /// </summary>
        static private async Task<string> WriteResponseChunkAsync(HttpRequest req, CallGARNODEX_S InternalCall, CallGARNODEX_S c, CallGARNODEX_R s, cRegistration_S SelectedPC, cAppTracking Track, cExecuteResponse xr, DateTime intRoundTripStart)
        {
            // Increment the calls in cache on the node (Finished with this endpoint and getting ready to renter the sproc back to the client.
            lock (SelectedPC)
            {
                // The lock is the same PC object dispatch locks for its counters, so this
                // increment cannot interleave with those updates.
                SelectedPC.CallsInCache++;
            }

            // Round trip time from perspective of TelviNix
            var intRoundTripStop = DateTime.Now;
            // Elapsed time from the start of DoWorkWork to this chunk, so later chunks of one call
            // report larger values.
            s.GARNODEXInternalResponseTm = intRoundTripStop - intRoundTripStart;
            s.ClientTimeStamp = c.ClientTimeStamp;
            s.ServerTimeStamp = DateTime.UtcNow;
            s.UniqueID = SelectedPC.UniqueIndx;
            s.EndOfResponse = xr.EndOfResponse;
            // ReqID carries the causality ID the PC echoed back in its response line.
            s.ReqID = xr.CausalityId;

            if (xr.InternalTelContext != null)
            {
                // Point_11 marks when this chunk left the server; dispatch sets Point_12 after the
                // final line.
                xr.InternalTelContext.Point_11 = s.ServerTimeStamp;
            }

            // Per-app stats are updated once per call, on the chunk flagged as the end.
            if (s.EndOfResponse)
                AppTrackingFinalization(SelectedPC, Track, xr, intRoundTripStart, intRoundTripStop);

            // Handle asynchronous execution and indicate via the InputParms.
            if (s.EndOfResponse)
                if ((xr.Hints & ExecutionHints.Async) > 0)
                    if (xr.ReturnCode == 0)
                    {
                        // A successful final chunk of a call hinted Async is stored as an async
                        // request row, and the row's ID is appended to the output, e.g. "ID: 42".
                        GARNODEXDataLayer db = new GARNODEXDataLayer();
                        var ID = db.InsertAsyncRequest(xr.UniqueIndx, c.Module, xr.CausalityId, DateTime.UtcNow);
                        db.Close();
                        s.Output += "ID: " + ID.ToString();
                    }

            // Marshall our response with transfer to client
            string responseMessage = Newtonsoft.Json.JsonConvert.SerializeObject(s);


            // Counted for every serialized chunk whether or not it is written to HTTP; RejectCall
            // prints this counter.
            Interlocked.Increment(ref Init.NumRoundTrips);

            // InternalCall here is the aggregated call, non-null only for minion-driven work,
            // whose chunks reach the minion through AddResponse instead.
            if (InternalCall == null)
            {
                // Newline-delimited JSON lets the client parse each chunk as it arrives, and the
                // flush sends it out now instead of at the end of the call.
                await req.HttpContext.Response.WriteAsync(responseMessage + "\n");
                await req.HttpContext.Response.Body.FlushAsync();
            }
            return responseMessage;
        }

        /// <summary>
        /// Writes a one-line acknowledgement for an uploaded chunk: ReqID is the chunk group ID and
        /// EndOfResponse is always true. Unlike WriteResponseChunkAsync it always writes to the
        /// HTTP response and touches neither PC counters nor app stats.
        /// </summary>
        private static async Task<string> WritePreResponseChunkAsync(HttpRequest req, CallGARNODEX_S c, CallGARNODEX_R s, cAppTracking Track, DateTime intRoundTripStart)
        {
            // Round trip time from perspective of TelviNix
            var intRoundTripStop = DateTime.Now;
            s.GARNODEXInternalResponseTm = intRoundTripStop - intRoundTripStart;
            s.ClientTimeStamp = c.ClientTimeStamp;
            s.ServerTimeStamp = DateTime.UtcNow;
            s.EndOfResponse = true;
            s.ReqID = s.ChunkGroupId;

            // Marshall our response with transfer to client
            string responseMessage = Newtonsoft.Json.JsonConvert.SerializeObject(s);

            Interlocked.Increment(ref Init.NumRoundTrips);

            await req.HttpContext.Response.WriteAsync(responseMessage + "\n");
            await req.HttpContext.Response.Body.FlushAsync();
            return responseMessage;
        }

        /// <summary>
        /// Builds the 503 "Service Too Busy" result and prints total calls, round trips and the
        /// utilization that caused the rejection.
        /// </summary>
        static private ObjectResult RejectCall(double PercUtilized)
        {
            var returnObj = new ObjectResult("Service Too Busy")
            {
                StatusCode = StatusCodes.Status503ServiceUnavailable
            };
            Console.WriteLine("--------------------------- Calls:{0}, RoundTrips: {1}, %Util: {2}%",
                Init.NumCalls.ToString(), Init.NumRoundTrips.ToString(), PercUtilized.ToString());
            return returnObj;
        }

        /// <summary>
        /// Decides whether the PC must receive the module zip. Onboard commands never need it;
        /// otherwise binaries are sent unless a module group name equals Module.E.Version ignoring
        /// case, e.g. Module "Resize" with Version 3 is matched by "resize.e.3".
        /// </summary>
        private static void DetermineIfNeedToPopulateBinaries(CallGARNODEX_S c, cRegistration_S SelectedPC, cExecuteRequest xc)
        {
            string ModGroupName = c.Module + ".E." + c.Version.ToString();
            bool bPopulate = true;

            if (xc.OnboardCommand)
            {
                xc.PopulateBinaries = false;
                return;
            }

            // A PC with no module list is treated as having nothing installed, so binaries are
            // sent.
            foreach (cModule entry in SelectedPC.ModulesInfo ?? new List<cModule>())
            {
                if (entry.ModuleGroupName.ToLower() == ModGroupName.ToLower())
                {
                    bPopulate = false;
                    break;
                }
            }
            xc.PopulateBinaries = bPopulate;
        }

        /// <summary>
        /// Return codes -1010 and -1011 say the PC's connection was lost before it answered.
        /// </summary>
        private static bool IsLostClient(cExecuteResponse xr)
        {
            return xr.ReturnCode == -1010 || xr.ReturnCode == -1011;
        }

        /// <summary>
        /// Removes the PC from the in-memory cache and from the database, so neither the candidate
        /// query nor the cache fallback should offer it to later calls.
        /// </summary>
        private static void DeleteLostClient(cRegistration_S SelectedPC)
        {
            // Delete node that caused error
            List<string> DeleteListWinners = new List<string>();
            DeleteListWinners.Add(SelectedPC.UniqueIndx);
            Init.MYCSCache.Delete(DeleteListWinners);
            GARNODEXDataLayer db = new GARNODEXDataLayer();
            db.DeleteMachine(SelectedPC.UniqueIndx);
            db.Close();
        }

        /// <summary>
        /// Blocks the thread with Thread.Sleep, trying selection every 500 ms up to 3000 ms, six
        /// attempts in all; a PC freed after 1.2 s is found on the third attempt at 1.5 s. The
        /// incoming SelectedPC is overwritten by each attempt.
        /// </summary>
        private static cRegistration_S RetryForAWhileIncaseOtherClientFreesUp(cRegistration_S SelectedPC, cExecuteRequest xc, string ModuleBinaryName)
        {
            // One more try to see if an agent opens up
            uint TotalThinkTime = 0;
            const int ThinkTimeSleep = 500;
            while (TotalThinkTime < 3000)
            {
                Thread.Sleep(ThinkTimeSleep);
                TotalThinkTime += ThinkTimeSleep;

                // See if we find a client
                SelectedPC = FinalizeClientSelection(xc, ModuleBinaryName);

                if (SelectedPC != null)
                {
                    Console.WriteLine("Found after retry");
                    break;
                }
            }

            return SelectedPC;
        }

        /// <summary>
        /// Average outstanding calls per cached PC times 100, e.g. 4 PCs with 1, 2, 0 and 0
        /// outstanding give 75. With no PCs the result is 0, so an empty cache never counts as
        /// busy; an exception while enumerating is printed and 0 is returned.
        /// </summary>
        public static double CurrentServiceUtilization()
        {
            double ret = 0;
            int NumPC = 0;
            int TotalOutstanding = 0;
            // Assume this function call is being called in a lock
            try
            {
                foreach (cRegistration_S entry in Init.MYCSCache.GetMachines())
                {
                    TotalOutstanding += entry.OutstandingCalls;
                    NumPC++;
                }

                // Determine utilization
                if (NumPC > 0)
                {
                    ret = ((double)TotalOutstanding / NumPC) * 100;
                }
                else
                {
                    ret = 0;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Records the failure in the app's tracking entry and returns the message DoWorkWork sends
        /// with its 404.
        /// </summary>
        static private string NoClientFoundCleanUp(cAppTracking Track)
        {
            string respMessage = "No PCs available";
            AppTrackingNoMachine(Track);

            // Console Log
            Console.WriteLine("Client not found");
            return respMessage;
        }

        /// <summary>
        /// Updates the app's OK or error count and folds this call into running means weighted by
        /// the calls already finished. Execution time, memory and processor time come from the PC's
        /// response, round-trip time from this server's own clock.
        /// </summary>
        private static void AppTrackingFinalization(cRegistration_S SelectedPC, cAppTracking Track,
            cExecuteResponse xr, DateTime intRoundTripStart, DateTime intRoundTripStop)
        {
            // Count is taken before the OK or error increment below, so it is the number of
            // finished calls the old averages stand for.
            var Count = Track.Error + Track.OK;

            // Update Statistics 
            if (xr == null || xr.ReturnCode != 0)
            {
                // A null response also counts as an error.
                Track.IncrErrors();
            }
            else
            {
                Track.IncrOK();
            }

            if (xr != null)
            {
                // An exception while averaging is swallowed, leaving the earlier averages in place
                // while the counters above are already updated.
                try
                {
                    // Running mean: new = (old × Count + value) / (Count + 1); with Count 3, an
                    // average of 100 ms and a new 200 ms, the result is (300 + 200) / 4 = 125 ms.
                    Track.Stats.ExecutionTm = TimeSpan.FromMilliseconds(Track.Stats.ExecutionTm.TotalMilliseconds * (Count)
                        + xr.ExecutionTime.TotalMilliseconds) / (Count + 1);
                    Track.Stats.PrivateBytes = ((Track.Stats.PrivateBytes * Count) + xr.ExecutionPrivateBytes) / (Count + 1);
                    Track.Stats.WorkingSet = ((Track.Stats.WorkingSet * Count) + xr.ExecutionWorkingSet) / (Count + 1);
                    Track.Stats.ProcessorTm = TimeSpan.FromMilliseconds(Track.Stats.ProcessorTm.TotalMilliseconds * (Count)
                        + xr.TotalProcessorTime.TotalMilliseconds) / (Count + 1);
                }
                catch
                {
                }
            }

            // AVerage Round Trip Tm
            Track.AvServiceRoundTripTm = TimeSpan.FromMilliseconds(Track.AvServiceRoundTripTm.TotalMilliseconds * (Count)
                        + (intRoundTripStop - intRoundTripStart).TotalMilliseconds) / (Count + 1);
        }

        /// <summary>
        /// Counts a send error, adds "None" to the app's machine list only once, and prints every
        /// cached machine's outstanding calls in cyan.
        /// </summary>
        private static void AppTrackingNoMachine(cAppTracking Track)
        {
            Track.IncrSendErrors();

            // Send ERror in Track
            if (!Track.Machines.Contains("None"))
                Track.Machines.Add("None");

            // Console Log
            Console.ForegroundColor = ConsoleColor.Cyan;
            foreach (var entry in Init.MYCSCache.GetDict())
            {
                Console.Write(entry.Value.MachineName + ": " + entry.Value.OutstandingCalls.ToString() + "; ");
            }
            Console.WriteLine(" ");
            Console.ResetColor();
        }

        /// <summary>
        /// The key is lowercase Module.E.Version, so calls differing only in case share one entry.
        /// Lookup and insert run under the dictionary's SyncRoot, so two first calls for the same
        /// app create only one entry; the call count is then raised through IncrCalls outside the
        /// lock.
        /// </summary>
        private static cAppTracking AppTrackingRegistration(CallGARNODEX_S c)
        {
            cAppTracking Track;

            string AppName = (c.Module + ".E." + c.Version.ToString()).ToLower();

            lock (((ICollection)Init.AppTrackingStats).SyncRoot)
            {
                // Record in tracking table
                if (!Init.AppTrackingStats.ContainsKey(AppName))
                {
                    Track = new cAppTracking
                    {
                        Calls = 0,
                        SendError = 0,
                        Error = 0,
                        Machines = new List<string>(),
                        OK = 0,
                        Stats = new cAppExecutionStats
                        {
                            ExecutionTm = new TimeSpan(0),
                            PrivateBytes = 0,
                            ProcessorTm = new TimeSpan(0),
                            Time = DateTime.UtcNow,
                            WorkingSet = 0
                        }
                    };

                    Init.AppTrackingStats.Add(AppName, Track);
                }
                else
                {
                    Track = Init.AppTrackingStats[AppName];
                }
            }

            Track.IncrCalls();
            return Track;
        }

        /// <summary>
        /// Searches the master app cache for a regular module zip named module.e.version.zip, then
        /// for an onboard command zip named module.s.zip, both ignoring case. With Module "Ping"
        /// and Version 2 it looks for "ping.e.2.zip", then "ping.s.zip"; the second match sets
        /// OnboardCommand and returns the bare module name.
        /// </summary>
        private static bool IsModuleRegistered(CallGARNODEX_S c, out string ModuleBinaryFileName, out bool OnboardCommand)
        {
            bool ret = false;
            string filepath;
            FileInfo[] fileArray;
            DirectoryInfo directory;

            OnboardCommand = false;

            // See if this module is onboarded
            ModuleBinaryFileName = c.Module + ".E." + c.Version.ToString() + ".zip";
            ModuleBinaryFileName = ModuleBinaryFileName.ToLower();
            // The directory is listed once, and both name checks scan the same array.
            directory = new DirectoryInfo(GARNODEXGlobals.gMasterAppCache);
            fileArray = directory.GetFiles();
            for (int i = 0; i < fileArray.Length; ++i)
            {
                filepath = fileArray[i].Name;

                if (filepath.ToLower() == ModuleBinaryFileName)
                {
                    ret = true;
                    break;
                }
            }

            // Haven't's found the desired module, perhaps it is one of the onboard commands?
            if (!ret)
            {
                var CommandCheck = c.Module + ".s.zip";
                CommandCheck = CommandCheck.ToLower();
                for (int i = 0; i < fileArray.Length; ++i)
                {
                    filepath = fileArray[i].Name;

                    if (filepath.ToLower() == CommandCheck)
                    {
                        OnboardCommand = true;
                        ModuleBinaryFileName = c.Module;
                        return (true);
                    }
                }
            }

            // For a regular module the out name drops .zip and the lowercasing, becoming
            // Module.E.Version as given; when nothing matched, the same name is returned with
            // false.
            ModuleBinaryFileName = c.Module + ".E." + c.Version.ToString();
            return (ret);
        }

        /// <summary>
        /// Posts the execute request to the PC and reads the streamed reply line by line, copying
        /// each line into s and writing it out. It returns the final response, returns null when
        /// the stream ends with no usable line, and rethrows every error after logging it.
        /// </summary>
        static private async Task<cExecuteResponse> DispatchWorktoGARNODEXConnsAsync(HttpRequest req, GARNODEXMinion InternalCall, CallGARNODEX_S c, CallGARNODEX_R s, string ConnsEndpoint,
            cExecuteRequest xc, cRegistration_S SelectedPC, cAppTracking Track, DateTime intRoundTripStart, CancellationToken cancellationToken)
        {
            cExecuteResponse xr = null;

            // Dispatch tasks to GARNODEXConns
            xc.NodeNumRoundtrips = SelectedPC.WorkitemsReturned;  // informational only, assist thottling node if abusing system by write large number of calls
            // The arrow separates the selection markers from whatever the remote side appends;
            // Point_1 is arrival at this server and Point_2 the send time.
            xc.InternalTelContext.Sequence += " --> ";
            xc.InternalTelContext.Point_1 = xc.ServerTimeStamp;
            xc.InternalTelContext.Point_2 = DateTime.UtcNow;
            // The whole execute request, including file attachments, is sent as one JSON body.
            var requestContent = new StringContent(JsonConvert.SerializeObject(xc), Encoding.UTF8, "application/json");


            using (var request = new HttpRequestMessage(HttpMethod.Post, ConnsEndpoint))
            {
                // Add unique ID to header
                request.Headers.Add("GARNODEXUniqueID", xc.UniqueIndx);

                // Set the JSON content in the message body
                request.Content = requestContent;
                var TransferStart = DateTime.Now;

                try
                {
                    // Track Pending Works Counts
                    lock (SelectedPC)
                    {
                        // Counters change under the PC object lock before sending, and the finally
                        // block below lowers OutstandingCalls and counts a returned item, so the
                        // pair stays balanced on success, error or cancellation.
                        SelectedPC.WorkitemsAssigned++;
                        SelectedPC.OutstandingCalls++;
                    }
                    // Set outside the lock; selection skips idle PCs whose LastRequestTime is
                    // under one second old.
                    SelectedPC.LastRequestTime = DateTime.Now;
                    // Send the request and stream the response using ResponseHeadersRead
                    using (var response = await HttpClientFactory.Instance.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        // A status outside the success range throws HttpRequestException, which
                        // the catch below wraps.
                        response.EnsureSuccessStatusCode();

                        using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken))
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                // "?" on the console marks a reply with no body at all; the method
                                // then returns null.
                                if (reader.EndOfStream)
                                {
                                    Console.Write("?");
                                }

                                // Each non-empty line is one complete cExecuteResponse JSON
                                // object, and xr always holds the latest one.
                                while (!reader.EndOfStream)
                                {
                                    var line = await reader.ReadLineAsync();
                                    if (!string.IsNullOrEmpty(line))
                                    {
                                        xr = JsonConvert.DeserializeObject<cExecuteResponse>(line);
                                        s.ClientTimeStamp = c.ClientTimeStamp;

                                        // Deserialize and extract other information from the response
                                        s.ContextOut = xr.Context;             //return challenge
                                        // s is reused across lines, so a field not set by a later
                                        // line keeps its earlier value; ExceptionMessage in
                                        // particular changes only when a line carries one.
                                        s.CallResponseCode = xr.ReturnCode;

                                        s.ExecutionTime = xr.ExecutionTime;   // Measurement in GARNODEXExec. When client and mycexec are in separate machines this shouldn't be used
                                        s.ExecutionWorkingSet = xr.ExecutionWorkingSet;
                                        s.ExecutionPrivateBytes = xr.ExecutionPrivateBytes;
                                        s.TotalProcessorTime = xr.TotalProcessorTime;
                                        s.UserProcessorTime = xr.UserProcessorTime;
                                        s.Output = xr.Output;
                                        if (xr.Exception != null)
                                        {
                                            s.ExceptionMessage = xr.Exception;
                                        }
                                        // These WebSocket errors delete the PC's database record,
                                        // not its cache entry, and pass the error on to the
                                        // client.
                                        if (xr.wsError == WebSocketError.ConnectionClosedPrematurely || xr.wsError == WebSocketError.InvalidState)
                                        {
                                            GARNODEXDataLayer db = new GARNODEXDataLayer();
                                            db.DeleteMachine(xc.UniqueIndx);
                                            db.Close();
                                            s.wsError = xr.wsError;
                                        }

                                        // Process and write response; a lost client's last line is not written when
                                        // DoWork routes the call to another PC.
                                        if (!(xr.EndOfResponse && IsLostClient(xr) && c.DbgForceClient == null))
                                            await WriteResponseChunkAsync(req, InternalCall?.AggregatedCall, c, s, SelectedPC, Track, xr, intRoundTripStart);
                                        // Minion-driven calls also receive each processed line
                                        // through AddResponse, including a lost client's final
                                        // line that is not written.
                                        if (InternalCall != null)
                                        {
                                            InternalCall.AddResponse(s);
                                        }

                                        // Exit loop if end of response is indicated
                                        if (xr.EndOfResponse)
                                        {
                                            if (xr.InternalTelContext != null)
                                            {
                                                // Point_12 stamps when the final line arrived;
                                                // DoWorkWork's finally copies it into the request
                                                // context.
                                                xr.InternalTelContext.Point_12 = DateTime.UtcNow;
                                            }
                                            return xr;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Lines that ended without an end flag are reported as an exception with
                    // HResult -5, while a body without usable lines returns null.
                    if (xr != null)
                        if (!xr.EndOfResponse)
                        {
                            throw new Exception("Response lacking end indicator") { HResult = -5 };
                        }

                    // if you want to detect if you reach the end without an End of Response
                    return null;
                }
                catch (HttpRequestException httpRequestEx)
                {
                    Console.WriteLine("HTTP Request Error: " + httpRequestEx.Message);
                    // Wrapped so DoWorkWork's catch shows this label with the original error as
                    // the inner message.
                    throw new Exception("HttpRequestException from GARNODEXConns", httpRequestEx);
                }
                catch (TaskCanceledException ex) // Handles request timeouts
                {
                    // HttpClient reports its own 600-second Timeout as TaskCanceledException too,
                    // as well as cancellation through the token.
                    Console.WriteLine("Request timed out: " + ex.Message);
                    throw;
                }
                catch (Exception e)
                {
                    Console.WriteLine("An unexpected error occurred: " + e.Message);
                    throw;
                }
                finally
                {
                    lock (SelectedPC)
                    {
                        SelectedPC.OutstandingCalls--;
                        SelectedPC.WorkitemsReturned++;
                    }
                }
            }
        }

        /// <summary>
        /// One selector shared by all requests and modules, so broad-distribution calls for
        /// different modules advance the same queue.
        /// </summary>
        private static readonly RoundRobinSelector rr = new RoundRobinSelector();

        /// <summary>
        /// A single HttpClient built once by the static constructor and reused for every dispatch,
        /// so connections to PC endpoints are pooled instead of opened per call.
        /// </summary>
        public static class HttpClientFactory
        {
            public static readonly HttpClient Instance;

            static HttpClientFactory()
            {
                var handler = new HttpClientHandler();

                Instance = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(600) // Default timeout, but adjustable per request
                };
            }
        }

        /// <summary>
        /// Hands out PC IDs in turn from a queue that is refilled from the current candidates once
        /// it runs dry; all access goes through one lock.
        /// </summary>
        public class RoundRobinSelector
        {
            private Queue<string> machineQueue;
            private HashSet<string> usedMachines;
            private readonly object _lock = new object(); // For thread safety in a multi-threaded environment

            public RoundRobinSelector()
            {
                lock (_lock)
                {
                    machineQueue = new Queue<string>();
                    usedMachines = new HashSet<string>();
                }
            }

            /// <summary>
            /// Rebuilds the queue from the candidates in list order, skipping duplicate IDs;
            /// candidates [A, B, A] queue A then B.
            /// </summary>
            public void ResetSelector(List<cRegistration_S> candidatePCs)
            {
                lock (_lock)
                {
                    machineQueue.Clear();
                    usedMachines.Clear();
                    foreach (var candidate in candidatePCs)
                    {
                        if (!machineQueue.Contains(candidate.UniqueIndx))
                        {
                            machineQueue.Enqueue(candidate.UniqueIndx);
                        }
                    }
                }
            }

            /// <summary>
            /// Candidates A, B and C yield A, B, C, then a refill and A again. The nested
            /// ResetSelector call takes the same lock again, which C# allows on the same thread. An
            /// ID from an earlier refill may be missing from the caller's current list, in which
            /// case the caller finds no PC.
            /// </summary>
            public string GetNextMachine(List<cRegistration_S> candidates)
            {
                lock (_lock)
                {
                    if (machineQueue.Count == 0)
                    {
                        // Reset if all machines have been used at least once
                        ResetSelector(candidates);
                        if (machineQueue.Count == 0)
                            return null; // No machines available
                    }

                    var nextMachine = machineQueue.Dequeue();
                    usedMachines.Add(nextMachine); // Track the use specifically
                    return nextMachine;
                }
            }
        }

        /// <summary>
        /// Builds a list of PCs holding the module and having at least one graphics card, then PCs
        /// without the module, each part limited to NumToReturn. The list is finally sorted by
        /// OutstandingCalls ascending.
        /// </summary>
        public static List<cRegistration_S> OrderedByModuleGPUCapability(List<cRegistration_S> Candidates, string Module, int MaxOutstandingRequests = 2, int NumToReturn = 20)
        {
            // prioritized keeps PCs listing a module group equal to Module, ignoring case; the
            // query runs lazily in the loop below.
            var prioritized = from regentry in Candidates where regentry.ModulesInfo != null && regentry.ModulesInfo.Any(p => p.ModuleGroupName.ToLower() == Module.ToLower()) select regentry;

            // Among prioritized PCs, those with a graphics card are taken first, at most
            // NumToReturn, and ordered by the first card's AdapterRam, largest first.
            List<cRegistration_S> retList = new List<cRegistration_S>();
            // add to list the prioritized with a GPU
            foreach (var entry in (from rregentry in (from gpuentry in prioritized where gpuentry.myGraphicsCards != null && gpuentry.myGraphicsCards.Count > 0 select gpuentry).Take(NumToReturn) orderby rregentry.myGraphicsCards[0].AdapterRam descending select rregentry).ToList())
            {
                retList.Add(entry);
            }

            // add to list all other without module preinstalled
            foreach (var entry in (from regentry in Candidates where regentry.ModulesInfo == null || regentry.ModulesInfo.All(p => p.ModuleGroupName.ToLower() != Module.ToLower()) select regentry).Take(NumToReturn))
            {
                retList.Add(entry);
            }

            // Sort by min outstanding calls
            retList.Sort(CompareRegInfo);

            return retList;
        }

        /// <summary>
        /// Builds the list from PCs that hold the module, at most NumToReturn, then PCs without it,
        /// and sorts the whole list by OutstandingCalls ascending. A PC holding the module is added
        /// once for each of its module entries whose group name matches.
        /// </summary>
        public static List<cRegistration_S> OrderedByModuleExecTime(List<cRegistration_S> Candidates, string Module, int MaxOutstandingRequests = 2, int NumToReturn = 20)
        {
            var prioritized = from regentry in Candidates where regentry.ModulesInfo != null && regentry.ModulesInfo.Any(p => p.ModuleGroupName.ToLower() == Module.ToLower()) select regentry;

            List<cRegistration_S> retList = new List<cRegistration_S>();
            // add to list the prioritized with the module already installed
            foreach (var tmp_entry in (from rregentry in prioritized select rregentry).Take(NumToReturn).ToList())
            {
                foreach (var entry in (from p in tmp_entry.ModulesInfo orderby p.AvModuleExecutionTime select p).ToList())
                {
                    if (entry.ModuleGroupName.ToLower() == Module.ToLower())
                        retList.Add(tmp_entry);
                }
            }

            // add to list all other without module preinstalled
            foreach (var entry in (from regentry in Candidates where regentry.ModulesInfo == null || regentry.ModulesInfo.All(p => p.ModuleGroupName.ToLower() != Module.ToLower()) select regentry).Take(NumToReturn))
            {
                retList.Add(entry);
            }

            // Sort by min outstanding calls
            retList.Sort(CompareRegInfo);

            return retList;
        }

        // Custom comparer function
        public static int CompareRegInfo(cRegistration_S x, cRegistration_S y)
        {
            // Compare null cases first
            if (x == null)
            {
                if (y == null)
                {
                    return 0; // Both are null, considered equal
                }
                else
                {
                    return -1; // x is null, y is not, so x is considered to come before y
                }
            }
            else if (y == null)
            {
                return 1; // y is null, x is not, so x is considered to come after y
            }

            // Compare based on OutstandingCalls property
            // This ensures that elements are sorted in ascending order of OutstandingCalls
            return x.OutstandingCalls.CompareTo(y.OutstandingCalls);
        }

        /// <summary>
        /// Scores each PC and orders highest first: module, GPU and data in memory 4; module and
        /// data in memory 3; module and GPU 2; module only 1; otherwise 0. LINQ ordering is stable,
        /// so within one score the earlier order by outstanding calls survives. The GPU list is
        /// only read when the module flag is set.
        /// </summary>
        public static void SortCandidatePCsModuleGPUInMem(ref List<cRegistration_S> CandidatePCs)
        {
            CandidatePCs = (from pc in CandidatePCs orderby (pc.TmpContainsModuleWereLookingFor && pc.myGraphicsCards.Count > 0 && pc.TmpDataInMem) ? 4 : (pc.TmpContainsModuleWereLookingFor && pc.TmpDataInMem) ? 3 : (pc.TmpContainsModuleWereLookingFor && pc.myGraphicsCards.Count > 0) ? 2 : pc.TmpContainsModuleWereLookingFor ? 1 : 0 descending select pc).ToList();
        }

        /// <summary>
        /// Chooses the PC for a call and records every decision in xc.InternalTelContext, whose
        /// Sequence collects letter markers &lt;A&gt; to &lt;K&gt;. Candidates come from HTQuery,
        /// busy ones are dropped and flagged, then a hint-specific order applies. Two passes look
        /// for an idle, routable PC holding the module; failing that, the least-busy cached machine
        /// is taken unless DontDeployNew is hinted. It also sets xc.UniqueIndx and
        /// xc.PopulateBinaries for dispatch.
        /// </summary>
        static cRegistration_S FinalizeClientSelection(cExecuteRequest xc, string ModuleBinaryName)
        {
            cRegistration_S SelectedPC = null;
            List<cRegistration_S> CandidatePCs = new List<cRegistration_S>();

            try
            {
                // Every step below writes into xc.InternalTelContext, so a missing context is
                // rejected at once and the catch turns it into no selection.
                if (xc == null || xc.InternalTelContext == null)
                {
                    throw new Exception("Unexpected Data structure issue");
                }

                // Get initial list of candidates
                HTQuery.ChooseCandidatePCs(ref CandidatePCs, ModuleBinaryName, xc, out bool NewVersionCallSignalReset, 10);
                // NumCandidatePCs and HowManyBusy hold the counts before and after busy PCs are
                // dropped; 10 candidates with 3 busy give 10 and 3.
                xc.InternalTelContext.NumCandidatePCs = CandidatePCs.Count;

                // Remove any PCs that have outstanding Calls
                CandidatePCs.RemoveAll(pc => pc.OutstandingCalls > 0);
                xc.InternalTelContext.HowManyBusy = xc.InternalTelContext.NumCandidatePCs - CandidatePCs.Count;

                // Let's figure out which of these servters are a candidate
                MarkPCRecsForComponentRouteInMem(xc, ModuleBinaryName, CandidatePCs);
                // LastModule and LastSetOfCandidatePCs keep this call's filtered list in shared
                // state, and every later selection overwrites them.
                Init.LastModule = ModuleBinaryName;
                Init.LastSetOfCandidatePCs = CandidatePCs;

                // Should we route to a GPU equipped PC that has the module in cache?
                if ((xc.Hints & ExecutionHints.GPUDependent) > 0)
                {
                    // GPU-hinted calls get the GPU ordering and are then regrouped by score, so
                    // PCs that have the module, a GPU and the model in memory come first.
                    CandidatePCs = DoWork.OrderedByModuleGPUCapability(CandidatePCs, ModuleBinaryName, 1, CandidatePCs.Count);
                    DoWork.SortCandidatePCsModuleGPUInMem(ref CandidatePCs);
                    xc.InternalTelContext.IsGPUDependent = true;
                }
                // Should we do a broad distribution with all candidates and send to next 
                else if ((xc.Hints & ExecutionHints.BroadDistribution) > 0)
                {
                    xc.InternalTelContext.IsBroadDistribution = true;

                    if (NewVersionCallSignalReset)
                    {
                        // reset the list of rr selectors to indicat no machine given the call requests is new (e.g first call of a new build)
                        // the logic in NewVersionCallSignalReset assures that this happens with each counter per build / version
                        rr.ResetSelector(CandidatePCs);
                    }

                    // pick target MachineName from the candidate list, returns null in the case it cannot find a suitable commute indicators
                    var MachineName = rr.GetNextMachine(CandidatePCs);

                    // pick the target PC from the candidate list
                    SelectedPC = CandidatePCs.FirstOrDefault(pc => pc.UniqueIndx == MachineName);

                    // Check if a matching PC is found and handle accordingly
                    if (SelectedPC == null)
                    {
                        // Handle the case where no matching PC is found
                        Console.WriteLine("No matching PC found for the selected machine name.");
                        // Context "None" and marker <A> show that the round-robin ID matched no
                        // current candidate; execution then continues to the general passes below.
                        xc.Context = "None";
                        xc.InternalTelContext.Sequence += "<A>";
                    }
                    else
                    {
                        // A PC with no module list gets binaries sent and is returned at once with
                        // marker <B>.
                        if (SelectedPC.ModulesInfo == null)
                        {
                            Console.WriteLine("Selected PC: " + UniqueIDAndPid(SelectedPC.UniqueIndx));
                            xc.Context = SelectedPC.UniqueIndx;
                            xc.UniqueIndx = SelectedPC.UniqueIndx;
                            xc.PopulateBinaries = true;
                            xc.InternalTelContext.Sequence += "<B>";
                            return SelectedPC;
                        }

                        // Binaries are sent only if none of the PC's module group names equals
                        // ModuleBinaryName ignoring case; the choice is returned with marker <C>.
                        xc.Context = SelectedPC.UniqueIndx;
                        xc.UniqueIndx = SelectedPC.UniqueIndx;
                        bool bPopulate = true;
                        foreach (cModule entry in SelectedPC.ModulesInfo)
                        {
                            if (ModuleBinaryName.ToLower() == entry.ModuleGroupName.ToLower())
                            {
                                bPopulate = false;
                                break;
                            }
                        }
                        xc.PopulateBinaries = bPopulate;
                        xc.InternalTelContext.Sequence += "<C>";
                        Console.WriteLine("Selected PC: " + UniqueIDAndPid(SelectedPC.UniqueIndx));
                        return SelectedPC;
                    }
                }
                else
                {
                    // Default order: module holders first, then the rest, all sorted by
                    // outstanding calls.
                    CandidatePCs = OrderedByModuleExecTime(CandidatePCs, ModuleBinaryName, 1, CandidatePCs.Count);
                }

                // Now try to select the best client to route a request towatds
                // First let's find a client that has the desired module with no outstanding calls, then any client with module pre-installed
                // then any busy client with minimal calls
                // the try local
                foreach (var entry in CandidatePCs)
                {
                    // First pass: the first PC in list order that has the module, no outstanding
                    // calls, a passed router check and no request in the last 1000 ms is chosen
                    // without binary upload. A PC never sent work has LastRequestTime at
                    // DateTime.MinValue and is not held back.
                    if (entry.ModulesInfo != null)
                        // we need a module we are looking for and with capacity to handle a new workload, One outstanding will be immministantly removed.
                        if (entry.TmpContainsModuleWereLookingFor && (entry.OutstandingCalls < 1))
                        {
                            if (entry.TmpOKToRouteTo)
                            {
                                if (entry.LastRequestTime != DateTime.MinValue)
                                {
                                    if ((DateTime.Now - entry.LastRequestTime).TotalMilliseconds < 1000)
                                    {
                                            continue; // Give it a chance to update it's cache which happens on the first call after 1 sec.
                                    }
                                }
                                xc.UniqueIndx = entry.UniqueIndx;
                                xc.PopulateBinaries = false;
                                SelectedPC = entry;
                                xc.InternalTelContext.Sequence += "<D>";
                                return SelectedPC;
                            }
                        }
                }

                // if we have made it here we need to consider routing by environment capability if we haven't excluded intelligent routing
                // from the hints header
                List<cRegistration_S> StaleCandidates = new List<cRegistration_S>();
                // Second pass: same module, idle and one-second rules, but the router check is
                // asked per matching module entry and answered from Init.RouteLookupTable when
                // cached. The break adds each PC at most once.
                List<cRegistration_S> OKCandidates = new List<cRegistration_S>();
                foreach (var entry in CandidatePCs)
                {
                    if (entry.ModulesInfo != null)
                        foreach (var reg_module in entry.ModulesInfo)
                        {
                            if (ModuleBinaryName.ToLower() == reg_module.ModuleGroupName.ToLower())
                            {
                                if (entry.OutstandingCalls < 1)
                                {
                                    if (ComponentRouteCheck(entry, reg_module, xc, ModuleBinaryName))
                                    {
                                        if (entry.LastRequestTime != DateTime.MinValue)
                                        {
                                            if ((DateTime.Now - entry.LastRequestTime).TotalMilliseconds < 1000)
                                            {
                                                continue; // Give it a chance to update it's cache which happens on the first call after 1 sec.
                                            }
                                        }
                                        OKCandidates.Add(entry);
                                        break;
                                    }
                                }
                            }
                        }
                }

                // Marker <E> shows that neither earlier pass returned a PC.
                xc.InternalTelContext.Sequence += "<E>";
                // now if we haven't found anything yet, lets look for stale pc registrations which should be removed by the regular cleanup cycle.
                bool bLookForAnyMachine = false;
                List<cRegistration_S> machines = null;
                // With OK candidates the pick is made among them without binary upload; otherwise,
                // unless DontDeployNew is hinted, every cached machine becomes eligible and
                // binaries are sent.
                if (OKCandidates.Count > 0)
                    machines = OKCandidates;
                else
                {

                    // some clients are allowed to define hints to do not auto deploy. In that case just return null here to indicate the we 
                    // should wait for a client to be built ready for this module.
                    if ((xc.Hints & ExecutionHints.DontDeployNew) > 0)
                    {
                        // try to resend to the client after pausing for a second perhaps
                        xc.InternalTelContext.ClientWithoutModuleFoundNotOKToInstall = true;
                        // Marker <F> and ClientWithoutModuleFoundNotOKToInstall record a refusal
                        // to deploy; DoWorkWork still retries for three seconds.
                        SelectedPC = null;
                        xc.InternalTelContext.Sequence += "<F>";
                        return SelectedPC;
                    }

                    bLookForAnyMachine = true;
                    // The fallback is the whole machine cache, so busy PCs and PCs that failed the
                    // router check can be chosen here.
                    machines = Init.MYCSCache.GetMachines();
                    xc.InternalTelContext.Sequence += "<G>";
                }

                // Finally select the machine with the least amount of outstanding work.
                // This condition could occur if we have a known machine in the rep info but that rep info isn't in the cache yet.
                int Low = 10;
                // The scan keeps the first machine with the fewest outstanding calls below 10;
                // counts [3, 1, 1] pick index 1, and if every machine has 10 or more, index stays
                // 0 and machines[0] is chosen.
                int index = 0;

                // Select agent based upon client endpoint
                for (int i = 0; i < machines.Count; ++i)
                {
                    // Each new minimum appends <H>, so counts [3, 1, 1] add it twice.
                    if (machines[i].OutstandingCalls < Low)
                    {
                        index = i;
                        Low = machines[i].OutstandingCalls;
                        xc.InternalTelContext.ScannedToLookForLeasyBusyMachine = true;
                        xc.InternalTelContext.Sequence += "<H>";
                    }
                }

                if (machines.Count > 0)
                {
                    SelectedPC = machines[index];
                    xc.UniqueIndx = SelectedPC.UniqueIndx;
                    // Binaries are sent only when the pick came from the whole cache.
                    xc.PopulateBinaries = bLookForAnyMachine;
                    xc.InternalTelContext.Sequence += "<I>";
                }
                else
                {
                    SelectedPC = null;
                    // Marker <J> means no OK candidates and an empty cache.
                    xc.InternalTelContext.AllRejectedAsBusy = true;
                    xc.InternalTelContext.Sequence += "<J>";
                }

                return SelectedPC;

            }
            catch (Exception ext)
            {
                // Errors add marker <K> and reach the final return null after the finally block.
                Console.WriteLine("Exception thrown in FinalizeClientSelection " + ext.Message);
                xc.InternalTelContext.Sequence += "<K>";
            }
            finally
            {
                // Obtain some information fior desired targets to be able to debug routing
                if (SelectedPC != null)
                {
                    // The finally block runs after every return in the try, and records
                    // diagnostics only when a PC was chosen.
                    xc.InternalTelContext.FoundUniqueID = SelectedPC.UniqueIndx;
                    xc.InternalTelContext.DoesFoundPCHaveModule = IsModBinaryNameInModuleGroupName(SelectedPC, ModuleBinaryName);
                    xc.InternalTelContext.OutstandingCallsOnFoundPC = SelectedPC.OutstandingCalls;
                    // Handle component route check
                    xc.InternalTelContext.OKToRouteToFoundPC = SelectedPC.TmpOKToRouteTo;

            // A PC never sent work has LastRequestTime at DateTime.MinValue, whose distance from
            // now is far larger than the milliseconds since system start in TickCount64, so
            // MillsecondsSinceLastCall is left unset for it.
            var TimeSpanTillLastConnection = DateTime.Now - SelectedPC.LastRequestTime;
            var millsecondsTimeSpanTillLastConnection = TimeSpanTillLastConnection.TotalMilliseconds;
            if (Math.Abs(millsecondsTimeSpanTillLastConnection) < Environment.TickCount64)
                xc.InternalTelContext.MillsecondsSinceLastCall = (int)millsecondsTimeSpanTillLastConnection;
                }
            }
            // Reached only after the catch, since every path through the try returns.
            return null;
        }

        /// <summary>
        /// Case-insensitive substring test of ModBinaryName within each module group name;
        /// "resize.e.3" is found in "Resize.E.3". Returns false when the PC, its module list or the
        /// name is missing.
        /// </summary>
        public static bool IsModBinaryNameInModuleGroupName(cRegistration_S registration, string ModBinaryName)
        {
            if (registration?.ModulesInfo == null || string.IsNullOrEmpty(ModBinaryName))
            {
                return false;
            }

            return registration.ModulesInfo.Any(module => !string.IsNullOrEmpty(module.ModuleGroupName) && module.ModuleGroupName.Contains(ModBinaryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resets the three Tmp flags on each candidate, then handles only the first module entry
        /// equal to ModuleBinaryName ignoring case. TmpOKToRouteTo comes from ComponentRouteCheck,
        /// and only routable PCs can get TmpDataInMem, when the model parameter is cached for that
        /// machine. The selection steps and SortCandidatePCsModuleGPUInMem read these flags.
        /// </summary>
        private static void MarkPCRecsForComponentRouteInMem(cExecuteRequest xc, string ModuleBinaryName, List<cRegistration_S> CandidatePCs)
        {
            foreach (var entry in CandidatePCs)
            {
                entry.TmpOKToRouteTo = false;
                entry.TmpContainsModuleWereLookingFor = false;
                entry.TmpDataInMem = false;

                if (entry.ModulesInfo != null)
                {
                    if (ModuleBinaryName != null)
                        foreach (var reg_module in entry.ModulesInfo)
                        {
                            if (ModuleBinaryName.ToLower() == reg_module.ModuleGroupName.ToLower())
                            {
                                entry.TmpContainsModuleWereLookingFor = true;
                                xc.InternalTelContext.NumWithModule++;

                                // Handle component route check
                                entry.TmpOKToRouteTo = ComponentRouteCheck(entry, reg_module, xc, ModuleBinaryName);
                                if (!entry.TmpOKToRouteTo)
                                    break;

                                xc.InternalTelContext.NumOKToRouteTo++;

                                // Handle in-mem model
                                var modelParm = DetermineParameter(reg_module.JsonValidationParam, xc.InputParms).ToLower();
                                // Models are looked up by lowercased machine name, and the
                                // parameter matches either as given or with ":latest", so "model1"
                                // matches "model1" and "model1:latest".
                                var inMemModelList = Init.ModelsInCache.GetModelsByMachine(entry.MachineName.ToLower());
                                var InMemFullSearchRequired = !(inMemModelList.Contains(modelParm) || inMemModelList.Contains(modelParm + ":latest"));
                                if (InMemFullSearchRequired)
                                    break;

                                entry.TmpDataInMem = true;
                                xc.InternalTelContext.NumWithModelInMem++;

                                break;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Runs the command through powershell.exe -Command, waits for exit and returns true on
        /// exit code 0, printing the redirected standard error otherwise. The command sits inside
        /// double quotes, so callers quote their paths with single quotes.
        /// </summary>
        private static bool RunPowerShellCommand(string command)
        {
            bool ret = false;
            using (var process = new System.Diagnostics.Process())
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-Command \"{command}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                process.StartInfo = startInfo;
                process.Start();

                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    Console.WriteLine("Error executing PowerShell command: " + process.StandardError.ReadToEnd());
                }
                else
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Asks the module's router.exe whether this PC may run the call with its parameters, and
        /// caches the answer per machine, module and parameter. Modules without JsonBlob are always
        /// routable, and any failure to find or run the router gives false.
        /// </summary>
        private static bool ComponentRouteCheck(cRegistration_S pC, cModule modInfo, cExecuteRequest xc, string moduleBinaryName)
        {
            bool result = false;
            string lookupKey = "";

            try
            {
                if (modInfo.JsonBlob != null)
                {
                    string paramd = DetermineParameter(modInfo.JsonValidationParam, xc.InputParms);

                    // The cache key is a JSON array of lowercase machine, module and parameter,
                    // e.g. ["pc1","resize.e.3","big"].
                    List<string> paramsForKeyList = new List<string>() { pC.MachineName.ToLower(), moduleBinaryName.ToLower(), paramd.ToLower() };
                    lookupKey = JsonConvert.SerializeObject(paramsForKeyList);

                    // A cached answer is returned without running the router; false answers are
                    // cached too, so a PC rejected once stays rejected for that parameter.
                    if (Init.RouteLookupTable.TryGetValue(lookupKey, out var cachedResult))
                    {
                        return cachedResult;
                    }

                    // Convert params and execute the router process if not cached
                    string[] Paramz = xc.InputParms;
                    string RouterExePath = "";

                    int WhichParamPosition = -1;
                    if (IsRouterExeAvailable(moduleBinaryName, out RouterExePath))
                    {
                        try
                        {
                            Process process = null;
                            try
                            {
                                // The same Process object is used twice: WHICHPARM runs first,
                                // then CallToDetermineWhetherCanRouteTo starts it again with
                                // ROUTETO arguments.
                                WhichParamPosition = WhichParameterNeededToVerifyIfRoute(RouterExePath, out process);

                                if (WhichParamPosition >= 0)
                                {
                                    // Dispose of the output from the WHICHPARM commmand 
                                    using (process)
                                    {
                                        result = CallToDetermineWhetherCanRouteTo(modInfo.JsonBlob, Paramz, process, WhichParamPosition);
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("WHICHPARM execution failed");
                                    process?.Dispose();
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Error executing router: " + e.Message);
                                process?.Dispose();
                            }
                        }
                        catch (Exception prepEx)
                        {
                            Console.WriteLine("Unexpected error preparing router execution: " + prepEx.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Router executable not available.");
                    }
                }
                else
                {
                    // Modules without JsonBlob can run anywhere; lookupKey stays empty, so nothing
                    // is cached for them.
                    result = true; // No JSON validation needed
                }

                // Update the static dictionary
                if (lookupKey != "")
                    Init.RouteLookupTable[lookupKey] = result;
            }
            catch (Exception ex)
            {
                // An error reaching here skips the cache write below it, so the check runs again
                // on the next call.
                Console.WriteLine("ComponentRouteCheck encountered an error: " + ex.Message); 
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Runs router.exe WHICHPARM and returns the parameter position it prints when it exits
        /// with 0, otherwise -1. The position follows DetermineParameter: 0 for all parameters, n
        /// for the n-th. Output that is not an integer makes ConvertStdoutToInt return null, and
        /// .Value then throws into ComponentRouteCheck's inner catch.
        /// </summary>
        private static int WhichParameterNeededToVerifyIfRoute(string RouterExePath, out Process process)
        {
            process = new Process();
            process.StartInfo.FileName = RouterExePath;
            process.StartInfo.Arguments = "WHICHPARM";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            // Output is read to the end before WaitForExit, so the process is not left waiting on
            // a full output pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode == 0)
            {
                return ConvertStdoutToInt(output).Value;    // Will assume non null
            }
            return -1;
        }

        /// <summary>
        /// Restarts the router with ROUTETO, the module's JSON blob and the chosen parameter, and
        /// returns true only when it exits with 0 and prints 0.
        /// </summary>
        private static bool CallToDetermineWhetherCanRouteTo(string JsonBlob, string[] Paramz, Process process, int paramIndex)
        {
            bool returnValue = false;
            if (paramIndex > -1)
            {
                // Ensure the paramIndex is within the valid range
                string parameter = DetermineParameter(paramIndex, Paramz);

                if (parameter != null)
                {
                    // Quotes inside the blob are doubled and line breaks removed so it stays one
                    // quoted argument, e.g. {"a":1} becomes {""a"":1}.
                    string RouterBlob = JsonBlob.Replace("\"", "\"\"");
                    RouterBlob = RouterBlob.Replace("\r", "").Replace("\n", "");

                    // The parameter was already quoted by EscapeArgument where it held spaces or
                    // quotes.
                    process.StartInfo.Arguments = "ROUTETO \"" + RouterBlob + "\" " + parameter;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;

                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        // Any other exit code or printed value leaves the answer false.
                        if (ConvertStdoutToInt(output).Value == 0)   // output should be value of 0 if the current machine can run the request
                        {
                            returnValue = true;
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"Invalid parameter index: {paramIndex}");
                }
            }
            else
            {
                Console.WriteLine("Failed to convert stdout to integer");
            }
            return returnValue;
        }


        /// <summary>
        /// Trims whitespace such as the trailing newline before parsing; text that is not an
        /// integer returns null instead of throwing.
        /// </summary>
        private static int? ConvertStdoutToInt(string stdout)
        {
            try
            {
                return int.Parse(stdout.Trim());
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Index is 1-based, and 0 joins all parameters with spaces: for ["a b", "c"], 1 gives "\"a
        /// b\"", 2 gives "c" and 0 gives "\"a b\" c". Any other index returns null.
        /// </summary>
        private static string DetermineParameter(int index, string[] paramz)
        {
            if (index > 0 && index <= paramz.Length)
            {
                return EscapeArgument(paramz[index - 1]);
            }
            else if (index == 0)
            {
                return string.Join(" ", paramz.Select(EscapeArgument));
            }

            return null;
        }

        /// <summary>
        /// Empty or null gives "\"\""; text with no space or double quote is returned unchanged;
        /// otherwise quotes are backslash-escaped and the whole is wrapped, so he said "hi" becomes
        /// "he said \"hi\"".
        /// </summary>
        private static string EscapeArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return "\"\"";
            }

            if (!arg.Contains(' ') && !arg.Contains('"'))
            {
                return arg;
            }

            var escaped = arg.Replace("\"", "\\\"");
            return $"\"{escaped}\"";
        }

        /// <summary>
        /// Makes sure router.exe exists in the module's folder under the master app cache,
        /// expanding the module zip when it does not. It returns true when the router was already
        /// there or when the second expansion exits with 0, and always reports the expected router
        /// path.
        /// </summary>
        private static bool IsRouterExeAvailable(string moduleBinaryName, out string RouterExePath)
        {
            bool ret = false;
            string MasterAppCache = GARNODEXData.GARNODEXGlobals.gMasterAppCache;
            string archivePath = System.IO.Path.Combine(MasterAppCache, moduleBinaryName + ".zip");
            string TempExpansion = System.IO.Path.Combine(MasterAppCache, "temp", moduleBinaryName);
            string FinalDestination = System.IO.Path.Combine(MasterAppCache, moduleBinaryName);
            string routerPath = System.IO.Path.Combine(FinalDestination, "router.exe");
            RouterExePath = routerPath;
            
            if (!System.IO.File.Exists(routerPath))
            {
                // Expand archive to temp directory
                string cmd = $"Expand-Archive -Path '{archivePath.Replace("'", "''")}' -DestinationPath '{TempExpansion.Replace("'", "''")}' -Force";
                // Expanding to a temp folder first means the final folder is only filled when the
                // zip holds router.exe at its root.
                RunPowerShellCommand(cmd);

                var TempRouterPath = System.IO.Path.Combine(TempExpansion, "router.exe");

                // Check if router.exe is present in temp
                if (System.IO.File.Exists(TempRouterPath))
                {
                    // Expand archive to final destination
                    cmd = $"Expand-Archive -Path '{archivePath.Replace("'", "''")}' -DestinationPath '{FinalDestination.Replace("'", "''")}' -Force";
                    // ret reflects only this second expansion's exit code.
                    ret = RunPowerShellCommand(cmd);
                }
                else
                {
                    Console.WriteLine("router.exe not found in the zip file. No expansion is performed.");
                }

                // Clean up: Delete the temp directory
                if (Directory.Exists(TempExpansion))
                {
                    // The temp copy is removed afterwards whether or not router.exe was found.
                    Directory.Delete(TempExpansion, true);
                }
            }
            else
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Module names htquery and dumpht, in any case, return true, with htquery output produced
        /// by HTQuery.HTQueryProc over a new, empty list. Every other name returns false.
        /// </summary>
        static bool IsSpecialRequest(CallGARNODEX_S c, out string strOut)
        {
            List<cRegistration_S> PCs = new List<cRegistration_S>();
            strOut = "";

            if (c.Module.ToLower() == "htquery")
            {
                strOut = HTQuery.HTQueryProc(PCs);
                return true;
            }

            if (c.Module.ToLower() == "dumpht")
            {
                return true;
            }

            if (c.Module.ToLower() == "algtuning")
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature: a certificate is accepted
        /// only when there are no policy errors, and any error is printed and refused.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
            return false;
        }

        // Post the request
        public static int PostToService(ref string returnStatus, WebRequest _request, dynamic HttpRequestData, out dynamic HttpResponseData)
        {
            // Sends HttpRequestData as a UTF-8 body on an already configured WebRequest and
            // returns 0 with the body text in HttpResponseData and the status description in
            // returnStatus. Any exception returns -1 and leaves HttpResponseData null.
            HttpResponseData = null;

            // convert request to UTF8
            byte[] byteArray = Encoding.UTF8.GetBytes(HttpRequestData);

            // Set the ContentLength property of the WebRequest.
            _request.ContentLength = byteArray.Length;

            // Get the request stream.
            Stream dataStream = _request.GetRequestStream();

            // Write the data to the request stream.
            dataStream.Write(byteArray, 0, byteArray.Length);

            // Close the Stream object.
            dataStream.Close();

            // 210000 ms is 210 seconds to wait for the response; ContentLength set above must
            // match the bytes written.
            _request.Timeout = 210000;
            DateTime CSend_SStart = DateTime.Now;
            try
            {
                CSend_SStart = DateTime.Now;
                var _response = _request.GetResponse();
                var HttpResponse = (HttpWebResponse)_response;
                returnStatus = HttpResponse.StatusDescription;

                // Get the stream containing content returned by the server.
                // The using block ensures the stream is automatically closed.
                using (dataStream = _response.GetResponseStream())
                {
                    // Open the stream using a StreamReader for easy access.
                    StreamReader reader = new StreamReader(dataStream);
                    HttpResponseData = reader.ReadToEnd();
                }
                // Close the response.
                _response.Close();
            }
            catch (WebException e)
            {
                TimeSpan ts = DateTime.Now - CSend_SStart;
                StackFrame sf = new StackFrame(1, true);
                // Prints the request's local path, the message, the HResult in hex and the caller
                // frame; WebException and other errors are handled the same way.
                Console.WriteLine("{0}: Call to Service {1} {2} failed: 0x{3:X} {4} {5}", DateTime.Now.ToString(), ((HttpWebRequest)_request).Address.LocalPath, e.Message, e.HResult, sf.GetFileName(), sf.GetFileLineNumber());

                // Handle time out
                if (e.HResult == -2146233079)
                {
                    // Only this HResult value produces the "Client timeout." status with the
                    // elapsed time; other errors leave returnStatus as passed in.
                    returnStatus = "Client timeout. " + ts.ToString() + "; ";
                }
                return -1;
            }
            catch (System.Exception e)
            {
                TimeSpan ts = DateTime.Now - CSend_SStart;
                StackFrame sf = new StackFrame(1, true);
                Console.WriteLine("{0}: Call to Service {1} {2} failed: 0x{3:X} {4} {5}", DateTime.Now.ToString(), ((HttpWebRequest)_request).Address.LocalPath, e.Message, e.HResult, sf.GetFileName(), sf.GetFileLineNumber());

                // Handle time out
                if (e.HResult == -2146233079)
                {
                    returnStatus = "Client timeout. " + ts.ToString() + "; ";
                }
                return -1;
            }

            return 0;
        }

        public static string UniqueIDAndPid(string UniqueID, ref string Machine, ref int Pid)
        {
            var MachineRest = UniqueID.Split("://");
            var PidRest = MachineRest[1].Split(">");
            Machine = MachineRest[0];
            Pid = Convert.ToInt32(PidRest[0]);
            return MachineRest[0] + "://" + PidRest[0];
        }

        /// <summary>
        /// Same split without the out values; selection uses it to print the chosen PC.
        /// </summary>
        public static string UniqueIDAndPid(string UniqueID)
        {
            var MachineRest = UniqueID.Split("://"); // split within MachineRest[1] the > and select down tyo the unniquie ID assoociated with the current execution epoch
            var PidRest = MachineRest[1].Split(">");
            return MachineRest[0] + "://" + PidRest[0];
        }
        // Function to get the caller's IP address
        static string GetCallerIpAddress(HttpRequest req)
        {
            // The first X-Forwarded-For entry wins, taken as sent and possibly a comma-separated
            // list; without it the connection's remote address is used, and the result can be
            // null.
            var ip = req.Headers["X-Forwarded-For"].FirstOrDefault();

            if (string.IsNullOrEmpty(ip))
            {
                ip = req.HttpContext.Connection.RemoteIpAddress?.ToString();
            }

            return ip;
        }
    }
}
