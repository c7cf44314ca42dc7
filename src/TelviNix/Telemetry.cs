/*
 * Sends telemetry records to the log. PreProcessTelemetryAsync nulls an item's [Sensitive]
 * properties and queues it. A timer, created when TelemetryBuffer is initialised, then writes each
 * queued record as one JSON log line every interval. Nothing is awaited, so the returned task is
 * already complete.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GARNODEXData;
using Newtonsoft.Json;
using Serilog;
using TalvaRel;

namespace TelviNix
{
    public static class TelemetryProcessor
    {
        public static Task PreProcessTelemetryAsync<T>(T item, string configKey)
        {
            // The item is changed in place, not copied, so the caller's own object also loses its
            // [Sensitive] values.
            TelemetryBuffer.Add(AttributeProcessor.ProcessDataStructure(item));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Keeps telemetry records and writes them, one JSON line a record, to the log every
    /// Constants.REPORTINGINTERVAL.
    /// </summary>
    public static class TelemetryBuffer
    {
        private static readonly ConcurrentQueue<object> _records = new ConcurrentQueue<object>();
        private static readonly Timer _timer = new Timer(_ => Flush(), null, Constants.REPORTINGINTERVAL, Constants.REPORTINGINTERVAL);

        public static void Add(object record)
        {
            _records.Enqueue(record);
        }

        private static void Flush()
        {
            // Records added while a flush is running may be written in the same pass, because the
            // loop drains until the queue is empty.
            while (_records.TryDequeue(out object record))
            {
                Log.Information(JsonConvert.SerializeObject(record));
            }
        }
    }

    public static class AttributeProcessor
    {
        /// <summary>
        /// Clears the members marked [Sensitive] on the copy it is given and returns it.
        /// </summary>
        public static T ProcessDataStructure<T>(T copy)
        {
            if (copy == null)
            {
                return copy;
            }
            foreach (PropertyInfo property in copy.GetType().GetProperties())
            {
                // Read-only properties are skipped, so a [Sensitive] property without a setter
                // keeps its value.
                if (property.CanWrite && property.GetCustomAttribute<SensitiveAttribute>() != null)
                {
                    property.SetValue(copy, null);
                }
            }
            return copy;
        }
    }
}
