/*
 * Sends the bytes of one file from the master app cache to a client. The requested name is
 * resolved under gMasterAppCache by BlobStore.ResolveBlobPath. A null result or a missing file
 * yields ReqStatus "File doesnt exist" with no binaries; otherwise the whole file is read into
 * memory and returned in the JSON reply. Timestamps are echoed in both cases, and any exception
 * comes back as text starting "Exception: " with HTTP 200.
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
    public static class xRequestBinaries
    {
        [Function("xRequestBinaries")]

        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            string resp;
            xRequestBinaries_S xReqBinRcvd = new xRequestBinaries_S();
            xRequestBinaries_R xReqBinResp = new xRequestBinaries_R();

            try
            {
                string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
                xReqBinRcvd = JsonConvert.DeserializeObject<xRequestBinaries_S>(requestBody);
                // Only files inside the master app cache are served.
                string appBins = BlobStore.ResolveBlobPath(gMasterAppCache, xReqBinRcvd.AppBinariesNeeded);
                if (appBins != null && File.Exists(appBins))
                {
                    using BinaryReader binReader = new BinaryReader(new FileStream(appBins, FileMode.Open, FileAccess.Read));
                    long numOfBytes = new FileInfo(appBins).Length;
                    // ReadBytes returns fewer bytes than requested if the file shrinks between the
                    // length check and the read.
                    xReqBinResp.Binaries = binReader.ReadBytes((int)numOfBytes);
                    xReqBinResp.ReqStatus = "OK";
                }
                else
                {
                    xReqBinResp.ReqStatus = "File doesnt exist";
                    xReqBinResp.Binaries = null;
                }
                xReqBinResp.xCliTimeStamp = xReqBinRcvd.xCliTimeStamp;  //Used for telemetry
                xReqBinResp.ServerTimeStamp = DateTime.UtcNow;  //Used for telemetry
                resp = JsonConvert.SerializeObject(xReqBinResp);
            }
            catch (Exception e)
            {
                resp= "Exception: " + e.Message;
                xReqBinResp.ReqStatus = "Exception";
            }

            return new OkObjectResult(resp);
        }

    }
}
