/*
 * Registers a client machine. Run deserializes the posted registration, passes a copy to a
 * background telemetry thread, and rejects old client versions, or every client while
 * Init.BlockNewClients is set. It then looks the machine up by ID: an unknown machine is filled in
 * and inserted with a derived unique index, while a known one only has its timestamp updated. Both
 * paths reply with an endpoint from Init.WebSockEndPoints and the echoed client timestamp.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Azure.Functions.Worker;
using GARNODEXData;
using TalvaRel;
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace TelviNix
{
    public static class ClientReg
    {
        public static System.Timers.Timer SessionCleanupTimer;

        [Function("ClientReg")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            Dictionary<string, List<ClientRuntimePerformance>> machineHash = Init.MachineRuntimeStats;
            
            GARNODEXData.cRegistration_S reqBody;

            cRegistration_R resp=new cRegistration_R();
            resp.ReqStatus = "Error";
            GARNODEXDataLayer dbC = null;
            try
            {
                string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
                reqBody = JsonConvert.DeserializeObject<cRegistration_S>(requestBody);


                GARNODEXData.cRegistration_S newPC;

                newPC = reqBody;


                // The thread starts before the version and block checks, so rejected registrations
                // still reach telemetry. It gets DeepCopy's result because the code below changes
                // newPC.
                Thread newThread = new Thread(() => TelemetryProcessor.PreProcessTelemetryAsync<cRegistration_S>(newPC.DeepCopy<cRegistration_S>(), Init.ConfigKey));
                newThread.Start();


                // The fourth dot-separated part of ClientVersion is read as a date; fewer than
                // four parts, or a part that is not a date, throws and ends in the catch.
                if (Convert.ToDateTime(reqBody.ClientVersion.Split(".")[3]) < new DateTime(2024, 5, 26))
                {
                    return new OkObjectResult("Client not supported");
                }

                if (Init.BlockNewClients)
                {
                    return new OkObjectResult("Not accepting clients right now");
                }

                // Built from the machine name, the process ID and the base64 text of RAM,
                // architecture, processor count and processor ID, so the same machine gets a new
                // value in a new process. A null ProcessorArch or ProcessorID throws here.
                string uniqueContextID = newPC.MachineName + "://" + newPC.ClientPid.ToString()+">"
                    +Convert.ToBase64String(Encoding.UTF8.GetBytes(newPC.PhysicalRam.ToString()))
                    + Convert.ToBase64String(Encoding.UTF8.GetBytes(newPC.ProcessorArch))
                    + Convert.ToBase64String(Encoding.UTF8.GetBytes(newPC.ProcessorCount.ToString()))
                    + Convert.ToBase64String(Encoding.UTF8.GetBytes(newPC.ProcessorID));

                dbC = new GARNODEXDataLayer();
                if (dbC.FindMachineByID(newPC.ID) == null)
                {
                    resp.SocketEndpoint = Init.WebSockEndPoints.Next();
                    resp.UniqueID = uniqueContextID;
                    resp.ReqStatus = "OK";
                    newPC.EndMarker = "************************************************\n";
                    newPC.WSConnected = false;
                    newPC.LastUpdatedUtc = DateTime.UtcNow;
                    newPC.WebSockEndpointServer = resp.SocketEndpoint;
                    newPC.UniqueIndx = uniqueContextID;

                    if(!dbC.Connected())
                    {
                        dbC.Connect();
                    }
                    // Passed by ref, so the insert can change newPC, whose ID is what the response
                    // returns below.
                    dbC.InsertMachine(ref newPC);
                    dbC.UpdateMachineTimeStamp(newPC.ID);
                    if (newPC.RuntimeData != null)
                    {
                        // Adds the runtime record to the shared Init.MachineRuntimeStats
                        // dictionary under the machine name.
                        PeriodicUpdate.AddRuntimeRecToMachineHT(machineHash, newPC.MachineName, newPC.RuntimeData);
                    }
                }
                else
                {
                    // This branch uses its own data layer instance and closes it; the dbC created
                    // above is closed in finally.
                    GARNODEXDataLayer dbC1 = new GARNODEXDataLayer();
                    dbC1.UpdateMachineTimeStamp(newPC.ID);
                    dbC1.Close();
                    resp.SocketEndpoint = Init.WebSockEndPoints.Next();
                    resp.UniqueID = uniqueContextID;
                    resp.ID = newPC.ID;
                    resp.ReqStatus = "OK";
                }


                resp.ID = newPC.ID;
                resp.ClientTimeStamp = newPC.RegClientTimeStamp;
                resp.ServerTimeStamp = DateTime.UtcNow;
                
            }
            catch (Exception e)
            {
                // Errors still return 200, with the plain word "Exception" instead of JSON.
                Console.WriteLine("ClientReg: " + e.Message);
                return new OkObjectResult("Exception");
            }
            finally
            {
                dbC?.Close();
            }

            return new OkObjectResult(JsonConvert.SerializeObject(resp));
        }
    }
}
