/*
 * Forwards a client's cancel request to the connection server named in it. The body is
 * deserialized, and a separate thread runs telemetry preprocessing on a deep copy. The raw body is
 * then posted to that server, which must be in Init.WebSockEndPoints. Any failure, including an
 * unknown server or a non-success reply, becomes text starting "Exception: ", with HTTP 200 either
 * way.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using GARNODEXData;
using Newtonsoft.Json;
using static GARNODEXData.GARNODEXGlobals;
using TalvaRel;

namespace TelviNix
{
    public static class RequestCancel
    {
        [Function("RequestCancel")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            xRequestCancel_S xReqCancelRcvd = new xRequestCancel_S();
            xRequestCancel_R xReqCancelResp = new xRequestCancel_R();

            string resp;
            try
            {
                string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
                xReqCancelRcvd = JsonConvert.DeserializeObject<xRequestCancel_S>(requestBody);

                // The thread is started and not joined, so the reply does not wait for telemetry.
                // It starts before the endpoint check, so telemetry runs even for a cancel that is
                // then refused.
                Thread oTeleThread = new Thread(() =>
                {
                    TelemetryProcessor.PreProcessTelemetryAsync(xReqCancelRcvd.DeepCopy(), Init.ConfigKey);
                });
                oTeleThread.Start();
                // A failure to forward is reported instead of OK.
                await SendCancelToGARNODEXConns(xReqCancelRcvd, requestBody);
                xReqCancelResp.ReqStatus = "OK";
                xReqCancelResp.ClientTimeStamp = xReqCancelRcvd.ClientTimeStamp;  //Used for telemetry
                xReqCancelResp.ServerTimeStamp = DateTime.UtcNow;  //Used for telemetry
                resp = JsonConvert.SerializeObject(xReqCancelResp);
            }
            catch (Exception e)
            {
                resp= "Exception: " + e.Message;
                xReqCancelResp.ReqStatus = "Exception";
            }

            return new OkObjectResult(resp);
        }

        private static async Task SendCancelToGARNODEXConns(xRequestCancel_S xReqCancelRcvd, string requestBody)
        {
            // Only the configured connection servers are sent a cancel.
            if (!Init.WebSockEndPoints.GetEndpoints().Contains(xReqCancelRcvd.ConnectionInstance, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unknown connection instance " + xReqCancelRcvd.ConnectionInstance);
            }
            // The received body is sent on unchanged, not re-serialized from xReqCancelRcvd.
            var content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"); 
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(60);

            // The host is taken from the request only after it has matched the allowed list,
            // compared without regard to case.
            string url = "https://" + xReqCancelRcvd.ConnectionInstance + "/api/CancelRequest";
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // Throws on a non-2xx status, and Run turns that into its exception reply.
            response.EnsureSuccessStatusCode();
            
            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);
            // An empty reply body only prints a question mark; it is not treated as an error.
            if (reader.EndOfStream)
            {
                Console.Write("?");
            }
            // The lines are read and discarded, so the call returns only after the whole reply
            // body has been drained.
            while (!reader.EndOfStream)
            {
                _ = await reader.ReadLineAsync();
            }
        }

    }
}
