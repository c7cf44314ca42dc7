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
    public static class xRequestBinaries
    {
        [Function("xRequestBinaries")]

        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            string resp;
            xRequestBinaries_S xReqBinSent = new xRequestBinaries_S();
            xRequestBinaries_R xReqBinRcvd = new xRequestBinaries_R();

            try
            {
                string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
                xReqBinSent = JsonConvert.DeserializeObject<xRequestBinaries_S>(requestBody);
                string appBins = Path.GetFullPath(Path.Combine(gMasterAppCache, xReqBinSent.AppBinariesNeeded));
                // Only files inside the master app cache are served.
                if (appBins.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(gMasterAppCache)) + Path.DirectorySeparatorChar) && File.Exists(appBins))
                {
                    using BinaryReader binReader = new BinaryReader(new FileStream(appBins, FileMode.Open, FileAccess.Read));
                    long numOfBytes = new FileInfo(appBins).Length;
                    xReqBinRcvd.Binaries = binReader.ReadBytes((int)numOfBytes);
                    xReqBinRcvd.ReqStatus = "OK";
                }
                else
                {
                    xReqBinRcvd.ReqStatus = "File doesnt exist";
                    xReqBinRcvd.Binaries = null;
                }
                xReqBinRcvd.xCliTimeStamp = xReqBinSent.xCliTimeStamp;  //Used for telemetry
                xReqBinRcvd.ServerTimeStamp = DateTime.UtcNow;  //Used for telemetry
                resp = JsonConvert.SerializeObject(xReqBinRcvd);
            }
            catch (Exception e)
            {
                resp= "Exception: " + e.Message;
                xReqBinRcvd.ReqStatus = "Exception";
            }

            return new OkObjectResult(resp);
        }

    }
}
