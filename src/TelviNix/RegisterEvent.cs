/*
 * Records an event reported by a machine and acknowledges it. The body is deserialized and the
 * event is added to Init.MachineEvents through PeriodicUpdate.AddEventToMachineEvHT, which
 * upper-cases the machine name and keeps the latest 30 events per machine. No exception is caught
 * here, and a reply always carries ReqStatus OK.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using GARNODEXData;
using Newtonsoft.Json;
using static GARNODEXData.GARNODEXGlobals;

namespace TelviNix
{
    public static class RegisterEvent
    {
        [Function("RegisterEvent")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
            cRegEvent_S? regEventRcvd = JsonConvert.DeserializeObject<cRegEvent_S>(requestBody);
            cRegEvent_R regEventResp = new cRegEvent_R();

            PeriodicUpdate.AddEventToMachineEvHT(Init.MachineEvents, regEventRcvd.MachineName, regEventRcvd.EventDesc, regEventRcvd.LocalSystemTime);

            // Timestamps are echoed only for POST; otherwise they keep their defaults.
            if (req.Method == "POST")
            {
                regEventResp.ClientTimeStamp = regEventRcvd.ClientTimeStamp;  //Used for telemetry
                regEventResp.ServerTimeStamp = DateTime.UtcNow;  //Used for telemetry
            }
            regEventResp.ReqStatus = "OK";
            return new OkObjectResult(JsonConvert.SerializeObject(regEventResp));
        }

    }
}
