/*
 * Answers a health check. The exact body "Knock, knock" gets a fixed reply without touching the
 * database. Any other body, empty included, returns the RegisteredModules row count from
 * GARNODEXDataLayer, so the check also exercises the database. Failures come back as text starting
 * "Exception: ", always with HTTP 200.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using GARNODEXData;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace TelviNix
{
    public class ServicePing
    {
        private readonly ILogger<ServicePing> _logger;

        public ServicePing(ILogger<ServicePing> logger)
        {
            _logger = logger;
        }

        [Function("ServicePing")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req)
        {
            string resp;
            try
            {
                string requestBody = await new StreamReader(req.Body).ReadToEndAsync();
                // The match is exact and case-sensitive, so added whitespace or a trailing newline
                // sends the request to the database branch.
                if (requestBody == "Knock, knock") 
                {
                    resp = "Who's there?";
                }
                else
                {
                    var value = GARNODEXDataLayer.GetRegisteredModulesRowCount();
                    resp = $"RegisteredModules row count: {value}";
                }
            }
            catch (Exception e)
            {
                resp= "Exception: " + e.Message;
            }
            return new OkObjectResult(resp);
        }

    }
}
