/*
 * Builds a plain-text or JSON status report for an HTTP GET or POST, choosing the report from
 * query-string flags and reading shared static state held in Init, GARNODEXGlobals and
 * GARNODEXDataLayer. Run reads the flags and runs the branch for the first one that is true; with
 * none set, it returns one machine's runtime history or the whole cached machine list as JSON. The
 * event and runtime branches pass the optional Machine name to private helpers, which upper-case
 * it before looking it up in Init's tables. ListOfPCsWithModuleOrderedByExecTime ranks cached
 * machines by how fast they run a named module, and Run does not call it.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using GARNODEXData;
using System.Collections.Generic;
using System.Linq;

namespace TelviNix
{
    public static class CliQry
    {
        [Function("CliQry")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            // A missing Machine parameter converts to null, which the helpers read as a request
            // for every machine (events) or for the serialized machine list (runtime data).
            string MachineName = req.Query["Machine"];
            string Q = req.Query["Q"];
            // Convert.ToBoolean returns false for a missing parameter, accepts "true" or "false"
            // in any letter case, and throws FormatException for any other text, which nothing
            // here catches.
            bool ShowEvents = Convert.ToBoolean(req.Query["Evt"]);
            bool AlgTuning = Convert.ToBoolean(req.Query["AlgTuning"]);
            bool ExecTimes = Convert.ToBoolean(req.Query["ExecTimes"]);
            bool LastSetOfCand = Convert.ToBoolean(req.Query["Candidates"]);
            bool AppTracking = Convert.ToBoolean(req.Query["AppTrack"]);

            string responseMessage = "";
            // The body is read and parsed on every call, but respData is not used anywhere below,
            // so a body that is not JSON is ignored.
            string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
            Object respData = null;
            try
            {
                respData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestBody); //reading the response data my microservice client sent me .
            }
            catch (JsonException)
            {
            }

            // The flags are checked in a fixed order: Evt, AlgTuning, ExecTimes, Candidates,
            // AppTrack. If several are true, only the first one produces output.
            if (ShowEvents == true)
            {
                responseMessage = ReturnMachineEvents(ref MachineName);
            }
            else if (AlgTuning == true)
            {
                // Keeps machines that have more than 4 processors, have reported runtime data,
                // have a capability over 40000 and an average CPU over 1.0, sorted by highest
                // capability first. For example, 8 processors with capability 50000 and AvCPU 2.5
                // is listed, while capability exactly 40000 is left out because the test is
                // strict.
                var data = Init.MYCSCache.GetDict().Where((regentry) => regentry.Value.ProcessorCount > 4 && regentry.Value.RuntimeReceived && regentry.Value.SystemCalcCapability > 40000 && regentry.Value.RuntimeData.AvCPU > 1.0d).
                    OrderByDescending(p => p.Value.SystemCalcCapability);
                responseMessage = "";
                foreach (var me in data)
                {
                    // The key is written directly before "Proc:" with no separator between them.
                    responseMessage += me.Key + "Proc: " + me.Value.ProcessorCount.ToString() + " " + me.Value.SystemCalcCapability.ToString() + " " + me.Value.RuntimeData.AvCPU.ToString() + "\n";
                }
            }
            else if (ExecTimes == true)
            {
                // This branch leaves responseMessage empty, so the caller receives an empty body.
                Init.MYCSCache.DebugCallDBNow();
            }
            else if (LastSetOfCand == true)
            {
                responseMessage = "";
                // When the candidate list is null, the response stays empty.
                if (Init.LastSetOfCandidatePCs != null)
                    foreach (var me in Init.LastSetOfCandidatePCs)
                    {
                        responseMessage += me.UniqueIndx.Substring(0, 15);
                        responseMessage += "; Calc:";
                        responseMessage += me.SystemCalcCapability.ToString();
                        responseMessage += "; ExecTm:";

                        // Writes the average time of the first module whose name matches
                        // Init.LastModule in any letter case. If no module matches, the line ends
                        // right after "ExecTm:".
                        for (int x = 0; x < me.ModulesInfo.Count; x++)
                        {
                            if (me.ModulesInfo[x].ModuleGroupName.ToLower() == Init.LastModule.ToLower())
                            {
                                responseMessage += me.ModulesInfo[x].AvModuleExecutionTime.ToString();
                                break;
                            }
                        }

                        responseMessage += "\n";
                    }

            }
            else if (AppTracking == true)
            {
                responseMessage = "";
                if (Init.AppTrackingStats != null)
                {
                    var machines = Init.MYCSCache.GetMachines();
                    int slotstaken = 0;
                    // new DateTime(0L) equals DateTime.MinValue. These locals only exist to be
                    // handed to GetDebugInfo by ref.
                    DateTime earliestCallToDB = new DateTime(0L);
                    DateTime scheduledCallToDB = new DateTime(0L);
                    int totalRequests = 0;
                    int reqrejcount = 0;

                    // Fills all four values through ref parameters. Only the rejected and the total
                    // requests since the last database call are printed.
                    Init.MYCSCache.GetDebugInfo(ref earliestCallToDB, ref scheduledCallToDB, ref reqrejcount, ref totalRequests);

                    // Slots taken is the sum of OutstandingCalls over all machines, and the cursor
                    // size is the number of machines. For example, 10 machines with 3 outstanding
                    // calls in total print 3/10 (30.00%).
                    foreach (var x in machines)
                        slotstaken += x.OutstandingCalls;

                    int numslots = machines.Count;
                    double perctaken = slotstaken / (double)numslots * 100.0d;

                    responseMessage += "ReqReceived:" + GARNODEXGlobals.gRequestsReceived.ToString("#,###,###,##0") + "\n";
                    // The acceptance rate is accepted divided by received, times 100. For example,
                    // 950 of 1000 prints 950(95.00%). The "#,###,###,##0" format groups thousands,
                    // so 1234567 prints as 1,234,567.
                    responseMessage += "ReqAccepted:" + GARNODEXGlobals.gRequestsAccepted.ToString("#,###,###,##0") + "(" + (((double)GARNODEXGlobals.gRequestsAccepted) / ((double)GARNODEXGlobals.gRequestsReceived) * 100.0).ToString("#0.00") + "%)\n";
                    responseMessage += "ReqRetryOK:" + GARNODEXGlobals.gRequestRetries.ToString() + "\n";
                    responseMessage += "ReqRetryFail:" + GARNODEXGlobals.gRequestRetryFail.ToString() + "\n";
                    responseMessage += "ReqErrors:" + GARNODEXGlobals.gRequestErrors.ToString() + "\n";
                    responseMessage += "CursorSize: " + numslots.ToString() + "\n";
                    responseMessage += "Slots Taken: " + slotstaken.ToString() + "/" + numslots.ToString() + " (" + perctaken.ToString("#0.00") + "%)\n";
                    responseMessage += "RecentRequestsRejected: " + reqrejcount.ToString() + "/" + totalRequests.ToString() + "\n\n";

                    foreach (var me in Init.AppTrackingStats)
                    {
                        // Requests per second is the app's call count divided by the seconds since
                        // its Stats.Time. For example, 600 calls over 300 seconds prints 2.00.
                        TimeSpan sinceStatsTime = (DateTime.UtcNow - me.Value.Stats.Time);
                        double rps = me.Value.Calls / sinceStatsTime.TotalSeconds;

                        responseMessage += me.Key;
                        responseMessage += "; Calls:";
                        responseMessage += me.Value.Calls.ToString("#,###,###,##0");
                        responseMessage += "; OK:";
                        responseMessage += me.Value.OK.ToString("#,###,###,##0");
                        responseMessage += "; Error:";
                        responseMessage += me.Value.Error.ToString("#,###,###,##0");
                        // Prints the error rate and then its inverse. For example, 5 errors in
                        // 1000 calls gives 0.500% and "1 in 200".
                        responseMessage += "(" + (((double)me.Value.Error) / ((double)me.Value.Calls) * 100.0d).ToString("#0.000") + "%)-1 in ";
                        responseMessage += (1.0d / (((double)me.Value.Error) / ((double)me.Value.Calls))).ToString("#0") + " ";
                        responseMessage += "; SendError:";
                        responseMessage += me.Value.SendError.ToString("#,###,###,##0");
                        responseMessage += "(" + (((double)me.Value.SendError) / ((double)me.Value.Calls) * 100.0d).ToString("#0.000") + "%)";
                        responseMessage += "; Req/Sec:";
                        responseMessage += rps.ToString("#,###,###,##0.00");
                        responseMessage += "; RoundTrip:";
                        // The custom TimeSpan format prints minutes, seconds and milliseconds, so
                        // 1.2345 seconds shows as 0:01.234. Whole hours are not shown.
                        responseMessage += me.Value.AvServiceRoundTripTm.ToString(@"m\:ss\.fff");
                        responseMessage += "; ExecTm:";
                        responseMessage += me.Value.Stats.ExecutionTm.ToString(@"m\:ss\.fff");
                        responseMessage += "; ProcTm:";
                        responseMessage += me.Value.Stats.ProcessorTm.ToString(@"m\:ss\.fff");
                        responseMessage += "; PBytes:";
                        responseMessage += me.Value.Stats.PrivateBytes.ToString("#,###,###,##0");
                        responseMessage += "; WS:";
                        responseMessage += me.Value.Stats.WorkingSet.ToString("#,###,###,##0");

                        responseMessage += "\n\t Machines: ";

                        foreach (var x in me.Value.Machines)
                        {
                            responseMessage += x;
                            responseMessage += "; ";
                        }

                        // Uses local DateTime.Now against the data layer's start time. It is
                        // computed inside the app loop, so every app's block repeats the same
                        // figure. For example, 7200 calls in 7200 seconds prints 3,600.00
                        // (1.00/s).
                        TimeSpan sinceDBLayerStart = DateTime.Now - GARNODEXDataLayer.startTime;
                        double callsperhour = GARNODEXDataLayer.NumCalls * (3600d / sinceDBLayerStart.TotalSeconds);
                        responseMessage += " DBCalls/hour: " + callsperhour.ToString("###,##0.00") + " (" + (callsperhour / 3600d).ToString("###,##0.00") + "/s)";
                        responseMessage += "\n\n";
                    }
                }
            }
            else
            {
                // With no flag set, the Machine parameter decides between one machine's runtime
                // rows and the whole machine list.
                responseMessage = ReturnMachineRespData(ref MachineName);
            }
            
            // Every branch returns HTTP 200 with the built string, including the empty ones.
            return new OkObjectResult(responseMessage);
        }

        /// <summary>
        /// Returns a map from machine UniqueIndx to average execution time for Module, covering at
        /// most NumToReturn machines. It is empty when no machine qualifies.
        /// </summary>
        public static Dictionary<string, double> ListOfPCsWithModuleOrderedByExecTime(string Module, int MaxOutstandingRequests = 2, int NumToReturn = 20)
        {
            // The test "< MaxOutstandingRequests+1" allows up to MaxOutstandingRequests
            // outstanding calls. With the default of 2, machines with 0, 1 or 2 outstanding calls
            // qualify, and machines with 3 do not.
            var candidateList = Init.MYCSCache.GetDict().Values.Where((regentry) => regentry.ModulesInfo.Any((p) => p.ModuleGroupName.ToLower() == Module.ToLower()) && regentry.OutstandingCalls < MaxOutstandingRequests+1); //collect the list of machines that are candidates for allocation
            Dictionary<string, double>? outdict = new Dictionary<string, double>();

            // The machines are ordered by their fastest execution time of the module before Take
            // keeps NumToReturn of them. Add throws if one machine lists the same module name
            // twice under a case-insensitive match.
            foreach (var me in candidateList.OrderBy(pc => pc.ModulesInfo.Where(p => p.ModuleGroupName.ToLower() == Module.ToLower()).Min(p => p.AvModuleExecutionTime)).Take(NumToReturn))
                foreach (var x in me.ModulesInfo.OrderBy(p => p.AvModuleExecutionTime))
                    if (x.ModuleGroupName.ToLower() == Module.ToLower())
                        outdict.Add(me.UniqueIndx, x.AvModuleExecutionTime);

            return outdict;
        }

        /// <summary>
        /// Given a name, reports that machine's events. Otherwise it appends every cached machine's
        /// events, with a blank line between machines. Because the name is passed by ref,
        /// upper-casing it also changes the caller's variable.
        /// </summary>
        private static string ReturnMachineEvents(ref string MachineName)
        {
            string responseMessage = "";
            if (MachineName != null)
            {
                    PrintMachineEvents(ref MachineName, ref responseMessage);
             }
            else
            {
                var data = Init.MYCSCache.GetMachines();
                // The name is copied into a local so it can be passed by ref. A property cannot be
                // passed that way, and the copy keeps the upper-casing from touching the cached
                // registration.
                foreach (cRegistration_S? me in data)
                {
                    string? MachineNameVal = me.MachineName;
                    PrintMachineEvents(ref MachineNameVal, ref responseMessage);
                    responseMessage += "\n\n";
                }
            }
            return responseMessage;
        }

        /// <summary>
        /// Appends to responseMessage through ref and also returns it. Both callers rely on the
        /// ref, not on the return value.
        /// </summary>
        private static string PrintMachineEvents(ref string MachineName, ref string responseMessage)
        {
            MachineName = MachineName.ToUpper();
            // A Hashtable indexer returns null for a missing key, and that is what the null check
            // below relies on.
            // AddEventToMachineEvHT keeps a machine's events as a JArray once it has one.
            object events = Init.MachineEvents[MachineName];
            // A null entry becomes a null list. A stored value that is neither a JArray nor a
            // List<MachineEvents> makes the cast throw InvalidCastException.
            List<MachineEvents>? me = events is Newtonsoft.Json.Linq.JArray eventArr ? eventArr.ToObject<List<MachineEvents>>() : (List<MachineEvents>)events; //extracting the TDC data as list from the HashTable
            if (me != null)
            {
                responseMessage += "Machine: " + MachineName + "\n";
                responseMessage += "DateTime;\t\tEvents;\n\n";
                foreach (MachineEvents me1 in me)
                {
                    responseMessage += me1.TimeStamp.ToString() + ";" + "\t" + me1.EventDesc + ";" + "\n";
                }
            }
            else
                responseMessage += "{}";

            return responseMessage;
        }

        private static string ReturnMachineRespData(ref string MachineName)
        {
            string responseMessage;

            if (MachineName != null)
            {
                MachineName = MachineName.ToUpper();
                // GetValueOrDefault returns null for an unknown name, which leads to the "{}"
                // reply below.
                List<ClientRuntimePerformance> me = Init.MachineRuntimeStats.GetValueOrDefault(MachineName);
                if (me != null)
                {
                    responseMessage = "DateTime; AvCPU; AvPagesSec\n";
                    foreach (ClientRuntimePerformance me1 in me)
                    {
                        // The client timestamp is converted to the server's local time. Each row
                        // also carries SystemCalcCapability as a fourth field after the three
                        // columns named in the header.
                        responseMessage += me1.ClientTimeStamp.ToLocalTime().ToString() + "; " + me1.AvCPU.ToString() + "; " + me1.AvPgSec.ToString() + "; " + me1.SystemCalcCapability.ToString() + "\n";
                    }
                }
                else
                    responseMessage = "{}";
            }
            else
            {
                // Without a machine name, the whole machine list is returned as a JSON string.
                responseMessage = JsonConvert.SerializeObject(Init.MYCSCache.GetMachines()); //serializing to simplify returning the info to client
            }
            return responseMessage;
        }
    }
}
