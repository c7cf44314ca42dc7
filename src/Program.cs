/*
 * Starts the host process: sets up logging, builds a Functions web host with a 100 MB request body
 * limit and command-line configuration, then reads three configuration values and checks them
 * through ServiceUtils.ParseRawConfigParamsMYCS. The results are copied into GARNODEXGlobals
 * before Init.Go is called, and the host runs only after both steps. Parameter errors end the
 * process with exit code -1, and a missing configuration service ends it with -3.
 */
using System;
using Serilog;
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using GARNODEXData;
using TalvaRel;
using TelviNix;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;

class Program
{
    static void Main(string[] args)
    {
        // Runs before any Log call, so the startup messages below go through whatever logger it
        // sets up.
        Init.SetupLogging();

        Log.Information("TelviNix Starting...");

        var host = new HostBuilder()
            .ConfigureFunctionsWebApplication()
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.ConfigureKestrel(serverOptions =>
                {
                    // 104857600 bytes is 100 × 1024 × 1024; Kestrel rejects request bodies larger
                    // than this.
                    serverOptions.Limits.MaxRequestBodySize = 104857600; // 100 MB
                });
            })
            .ConfigureAppConfiguration((context, config) =>
            {
                // Makes GatewayDomain, GatewayPort, ConnsEndPoint and CONFIGKEY settable from the
                // command line.
                config.AddCommandLine(args);
            })
            .Build();

        // Fetch the IConfiguration instance
        var configuration = host.Services.GetService(typeof(IConfiguration)) as IConfiguration;
        // Nothing below can be read without configuration, so Main returns with exit code -3
        // before the host is ever built into a running service.
        if (configuration == null)
        {
            Console.Error.WriteLine("Error: Configuration is null");
            Environment.ExitCode = -3;
            return;
        }

        // Parse raw command-line arguments
    
        bool isConfigManager = false; 
        Dictionary<string, string> parsedParams;
        List<string> errorMessages;
        int gConfigProvider = 0; 
        string ConnsEndPoint;
        // The three configuration values are repackaged as a flag/value argument array. A missing
        // setting becomes an empty string instead of null, so the parser never receives null.
        isConfigManager = ServiceUtils.ParseRawConfigParamsMYCS( [
            "--gatewaydomain", configuration["GatewayDomain"] ?? string.Empty,
            "--gatewayport",   configuration["GatewayPort"] ?? string.Empty,
            "--connsep",   configuration["ConnsEndPoint"] ?? string.Empty
        ],
        isConfigManager,
        out parsedParams,
        out errorMessages,
        out gConfigProvider,
        out ConnsEndPoint
        );

        // Validate the parsed parameters
        if (errorMessages.Count > 0)
        {
            // Every parser message is logged before Environment.Exit(-1) ends the process at once,
            // so no global is set and the host never starts.
            Log.Fatal("Parameter errors in Service init:");
            foreach (string message in errorMessages)
            {
                Log.Error($" • {message}");
            }
            // Handle errors or exit the application
            Environment.Exit(-1);
        }

        // Initialize global variables
        GARNODEXData.GARNODEXGlobals.gGARNODEXGatewayDomain = parsedParams["GatewayDomain"];
        // int.Parse throws on a non-numeric port, and the dictionary indexer throws if either key
        // is absent. Either case ends Main with an unhandled exception.
        GARNODEXData.GARNODEXGlobals.gGARNODEXGatewayPort = int.Parse(parsedParams["GatewayPort"]);
        GARNODEXData.GARNODEXGlobals.gGARNODEXConnsEndpoints = ConnsEndPoint;

        // Log the parsed parameters for debugging
        Console.WriteLine($"Gateway: {GARNODEXData.GARNODEXGlobals.gGARNODEXGatewayDomain}:{GARNODEXData.GARNODEXGlobals.gGARNODEXGatewayPort}");
        Console.WriteLine("Conns:   " + GARNODEXData.GARNODEXGlobals.gGARNODEXConnsEndpoints + ":" + ConnsEndPoint);

           // Called after the globals above are set and before the host runs.
           Init.Go(configuration);

        string KeyVaultURL = configuration.GetValue<string>("CONFIGKEY");

        // Outside Azure, an empty CONFIGKEY only sets exit code -4. Main still goes on to run the
        // host, and the code is reported when the process ends.
        if (!TalvaRel.Utils.IsRunningUnderAzure() && String.IsNullOrEmpty(KeyVaultURL))
        {
            Console.Error.WriteLine("Error: ConfigKey is null");
            Environment.ExitCode = -4;
        }

        host.Run();
    }
}
