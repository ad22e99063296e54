using System;
using System.Diagnostics;
using osu.Framework.Logging;

namespace osu.Framework.Statistics
{
    /// <summary>
    /// Detects frame freezes (dropped frames) per thread and logs what happened leading up to the freeze,
    /// including GC pause deltas and the current managed heap size.
    /// <para>
    /// This is strictly opt-in through <see cref="IsEnabled"/> and does no work when disabled.
    /// </para>
    /// </summary>
    public class FreezeDetector
    {
        /// <summary>
        /// Whether freeze detection is active.
        /// Default state is disabled: calling <see cref="NewFrame"/> returns early.
        /// </summary>
        public static bool IsEnabled { get; set; } = false;

        /// <summary>
        /// Threshold in ms for a frame to be considered "frozen".
        /// </summary>
        public double ThresholdMs { get; set; } = 30;

        /// <summary>
        /// Minimum ms between consecutive freeze reports (avoids log spam).
        /// </summary>
        public double CooldownMs { get; set; } = 1000;

        private readonly string threadName;
        /// <summary>
        /// GC collection counts for generations 0 to 2, taken at the previous frame. They start at
        /// the counts when the detector is created, so the first frame's delta does not include
        /// earlier collections.
        /// </summary>
        private readonly int[] lastGcCounts = new int[3];

        private double lastGcPauseTotalMs;

        private readonly Stopwatch wallClock = Stopwatch.StartNew();
        private double lastLogTimeMs;

        private long totalFreezeCount;
        private double totalFreezeTimeMs;

        public FreezeDetector(string threadName)
        {
            this.threadName = threadName;

            for (int i = 0; i < lastGcCounts.Length; i++)
                lastGcCounts[i] = GC.CollectionCount(i);

            lastGcPauseTotalMs = GC.GetTotalPauseDuration().TotalMilliseconds;
        }

        /// <summary>
        /// Called by the owning thread once per frame.
        /// If the frame time exceeds <see cref="ThresholdMs"/> a freeze report is logged with
        /// info about GC collections, pause time, and managed memory.
        /// </summary>
        /// <param name="elapsedFrameTimeMs">Wall-clock duration of the last frame in ms.</param>
        public void NewFrame(double elapsedFrameTimeMs)
        {
            if (!IsEnabled)
                return;

            // GC counters are read and rebased on every enabled frame, including fast ones. This
            // keeps a report's deltas limited to the slow frame itself. GC counts are
            // process-wide, so other threads' collections show up here too.
            int gc0 = GC.CollectionCount(0);
            int gc1 = GC.CollectionCount(1);
            int gc2 = GC.CollectionCount(2);

            double totalPauseMs = GC.GetTotalPauseDuration().TotalMilliseconds;
            double gcPauseDelta = totalPauseMs - lastGcPauseTotalMs;

            int dGc0 = gc0 - lastGcCounts[0];
            int dGc1 = gc1 - lastGcCounts[1];
            int dGc2 = gc2 - lastGcCounts[2];

            lastGcCounts[0] = gc0;
            lastGcCounts[1] = gc1;
            lastGcCounts[2] = gc2;
            lastGcPauseTotalMs = totalPauseMs;

            if (elapsedFrameTimeMs < ThresholdMs)
                return;

            // Freezes are counted even when the cooldown below suppresses the log line, so the
            // cumulative totals include unlogged freezes.
            totalFreezeCount++;
            totalFreezeTimeMs += elapsedFrameTimeMs;

            double now = wallClock.Elapsed.TotalMilliseconds;

            // With the default 1000 ms cooldown, at most one report per second is logged. The GC
            // deltas of suppressed frames are dropped.
            if (now - lastLogTimeMs < CooldownMs)
                return;

            lastLogTimeMs = now;

            // Does not force a collection, so the value is approximate and the call does not cause
            // a pause itself.
            double managedMiB = GC.GetTotalMemory(forceFullCollection: false) / (1024.0 * 1024.0);

            string gcInfo = dGc0 > 0 || dGc1 > 0 || dGc2 > 0
                ? $"gc0=+{dGc0} gc1=+{dGc1} gc2=+{dGc2} gcPause={gcPauseDelta:0.#}ms"
                : $"no GC (gcPause={gcPauseDelta:0.#}ms)";

            Logger.Log(
                $"[FreezeDetector] Slow frame on \"{threadName}\": {elapsedFrameTimeMs:0.#}ms | {gcInfo} | managed={managedMiB:0.##}MiB | total freezes={totalFreezeCount} ({totalFreezeTimeMs:0.#}ms cumulative)",
                LoggingTarget.Performance, LogLevel.Verbose);
        }
    }
}
