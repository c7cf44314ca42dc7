/*
 * Small runtime helpers: detecting an Azure host from an environment variable, reading total
 * physical memory through the Win32 GlobalMemoryStatusEx call, and cloning objects through a JSON
 * round trip. The three classes share no state.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using static TalvaRel.MemoryInfo;

namespace TalvaRel
{
    public static class Utils
    {
        /// <summary>
        /// Azure sets WEBSITE_INSTANCE_ID for a Functions app.
        /// </summary>
        public static bool IsRunningUnderAzure()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID"));
        }
    }

    public static class MemoryInfo
    {
        /// <summary>
        /// Field order and sizes follow the native MEMORYSTATUSEX layout, which the call fills in
        /// place. Length must hold the struct size before the call, as GetTotalPhysicalMemory sets
        /// it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhysicalMemory;
            public ulong AvailablePhysicalMemory;
            public ulong TotalPageFile;
            public ulong AvailablePageFile;
            public ulong TotalVirtualMemory;
            public ulong AvailableVirtualMemory;
            public ulong AvailableExtendedVirtualMemory;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

        public static ulong GetTotalPhysicalMemory()
        {
            var memStatus = new MemoryStatusEx
            {
                Length = (uint)Marshal.SizeOf<MemoryStatusEx>()
            };

            // A false return means the native call failed. It is turned into
            // InvalidOperationException so that callers never receive 0 as a memory size.
            if (!GlobalMemoryStatusEx(ref memStatus))
            {
                throw new InvalidOperationException("Failed to retrieve memory information.");
            }
            // The value is in bytes.
            return memStatus.TotalPhysicalMemory;
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>
        /// Copies through Newtonsoft.Json, so only what that serializer writes survives the copy.
        /// For example, public properties are copied but private fields are not, and a null
        /// reference source gives null back.
        /// </summary>
        public static T? DeepCopy<T>(this T source)
        {
            var serialized = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<T>(serialized);
        }
    }
}
