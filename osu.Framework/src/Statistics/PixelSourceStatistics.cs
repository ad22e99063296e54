using System;
using System.Collections.Generic;

namespace osu.Framework.Statistics
{
    /// <summary>
    /// Static scratch-pad for pixel shading attribution.
    /// The current source name is set with SetCurrentSource, and Add() deposits
    /// shading area samples against it. TakeSnapshot returns the accumulated
    /// areas sorted in descending order and clears the accumulator.
    ///
    /// This is gated behind environment variable DRARAZO_PERF_SOURCE_LOGGING=1.
    /// </summary>
    public static class PixelSourceStatistics
    {
        /// <summary>
        /// Read once when the type is initialised, so changing the variable later has no effect on
        /// this process.
        /// </summary>
        public static readonly bool Active =
            Environment.GetEnvironmentVariable("DRARAZO_PERF_SOURCE_LOGGING") == "1";

        private static readonly object accumulator_lock = new object();
        private static string currentSource = "(none)";

        private static readonly Dictionary<string, long> accumulator =
            new Dictionary<string, long>(64);

        public static void SetCurrentSource(string sourceName)
        {
            // Not taken under the lock. An Add racing with a source change can be credited to
            // either source.
            currentSource = sourceName;
        }

        public static void Add(long area)
        {
            lock (accumulator_lock)
            {
                // If the key is missing, TryGetValue leaves current at 0, so the first sample
                // starts the source's total.
                accumulator.TryGetValue(currentSource, out long current);
                accumulator[currentSource] = current + area;
            }
        }

        public static List<KeyValuePair<string, long>> TakeSnapshot()
        {
            lock (accumulator_lock)
            {
                // Copies and clears under one lock, so no sample is lost or counted twice between
                // snapshots.
                var snapshot = new List<KeyValuePair<string, long>>(accumulator);
                accumulator.Clear();
                // Sorted by area, largest first. List.Sort is unstable, so ties come back in no
                // fixed order.
                snapshot.Sort((a, b) => b.Value.CompareTo(a.Value));
                return snapshot;
            }
        }
    }
}
