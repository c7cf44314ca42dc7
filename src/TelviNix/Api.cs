/*
 * Builds a plain-text report of connected machines and the models each one reports. Run runs one
 * query, groups the rows by machine name, and formats each row's metric columns through
 * SafeGetValue and the Format helpers. It also adds model names parsed from each row's JSON blob
 * to a sorted set for that machine and to one global sorted set. Once the reader closes, it writes
 * one block per machine in name order, then the global model list.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using System;
using System.Data.SqlClient;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;

namespace TelviNix;

public static class Api
{
    /// <summary>
    /// Returns DBNull.Value both for SQL NULL and when GetValue throws InvalidCastException, so
    /// each Format helper only has to test for DBNull.
    /// </summary>
    private static object SafeGetValue(SqlDataReader reader, int ordinal)
    {
        if (!reader.IsDBNull(ordinal))
        {
            try
            {
                return reader.GetValue(ordinal);  
            }
            catch (InvalidCastException)
            {
                return DBNull.Value;  
            }
        }
        return DBNull.Value;
    }

    /// <summary>
    /// Adds a percent sign without scaling, so the column must already hold a percentage: 45.678
    /// with two places gives "45.68%". DBNull gives "N/A".
    /// </summary>
    private static string FormatPercentage(object value, int decimalPlaces)
    {
        if (value == DBNull.Value) return "N/A";
        return string.Format($"{{0:F{decimalPlaces}}}%", Convert.ToDouble(value));
    }

    /// <summary>
    /// Divides a byte count by 1,073,741,824 (1024 cubed, which still fits in an int): 2147483648
    /// with two places gives "2.00 GB".
    /// </summary>
    private static string FormatMemoryGB(object value, int decimalPlaces)
    {
        if (value == DBNull.Value) return "N/A";
        double memoryInGB = Convert.ToDouble(value) / (1024 * 1024 * 1024);
        return string.Format($"{{0:F{decimalPlaces}}} GB", memoryInGB);
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 2.5 with zero places gives "2" and 3.5
    /// gives "4"; ToString then formats with the current culture.
    /// </summary>
    private static string FormatRoundedValue(object value, int decimalPlaces)
    {
        if (value == DBNull.Value) return "N/A";
        return Math.Round(Convert.ToDouble(value), decimalPlaces).ToString();
    }

    /// <summary>
    /// Fixed-point text with the given number of places, for example 3 with two places gives
    /// "3.00".
    /// </summary>
    private static string FormatDecimalPlaces(object value, int decimalPlaces)
    {
        if (value == DBNull.Value) return "N/A";
        return string.Format($"{{0:F{decimalPlaces}}}", Convert.ToDouble(value));
    }

    [Function("Api")]
    public static IActionResult Run([HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req, ILogger log)
    {
        string connectionString = GARNODEXDataLayer.ConnString;

        // Keyed by machine name, so rows with different Ids or modules that share a name merge
        // into one entry. MachineDetails is overwritten by each later row, while ModelsSet keeps
        // adding.
        var machinesByName = new Dictionary<string, (SortedSet<string> ModelsSet, Dictionary<string, object> MachineDetails)>();
        // Counts the rows read so far for each name; the count is reported as InstanceCount.
        var rowsPerMachineName = new Dictionary<string, int>();
        string result = "";
        var allUniqueModels = new SortedSet<string>(); // For storing all unique models globally

        using (var conn = new SqlConnection(connectionString))
        {
            conn.Open();
            // The TOP 1 WITH TIES subquery keeps only rows whose Id is the lowest Id among
            // machines that share the same UniqueIndx. The IS NOT NULL filter on the joined blob
            // also drops machines with no module row, so only connected machines with at least one
            // blob appear. DISTINCT removes identical rows.
            var sql = @"
                    SELECT DISTINCT m.Id, m.MachineName, m.SystemCalcCapability, m.RAvCPU, m.RPercCPUOver80, 
                           m.RAvMemAvail, m.RAvPgSec, m.RPercPgSecOver500, m.RAvDiskQ, m.RPercDiskQOver20,
                           mm.JsonBlobContext, m.UniqueIndx, m.OSRuntimeSeconds
                    FROM Machines m
                    LEFT JOIN ModulesOnMachines mm ON m.Id = mm.MachineID
                    WHERE m.WSConnected = 1 
                      AND mm.JsonBlobContext IS NOT NULL
                      AND m.Id IN (
                        SELECT TOP 1 WITH TIES m2.Id
                        FROM Machines m2
                        WHERE m2.UniqueIndx = m.UniqueIndx
                        ORDER BY m2.Id
                      )";

            using (var command = new SqlCommand(sql, conn))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int machineId = reader.GetInt32(0);
                    string machineName = reader.IsDBNull(1) ? "Unknown" : reader.GetString(1);
                    string uniqueIndx = reader.IsDBNull(1) ? string.Empty : reader.GetString(11);

                    if (!machinesByName.ContainsKey(machineName))
                    {
                        machinesByName[machineName] = (new SortedSet<string>(), new Dictionary<string, object>());
                    }

                    if (rowsPerMachineName.ContainsKey(machineName))
                    {
                        rowsPerMachineName[machineName] += 1; 
                    }
                    else
                    {
                        rowsPerMachineName[machineName] = 1; 
                    }

                    // Each row rewrites every detail, so the report shows the values from the last
                    // row read for this name; Capability and %DiskQOver20 are stored unformatted.
                    machinesByName[machineName].MachineDetails["OSRuntimeSeconds"] = FormatDecimalPlaces(SafeGetValue(reader, 12), 0);
                    machinesByName[machineName].MachineDetails["Capability"] = SafeGetValue(reader, 2);
                    machinesByName[machineName].MachineDetails["AvCPU"] = FormatPercentage(SafeGetValue(reader, 3), 2);
                    machinesByName[machineName].MachineDetails["%CPUOver80"] = FormatPercentage(SafeGetValue(reader, 4), 2);
                    machinesByName[machineName].MachineDetails["AvMemAvail"] = FormatMemoryGB(SafeGetValue(reader, 5), 2);
                    machinesByName[machineName].MachineDetails["AvPgSec"] = FormatRoundedValue(SafeGetValue(reader, 6), 0);
                    machinesByName[machineName].MachineDetails["%PgSecOver500"] = FormatRoundedValue(SafeGetValue(reader, 7), 0);
                    machinesByName[machineName].MachineDetails["AvDiskQ"] = FormatDecimalPlaces(SafeGetValue(reader, 8), 2);
                    machinesByName[machineName].MachineDetails["%DiskQOver20"] = SafeGetValue(reader, 9);
                    // The count is updated before it is copied here, so a name with three rows
                    // ends with InstanceCount 3.
                    machinesByName[machineName].MachineDetails["InstanceCount"] = rowsPerMachineName[machineName];


                    if (!reader.IsDBNull(10))  // JsonBlobContext is at index 10
                    {
                        // Turns doubled quotes into single ones before parsing, so a blob stored
                        // with "" around its names parses as normal JSON.
                        string jsonBlob = reader.GetString(10).Replace("\"\"", "\"");

                        try
                        {
                            // A blob that fails to parse is logged and skipped; the machine keeps
                            // its details and any models from its other rows.
                            var jsonObject = JObject.Parse(jsonBlob);
                            var modelsArray = jsonObject["models"] as JArray;

                            if (modelsArray != null)
                            {
                                foreach (var model in modelsArray)
                                {
                                    // A model entry without a "name" property is skipped.
                                    var modelName = model["name"]?.ToString();
                                    if (modelName == null)
                                    {
                                        continue;
                                    }
                                    machinesByName[machineName].ModelsSet.Add(modelName);
                                    allUniqueModels.Add(modelName);  // Adding to global unique model set
                                }
                            }
                        }
                        catch (JsonException ex)
                        {
                            log.LogError($"Error parsing JSON for Machine {machineName}: {ex.Message}");
                        }
                    }
                }
            }
        }

        // Sorting machines alphabetically before generating the response
        foreach (var machine in machinesByName.OrderBy(x => x.Key))
        {
            // Each detail is written followed by ", ", so the details line ends with a trailing
            // separator before the model list.
            result += $"Machine Name: {machine.Key}\n";
            result += $"Machine Details:\n";
            foreach (var detail in machine.Value.MachineDetails)  // Appending machine details
            {
                result += $"{detail.Key}: {detail.Value}, ";
            }
            result += "\nModels:\n";
            foreach (var model in machine.Value.ModelsSet)  // No need for sorting here since it's done in SortedSet
            {
                result += $"  - {model}\n";
            }
            result += "\n";
        }

        // Appending all unique models (already sorted)
        result += $"\nAll Unique Models (Alphabetical Order):\n";
        // The global set merges the model names from every machine, each listed once in sorted
        // order.
        foreach (var model in allUniqueModels)
        {
            result += $"{model}\n";
        }

        return new OkObjectResult(result);
    }
}
