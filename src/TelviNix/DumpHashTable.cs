/*
 * An HTTP function reads the Machine query value and parses the request body as JSON, then returns
 * 200 OK with an empty string.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TelviNix
{
    public static class DumpHashTable 
    {
        [Function("DumpHashTable")]
        public static async Task<IActionResult> Run([HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req, ILogger log)
        {
            // When the Machine key is absent, the cast of the empty query value gives null.
            string MachineName = (string)req.Query["Machine"]!;

            string? requestBody = await new StreamReader(req.Body).ReadToEndAsync();

            dynamic? data = JsonConvert.DeserializeObject(requestBody);

            return new OkObjectResult("");
        }
    }
}
