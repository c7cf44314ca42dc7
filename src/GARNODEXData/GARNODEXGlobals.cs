namespace GARNODEXData
{
    /// <summary>
    /// Process-wide settings and request counters. The counters are fields because they are
    /// passed by ref to Interlocked.Increment.
    /// </summary>
    public static class GARNODEXGlobals
    {
        public static string gGARNODEXGatewayDomain;
        public static int gGARNODEXGatewayPort;
        public static string gGARNODEXConnsEndpoints;
        public static string gGARNODEXConnsDomain;
        public static int gGARNODEXConnsPort;
        public static string gMasterAppCache;

        public static long gRequestsReceived;
        public static long gRequestsAccepted;
        public static long gRequestErrors;
        public static long gRequestRetries;
        public static long gRequestRetryFail;
    }
}
