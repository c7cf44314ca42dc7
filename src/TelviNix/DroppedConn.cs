/*
 * An HTTP function reads a JSON list of dropped connections from the request body. It deletes
 * those entries from the shared Init.MYCSCache, then passes the same list to the data layer's
 * MarkDroppedConns. On success it returns a JSON status object that echoes the client timestamp
 * next to the server UTC time. Every outcome, including failure, is sent as 200 OK.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;


namespace TelviNix 
{
    public static class DroppedConn
    {
        [Function("xDroppedConn")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req, ILogger log)
        {
            string responseBody = "";
            var data = new GARNODEXData.xDroppedConns_S();
            var rData = new GARNODEXData.xDroppedConns_R();
            GARNODEXDataLayer myclient = null;

            try
            {
                string? requestBody = await new StreamReader(req.Body).ReadToEndAsync();

                data = JsonConvert.DeserializeObject<GARNODEXData.xDroppedConns_S>(requestBody);

                // The cache is cleared before the data layer call, so a later data layer failure
                // still leaves those entries deleted; a null deserialization result throws here
                // and takes the catch path.
                Init.MYCSCache.Delete(data.DroppedConnections);

                myclient = new GARNODEXDataLayer();

                myclient.MarkDroppedConns( data.DroppedConnections! );

                rData.ReqStatus        = "OK";
                rData.xCliTimeStamp    = data.xCliTimeStamp;
                rData.ServerTimeStamp  = DateTime.UtcNow;
                responseBody           = Newtonsoft.Json.JsonConvert.SerializeObject(rData);

            }
            catch (Exception ex)
            {
                // The failure reply is plain text rather than the JSON object, so callers must
                // check for the "Exception: " prefix.
                responseBody       = "Exception: " + ex.Message;
                rData.ReqStatus    = "Exception";
            }
            finally
            {
                // The client is still null when the failure happened before it was created, so the
                // null-conditional call skips Close.
                myclient?.Close();
            }

            return new OkObjectResult(responseBody);
        }
    }

}
