/*
 * Deletes files anywhere under the storage directory whose last write is more than 24 hours old.
 * Start runs the first pass at once and then repeats it every four hours.
 */
using System;
using System.IO;
using System.Threading;

namespace TelviNix;

public static class BlobCleanupScheduler
{
    private static Timer _timer;

    public static void Start()
    {
        _timer = new Timer(RunCleanup, null, TimeSpan.Zero, TimeSpan.FromHours(4));
    }

    private static void RunCleanup(object state)
    {
        string storageDir = Init.GARNODEXStorageDir;
        // A storage directory that is unset or missing skips this pass only; the timer keeps
        // running.
        if (string.IsNullOrEmpty(storageDir) || !Directory.Exists(storageDir))
        {
            return;
        }

        var files = Directory.GetFiles(storageDir, "*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            try
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-24))
                {
                    // Errors on a single file are ignored so the rest of the pass continues.
                    fileInfo.Delete();
                }
            }
            catch
            {
            }
        }
    }
}
