/*
 * Stores, returns and deletes files in the configured storage directory through one POST endpoint.
 * Run parses a JSON body whose Action, in any letter case, selects put, get or delete. Each
 * handler checks its own fields and maps the name through ResolveBlobPath, which rejects names
 * that would land outside the directory. Bad input gets 400, a missing file 404, and I/O failures
 * 500.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Azure.Functions.Worker;
using GARNODEXData;
using System.Text.Json;
using System.IO;
using System.Threading.Tasks;

namespace TelviNix;

public static class BlobStore
{
    [Function("BlobStore")]
    public static async Task<IActionResult> Run([HttpTrigger(AuthorizationLevel.Function, "post", Route = null)] HttpRequest req,
        ILogger log)
    {
        string storageDir = Init.GARNODEXStorageDir;
        if (string.IsNullOrEmpty(storageDir))
        {
            return new BadRequestObjectResult("Storage directory not configured.");
        }

        // The directory is created before the body is parsed, so even a rejected request leaves it
        // in place.
        Directory.CreateDirectory(storageDir);

        BlobRequest request;
        try
        {
            // Any deserialization failure gets the same 400 as malformed JSON.
            request = await JsonSerializer.DeserializeAsync<BlobRequest>(req.Body);
        }
        catch
        {
            return new BadRequestObjectResult("Invalid JSON format.");
        }

        if (request == null)
        {
            return new BadRequestObjectResult("Invalid request.");
        }

        string action = request?.Action?.ToLowerInvariant();
        if (string.IsNullOrEmpty(action))
        {
            return new BadRequestObjectResult("Missing action.");
        }

        switch (action)
        {
            case "put":
                return  await HandlePut(request, storageDir, log);
            case "get":
                return HandleGet(request, storageDir, log);
            case "delete":
                return HandleDelete(request, storageDir, log);
            default:
                return new BadRequestObjectResult("Invalid action.");
        }
    }

    private static async Task<IActionResult> HandlePut(BlobRequest request, string storageDir, ILogger log)
    {
        if (request == null)
        {
            return new BadRequestObjectResult("Invalid request.");
        }

        if (string.IsNullOrEmpty(request.Data))
        {
            return new BadRequestObjectResult("Missing data for PUT.");
        }

        try
        {
            string uuid = Guid.NewGuid().ToString(); 
            // Invalid base64 throws FormatException here, which the catch turns into a 500.
            byte[] data = Convert.FromBase64String(request.Data);

            if (request.SetGuid != null && request.SetGuid != "")
            {
                uuid=request.SetGuid;
            }
            
            // The stored name is the new GUID, or SetGuid when it is non-empty, then "-" and Id:
            // "abc" and "report.bin" give "abc-report.bin", and a null Id gives "abc-". The client
            // needs the returned name for GET or DELETE. A file with the same name is overwritten.
            string newFileId = uuid + "-" + request.Id;

            string targetPath = ResolveBlobPath(storageDir, newFileId);
            if (targetPath == null)
            {
                return new BadRequestObjectResult("Invalid id.");
            }

            await System.IO.File.WriteAllBytesAsync(targetPath, data);

            var respData = new BlobResponse(newFileId);
            
            return new OkObjectResult(respData);
        }
        catch (Exception ex)
        {
            log.LogError("PUT error: " + ex.Message);
            return new StatusCodeResult(StatusCodes.Status500InternalServerError);
        }
    }

    private static IActionResult HandleGet(BlobRequest request, string storageDir, ILogger log)
    {
        if (request == null)
        {
            return new BadRequestObjectResult("Invalid request.");
        }

        if (string.IsNullOrEmpty(request.Id))
        {
            return new BadRequestObjectResult("Missing id for GET.");
        }

        string path = ResolveBlobPath(storageDir, request.Id);
        if (path == null)
        {
            return new BadRequestObjectResult("Invalid id.");
        }
        if (!System.IO.File.Exists(path))
        {
            return new NotFoundObjectResult("Blob not found.");
        }

        try
        {
            byte[] data = System.IO.File.ReadAllBytes(path);
            // The stored name is also offered to the client as the download file name.
            return new FileContentResult(data, "application/octet-stream") { FileDownloadName = request.Id };
        }
        catch (Exception ex)
        {
            log.LogError("GET error: " + ex.Message);
            return new StatusCodeResult(StatusCodes.Status500InternalServerError);
        }
    }

    private static IActionResult HandleDelete(BlobRequest request, string storageDir, ILogger log)
    {
        if (request == null)
        {
            return new BadRequestObjectResult("Invalid request.");
        }

        if (string.IsNullOrEmpty(request.Id))
        {
            return new BadRequestObjectResult("Missing id for DELETE.");
        }

        string path = ResolveBlobPath(storageDir, request.Id);
        if (path == null)
        {
            return new BadRequestObjectResult("Invalid id.");
        }
        if (!System.IO.File.Exists(path))
        {
            return new NotFoundObjectResult("Blob not found.");
        }

        try
        {
            System.IO.File.Delete(path);
            return new OkResult();
        }
        catch (Exception ex)
        {
            log.LogError("DELETE error: " + ex.Message);
            return new StatusCodeResult(StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// Combines name with the storage directory and returns the full path only if it lies strictly
    /// inside that directory, otherwise null. With storage /data/blobs, the name ../x resolves to
    /// /data/x, which lacks the /data/blobs/ prefix, so the result is null. An empty name resolves
    /// to the directory itself and also fails. Rooted names are checked the same way, because
    /// Path.Combine keeps them unchanged. The comparison is ordinal, so it is case-sensitive.
    /// </summary>
    internal static string ResolveBlobPath(string storageDir, string name)
    {
        string baseDir = Path.GetFullPath(storageDir);
        string prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(baseDir, name));
        return fullPath.StartsWith(prefix, StringComparison.Ordinal) ? fullPath : null;
    }
}
