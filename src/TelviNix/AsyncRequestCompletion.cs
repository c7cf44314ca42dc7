/*
 * Records the outcome of an asynchronous request. The posted JSON supplies a causality ID, unique
 * ID, return code, and cancel and timeout flags, which UpdateAsyncRequest writes before the data
 * layer is closed. The reply echoes the client timestamp next to the server's UTC time.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Azure.Functions.Worker;
using GARNODEXData;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;

namespace TelviNix;

public static class AsyncRequestCompletion
{
    [Function("AsyncRequestCompletion")]
    public static async Task<IActionResult> Run([HttpTrigger(AuthorizationLevel.Function, "post", Route = null)] HttpRequest req,
        ILogger log)
    {
        string bodyAsString;
        AsyncRequestCompletion_S reqBody = new AsyncRequestCompletion_S();
        AsyncRequestCompletion_R resp = new AsyncRequestCompletion_R();

        try
        {
            string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
            reqBody = JsonConvert.DeserializeObject<AsyncRequestCompletion_S>(requestBody);

            GARNODEXDataLayer dbC = new GARNODEXDataLayer();
            dbC.UpdateAsyncRequest(reqBody.CausalityID, reqBody.UniqueID, reqBody.ReturnCode, reqBody.Cancelled,
                reqBody.Timeout);
            dbC.Close();
            resp.ReqStatus = "OK";
            resp.ClientTimeStamp = reqBody.ClientTimeStamp;
            resp.ServerTimeStamp = DateTime.UtcNow;
            bodyAsString = JsonConvert.SerializeObject(resp);
        }
        catch (Exception ex)
        {
            // Any failure, including a null object from an empty body, still returns 200, but with
            // plain "Exception: " text instead of JSON.
            bodyAsString = "Exception: " + ex.Message;
            resp.ReqStatus = "Exception";
        }

        return new OkObjectResult(bodyAsString);
    }
}
