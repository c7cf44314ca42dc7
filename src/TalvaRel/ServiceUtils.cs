using System.Collections.Generic;

namespace TalvaRel
{
    public static class ServiceUtils
    {
        /// <summary>
        /// Reads the flag/value pairs --gatewaydomain, --gatewayport and --connsep. An empty value
        /// adds a message naming the setting; configProvider is the gateway port as a number (0
        /// when it is not one). Returns isConfigManager as given.
        /// </summary>
        public static bool ParseRawConfigParamsMYCS(string[] args, bool isConfigManager, out Dictionary<string, string> parsedParams,
            out List<string> errorMessages, out int configProvider, out string connsEndPoint)
        {
            parsedParams = new Dictionary<string, string>();
            errorMessages = new List<string>();
            configProvider = 0;
            connsEndPoint = null;

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                string setting = args[i].ToLower() switch
                {
                    "--gatewaydomain" => "GatewayDomain",
                    "--gatewayport" => "GatewayPort",
                    "--connsep" => "ConnsEndPoint",
                    _ => null
                };
                if (setting == null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(value))
                {
                    errorMessages.Add(setting + " is missing");
                    continue;
                }
                if (setting == "ConnsEndPoint")
                {
                    connsEndPoint = value;
                }
                else
                {
                    parsedParams[setting] = value;
                }
            }

            if (parsedParams.TryGetValue("GatewayPort", out string port))
            {
                int.TryParse(port, out configProvider);
            }
            return isConfigManager;
        }
    }
}
