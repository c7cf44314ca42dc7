using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Azure.Functions.Worker;
using System.Threading.Tasks;
using GARNODEXData;
using Newtonsoft.Json;
using static GARNODEXData.GARNODEXGlobals;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;

namespace TelviNix
{
    /// <summary>
    /// A machine reports in periodically. A known machine gets a DB update and a runtime record; an
    /// unknown one gets only "Not found".
    /// </summary>
    public static class PeriodicUpdate
    {
        [Function("PeriodicUpdate")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            // An alias of Init.MachineRuntimeStats, so the records below change the shared table
            // in place.
            Dictionary<string, List<ClientRuntimePerformance>> machineHash = Init.MachineRuntimeStats;
            var resp = new cPeriodReg_R { ReqStatus = "Error" };
            GARNODEXDataLayer garnoDexDataLayer = null;
            try
            {
                string requestBody = await new StreamReader(req.Body).ReadToEndAsync();

                cPeriodReg_S? receivedData = JsonConvert.DeserializeObject<cPeriodReg_S>(requestBody);
                garnoDexDataLayer = new GARNODEXDataLayer();
                // An unknown UniqueID skips both the DB write and the runtime record. A null body
                // throws here.
                if (garnoDexDataLayer.FindMachineByIndx(receivedData.UniqueID, true) != null)
                {
                    if (!garnoDexDataLayer.Connected())
                    {
                        garnoDexDataLayer.Connect();
                    }
                    garnoDexDataLayer.UpdateMachine(receivedData);
                    AddRuntimeRecToMachineHT(machineHash, receivedData.MachineName, receivedData.RuntimeData);

                    resp.ReqStatus = "OK";
                }
                else
                {
                    resp.ReqStatus = "Not found";
                }

                resp.ClientTimeStamp = receivedData.ClientTimeStamp; //Used for telemetry
                resp.ServerTimeStamp = DateTime.UtcNow; //Used for telemetry
            }
            catch
            {
                // Any failure answers a plain "Exception" with HTTP 200. The finally block still
                // closes the data layer.
                return new OkObjectResult("Exception");
            }
            finally
            {
                // The data layer is null when the failure came before it was created.
                garnoDexDataLayer?.Close();
            }

            return new OkObjectResult(JsonConvert.SerializeObject(resp));
        }  

        /// <summary>
        /// Keeps at most 30 events per machine and drops the oldest first.
        /// </summary>
        public static void AddEventToMachineEvHT(Hashtable machineEvents, string MachineName, string strEventDesc, DateTime eventTm)
        {
            // CliQry looks machines up by the upper-cased name.
            MachineName = MachineName.ToUpper();
            // Events of one machine are read, changed and written back as a whole, so concurrent
            // registrations take the table's lock.
            lock (machineEvents.SyncRoot)
            {
                if (!machineEvents.ContainsKey(MachineName))
                {
                    // A new machine starts with a List, which is not a JArray, so its first event
                    // replaces it with a JArray.
                    machineEvents.Add(MachineName, new List<MachineEvents>());
                }

                if (strEventDesc != null)
                {
                    try
                    {
                        // Ensure machineEvents[MachineName] is a JArray
                        if (!(machineEvents[MachineName] is JArray eventArr))
                        {
                            eventArr = new JArray();
                            machineEvents[MachineName] = eventArr;
                        }

                        // Convert JArray to List<Dictionary<string, object>>
                        var eventsList = eventArr.ToObject<List<Dictionary<string, object>>>();
                        // At 30 events one is removed before the new one is added, so the count
                        // stays at 30.
                        if (eventsList.Count >= 30)
                        {
                            eventsList.RemoveAt(0); // Remove the oldest event if limit is exceeded
                        }

                        // Create a new dictionary for the event
                        var newEvent = new Dictionary<string, object>
                        {
                            { "EventDesc", strEventDesc },
                            { "TimeStamp", eventTm }
                        };

                        // Add the new event to the list
                        eventsList.Add(newEvent);

                        // Update machineEvents[MachineName] with the modified list
                        machineEvents[MachineName] = JArray.FromObject(eventsList);
                    }
                    catch (Exception ex)
                    {
                        // The stored array is only replaced after success, so a failure leaves the
                        // machine's events unchanged.
                        Console.WriteLine(ex.ToString());
                    }
                }
            }
        }

        public static void AddRuntimeRecToMachineHT(Dictionary<string, List<ClientRuntimePerformance>> machineHash, string MachineName, ClientRuntimePerformance RuntimeData)
        {
            // Dictionary implements ICollection. Its SyncRoot is the lock shared by all callers of
            // this method.
            ICollection _icollection = machineHash as ICollection;
            // CliQry looks machines up by the upper-cased name.
            MachineName = MachineName.ToUpper();
            // A null table does nothing, but a null MachineName has already thrown above.
            if (machineHash != null)
            {
                // The key check, the count check and the change all take one lock, so two reports
                // can neither add the machine twice nor both drop the oldest record.
                lock (_icollection.SyncRoot)
                {
                    if (!machineHash.ContainsKey(MachineName))
                    {
                        machineHash.Add(MachineName, new List<ClientRuntimePerformance>());
                    }
                    // A null RuntimeData still registers the machine with an empty list.
                    if (RuntimeData != null)
                    {
                        var myList = machineHash[MachineName];
                        // At 30 records the oldest is removed first, so the list never exceeds 30.
                        if (myList.Count >= 30)
                        {
                            myList.RemoveAt(0);
                        }
                        myList.Add(RuntimeData);
                    }
                }
            }

        }

    }
}
