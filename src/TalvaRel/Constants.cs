/*
 * Shared constants: marker strings, a reporting interval, file names, an app-data root name,
 * parameter keys and a URL.
 */
namespace TalvaRel
{
    /// <summary>
    /// These are const, so their values are copied into each assembly that uses them at build time;
    /// changing one means rebuilding those assemblies too.
    /// </summary>
    public static class Constants
    {
        public const string CONNECTIONALIVECODEVERIFICATION = "βλάκα";
        public const string CANCELLED = "ακυρωθεί";
        /// <summary>
        /// 1000 * 60 * 10 is 600,000, so the interval is in milliseconds.
        /// </summary>
        public const int REPORTINGINTERVAL = 1000 * 60 * 10; // 10 Mins
        public const string TelRouteFile = "TelRoute.tob";
        public const string CONFIGFILE = "GARNODEXConfig.tob";
        public const string SERVICEAPPDATAROOT = "TelviNix";
        public const string GENKEYPARM = "GENKEY";
        public const string CONFIGKEY = "CONFIGKEY";
        public const string GETMYCXURL = "https://config.example/api/GetMYCx?code=YOUR_FUNCTION_KEY";
    }
}
