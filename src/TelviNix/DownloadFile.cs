/*
 * Serves an HTTP GET that takes an "id" query value, refuses ids holding path or wildcard
 * characters, and looks in a storage folder under the current directory for files whose names
 * start with that id. The first match is copied fully into memory and returned as a plain-text
 * download. Responses are 400 for a bad id, 404 for no match, and 500 for any exception while
 * searching or reading.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TelviNix
{
    public class DownloadFile
    {
        private readonly ILogger<DownloadFile> _logger;
        public DownloadFile(ILogger<DownloadFile> logger)
        {
            _logger = logger;
        }

        [Function("DownloadFile")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(Microsoft.Azure.Functions.Worker.AuthorizationLevel.Function, "get", Route = null)] HttpRequest req)
        {
            // Extract id from query parameters
            var id = req.Query["id"];
            if (string.IsNullOrEmpty(id))
            {
                return new BadRequestObjectResult("Invalid or missing 'id' parameter.");
            }

            string idText = id.ToString();
            // The id becomes part of a search pattern, so '*' and '?' would widen the match and
            // '/' or '\\' could point it at other directories.
            if (idText.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || idText.IndexOfAny(new[] { '/', '\\', '*', '?' }) >= 0)
            {
                return new BadRequestObjectResult("Invalid or missing 'id' parameter.");
            }

            // Define the directory where files are stored
            string storageFolder = Path.Combine(Directory.GetCurrentDirectory(), "GARNODEXStorage");

            // Construct the search pattern (e.g., "id*")
            string searchPattern = $"{idText}*";

            // The pattern ends in '*', so the id acts as a prefix: "ab" matches both "ab.txt" and
            // "abc.log". First then takes whichever GetFiles lists first, and that order is not
            // guaranteed.
            try
            {
                // Search for files matching the pattern
                var matchingFiles = Directory.GetFiles(storageFolder, searchPattern);

                if (matchingFiles.Length == 0)
                {
                    return new NotFoundObjectResult("File not found.");
                }

                // Take the first matching file
                var selectedFile = matchingFiles.First();
                var fileName = Path.GetFileName(selectedFile);

                // Read file into memory
                var memory = new MemoryStream();
                // FileShare.Read lets other readers open the file during the copy but blocks
                // writers.
                using (var stream = new FileStream(selectedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    await stream.CopyToAsync(memory);
                }
                // The stream must be rewound, or the response body would start at the end and be
                // empty.
                memory.Position = 0;

                // Return the file as a stream
                return new FileStreamResult(memory, "text/plain")
                {
                    FileDownloadName = fileName
                };
            }
            catch (Exception)
            {
                // The exception's message names the server path, so it is not sent.
                return new ObjectResult("Error processing request.")
                {
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }
        }
    }
}
