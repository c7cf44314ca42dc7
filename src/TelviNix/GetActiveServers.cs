/*
 * Builds an HTML resource report for the mesh. It loads every registration from the data layer,
 * closes the client, and then walks the machines in name order to gather totals. Only connected
 * machines count: those with runtime data feed the averages, those without add only processors and
 * RAM, and graphics cards count for either kind. Sums are divided by the active count and placed
 * in a metric table, which can be followed by a list of node names. The page is written straight
 * to the response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System;

namespace TelviNix 
{
    public static class GetActiveServers
    {
        public class VideoAdapters
        {
            public string? Name { get; set; }
            public long AdapterRam { get; set; }
        }


        /// <returns>HTML page containing the number of Servers connected to the mesh</returns>
        [Function("GetActiveServers")]
        public static async Task<IActionResult> RunAsync(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req, ILogger log)
        {
            // The report time is local server time, unlike the UTC values used elsewhere.
            DateTime now              = DateTime.Now;
            string formattedTimestamp = now.ToString("MMMM dd, yyyy HH:mm:ss");

            GARNODEXDataLayer myclient     = new GARNODEXDataLayer();

           List<GARNODEXData.cRegistration_S>? AllMachines;
           try
           {
               AllMachines = myclient.GetAllMachines(false);
           }
           finally
           {
               // Closing in finally releases the client even when GetAllMachines throws, and that
               // exception still reaches the caller.
               myclient.Close();
           }

            AllMachines.Reverse();        // Want to show machines in a random order

            AllMachines.Shuffle( );      // Randomize servers

            // These are the running averages
            int   NactiveServers        = 0;    // Has runtime stats
            // Connected machines without runtime data add to the machine count and to processor
            // and physical RAM totals, but to no average.
            int   NnotRepRuntimeStats   = 0;    // Does not have runtime stats

            int   TotalnProcessors      = 0;

            ulong TotalPhysicalRAM       = 0;
            // Available RAM is summed only over machines that report runtime stats, while physical
            // RAM also includes those that don't.
            ulong TotalAvailableRAM      = 0;

            double AvCPU                = 0.0;
            double AvPercOver80         = 0.0;
            double AvPageSec            = 0.0;
            double AvTotalGraphicsRAM   = 0.0;

            TimeSpan AvgLatency         = TimeSpan.Zero;
            TimeSpan AvgConnectionTime  = TimeSpan.Zero;

            double AvgServCallsPerHr    = 0;

            int    AvgBattery           = 0;
            int    TotalGraphicsCards   = 0;
            long    TotalGraphicsRAM     = 0;

            string MachineNames = "Connected Machines:";
            string MachineList   = MachineNames;

            if ( AllMachines.Count > 0 )
            {
                // Ordering by MachineName means the listed node names come out alphabetically,
                // whatever order the list was left in.
                foreach (var data in AllMachines.OrderBy(p => p.MachineName))
                {
                    if ( data.WSConnected && data.RuntimeData != null )
                    {
                        NactiveServers++;
                        TotalnProcessors  += data.ProcessorCount;
                        TotalPhysicalRAM  += data.PhysicalRam;
                        AvCPU             += data.RuntimeData!.AvCPU;
                        TotalAvailableRAM += (ulong)data.RuntimeData!.AvMemAvailable;
                        AvPercOver80      += data.RuntimeData!.PercCPUOver80;
                        AvPageSec         += data.RuntimeData!.AvPgSec;

                        AvgLatency           += data.RoundtripLatency;
                        // A machine's connection time is the span from its client registration
                        // stamp to its last update.
                        AvgConnectionTime    += (data.LastUpdatedUtc - data.RegClientTimeStamp);

                        AvgServCallsPerHr    += data.ServiceCallsPerHour;
                        // A battery value of 255 is counted as 100 percent.
                        AvgBattery           += data.BatteryPerc == 255 ? 100 : data.BatteryPerc;

                    }

                    // Graphics cards are summed for any connected machine, whether or not it
                    // reports runtime data.
                    if ( data.WSConnected && data.myGraphicsCards != null )
                    {
                        TotalGraphicsCards   += data.myGraphicsCards.Count;
                        TotalGraphicsRAM     += data.myGraphicsCards.Sum(a => a.AdapterRam);
                    }

                    if ( data.WSConnected && data.RuntimeData == null )
                    {
                        NnotRepRuntimeStats++;
                        TotalnProcessors  += data.ProcessorCount;
                        TotalPhysicalRAM  += data.PhysicalRam;
                    }

                    if ( data.WSConnected )
                    {
                        string NodeName = data.UniqueIndx;
                        int v           = NodeName.IndexOf('-');
                        if ( v != -1 )
                        {
                            int p    = NodeName.IndexOf(':', v);
                            if ( p != -1 )
                                v    = v+1;
                        }

                        // Each connected node is added on its own tab-indented line with its full
                        // UniqueIndx, HTML-encoded.
                        MachineList += Environment.NewLine + "\t" + System.Net.WebUtility.HtmlEncode(NodeName);
                    }
                }
            }

            TimeSpan AVLatency           = TimeSpan.Zero;
            TimeSpan AvConnectionTime   = TimeSpan.Zero;
            double AvgServCallsPerHour   = 0;
            int AvBattery                = 0;


            // The guard avoids a divide by zero; with no active servers, every average stays at
            // zero.
            if ( NactiveServers > 0 )
            {
                AvCPU             /= NactiveServers;
                AvPercOver80      /= NactiveServers;
                AvPageSec         /= NactiveServers;
                // Latencies are averaged by whole ticks, for example 90 ms summed over 3 servers
                // gives 30 ms.
                AVLatency          = TimeSpan.FromTicks( AvgLatency.Ticks        / NactiveServers );
                AvConnectionTime  = TimeSpan.FromTicks( AvgConnectionTime.Ticks / NactiveServers );
                AvgServCallsPerHour = AvgServCallsPerHr / NactiveServers;
                // Integer division truncates, so a battery sum of 250 over 3 servers gives 83.
                AvBattery         = AvgBattery / NactiveServers;
            }
           
            // Bytes are converted to GiB, so 2147483648 bytes shows as 2.00 GB.
            AvTotalGraphicsRAM = TotalGraphicsRAM / (1024.0*1024*1024);
            double rTotalPhysicalRAM = ( TotalPhysicalRAM * (1.0/(1024*1024*1024)));
            double rTotalAvailableRAM = ( TotalAvailableRAM * (1.0/(1024*1024*1024)));
            string formTRAM = string.Format("{0:N2}", rTotalPhysicalRAM);
            string formaAVRAM = string.Format("{0:N2}",  rTotalAvailableRAM);

            string formattedConnectionTime = "";
            // The helper starts from an empty string and appends only the non-zero parts.
            formattedConnectionTime = FormatConnectionTime(AvConnectionTime, formattedConnectionTime);

            Dictionary<string, string> results = new Dictionary<string, string>
            {
                { "Number of Machines",             $"{NactiveServers + NnotRepRuntimeStats:N0}" },
                { "Number Reporting Runtime Stats", $"{NactiveServers:N0}" },
                { "Aggregated Processor Count",     $"{TotalnProcessors:N0}" },
                { "Average CPU",                    $"{AvCPU:F2}%" },
                { "Average CPU Usage Over 80%",     $"{AvPercOver80:F2}%" },
                { "Available RAM",                  formaAVRAM + " GB" },
                { "Average Battery",                $"{AvBattery:N0}%" },
                { "Total Graphics Memory",          $"{AvTotalGraphicsRAM:N2} GB" },
                { "Average Connection Time",    formattedConnectionTime ?? "" },
                { "Average Service Calls / Hr",     $"{AvgServCallsPerHour:F2}" },
                { "Average Round Trip Latency",     $"{AVLatency.TotalMilliseconds:F2} ms"  }
            };

            // The column width is half the pixel count of ten per character in the longest key, so
            // "Number Reporting Runtime Stats" (30 characters) gives 150px.
            int mw               = results.Keys.Max(k => k.Length) * 10 / 2;
            // In this interpolated verbatim string, doubled braces produce literal CSS braces and
            // doubled quotes produce one quote.
            string htmlResponse  = $@"<html>
<head>
    <title>Jalnera PrivateAI Live Resource Report</title>
    <style>
        body {{ font-family: Arial, sans-serif; }}
        table {{ border-collapse: collapse; width: 100%; table-layout: fixed; }}
        th, td {{ border: 1px solid #ddd; padding: 8px; text-align: left; overflow: hidden; text-overflow: ellipsis; }}
        th {{ background-color: #f2f2f2; font-weight: bold; }}
        td, th {{ width: {mw}px; }}
        pre {{ white-space: pre-wrap; word-wrap: break-word; }}
        .date-time {{ font-weight: normal; }}
        .underline {{ border-bottom: 1px solid #000; margin-bottom: 20px; padding-bottom: 5px; }}
    </style>
</head>
<body>
    <h1>Jalnera PrivateAI Live Resource Report</h1>
    <p class=""date-time"">Report generated on: {formattedTimestamp}</p>
    <table>
        <tr><th>Metric</th><th>Value</th></tr>";

            foreach (var kvp in results)
            {
                // Each metric becomes one table row, with key and value inserted as they stand.
                htmlResponse += $"<tr><td>{kvp.Key}</td><td>{kvp.Value}</td></tr>";
            }

            htmlResponse += @"</table>";


            // Any non-empty showMachines value adds the machine list, but only when at least one
            // connected machine was counted.
            if ( !string.IsNullOrEmpty((string)req.Query["showMachines"]) && ((NactiveServers + NnotRepRuntimeStats) > 0) )
            {
                htmlResponse = htmlResponse + "<h2>" + MachineNames + "</h2>";

                // Removing the title prefix leaves lines that each begin with a newline and tab,
                // which the pre block keeps as written.
                MachineList   = MachineList.Substring( MachineNames.Length);      // Remove Title

                htmlResponse = htmlResponse + "<pre>" + MachineList + "</pre>";
            }

            htmlResponse = htmlResponse + "</body></html>";

            // The page is written and flushed directly, and EmptyResult is returned so no further
            // body is added.
            req.HttpContext.Response.StatusCode = StatusCodes.Status200OK;
            req.HttpContext.Response.ContentType = "text/html";
            await req.HttpContext.Response.WriteAsync(htmlResponse);

            await req.HttpContext.Response.Body.FlushAsync();

            return new EmptyResult();
        }

        /// <summary>
        /// Builds a readable span from days, hours, minutes and seconds, skipping zero parts. For
        /// example, 3725 seconds gives "1 hrs, 2 min, 5 sec", while one day and five minutes gives
        /// "1 days, 5 min, " with a trailing comma. Any span under one second gives an empty
        /// string.
        /// </summary>
        private static string FormatConnectionTime(TimeSpan AvgConnectionTime, string formattedConnectionTime)
        {
            if (AvgConnectionTime.Days > 0)
            {
                formattedConnectionTime += $"{AvgConnectionTime.Days} days, ";
            }
            if (AvgConnectionTime.Hours > 0)
            {
                formattedConnectionTime += $"{AvgConnectionTime.Hours} hrs, ";
            }
            if (AvgConnectionTime.Minutes > 0)
            {
                formattedConnectionTime += $"{AvgConnectionTime.Minutes} min, ";
            }
            if (AvgConnectionTime.Seconds > 0)
            {
                formattedConnectionTime += $"{AvgConnectionTime.Seconds} sec";
            }

            return formattedConnectionTime;
        }
    }
}
