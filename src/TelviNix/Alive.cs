/*
 * Answers GET or POST with a fixed "OK" body after writing one log line, as a liveness check; it
 * reads nothing from the request and touches no storage.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Azure.Functions.Worker;
using GARNODEXData;
using Newtonsoft;
using Newtonsoft.Json;

namespace TelviNix
{
    public class Alive

    {
        private readonly ILogger<Alive> _logger;

        public Alive(ILogger<Alive> logger)
        {
            _logger = logger;
        }


        [Function("Alive")]
        public IActionResult Run([HttpTrigger(AuthorizationLevel.Function, "get", "post")] HttpRequest req)
        {
            _logger.LogInformation("C# HTTP trigger function processed a request.");
            return new OkObjectResult("OK");
        }

    }
}
