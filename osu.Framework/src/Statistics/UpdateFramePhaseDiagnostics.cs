/*
 * Gathers update-thread timing and node counts frame by frame and writes one averaged line to the
 * performance log roughly once a second. BeginFrame clears the thread-static per-frame node
 * counters, and the node hooks increment them. The phase hooks add Stopwatch ticks and one call to
 * static totals. EndFrame folds the frame's three elapsed times and its node counts into the
 * interval totals; once an interval reaches one second, it logs per-frame averages plus maxima for
 * the three main phases and resets every interval total.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using osu.Framework.Logging;

namespace osu.Framework.Statistics
{
    /// <summary>
    /// Low-overhead update-thread counters, enabled through DRARAZO_UPDATE_PHASE_DIAGNOSTICS=1.
    /// Per-frame phase timings and node counts are accumulated and logged as averages about once per second.
    /// </summary>
    internal static class UpdateFramePhaseDiagnostics
    {
        /// <summary>
        /// Read once at type initialisation; BeginFrame and EndFrame return at once when it is
        /// false, but the counter and phase hooks below do not check it.
        /// </summary>
        public static readonly bool Enabled = Environment.GetEnvironmentVariable("DRARAZO_UPDATE_PHASE_DIAGNOSTICS") == "1";

        private static long intervalStart;
        private static long frameCount;
        private static long updateTicks;
        private static long maskingTicks;
        private static long drawTreeTicks;
        private static long updateMaxTicks;
        private static long maskingMaxTicks;
        private static long drawTreeMaxTicks;

        /// <summary>
        /// Thread-static, so each thread that calls the hooks has its own per-frame node counts.
        /// EndFrame adds only the calling thread's counts to the shared totals, so BeginFrame, the
        /// hooks and EndFrame must all run on one thread.
        /// </summary>
        [ThreadStatic] private static long frameUpdateNodes;
        [ThreadStatic] private static long frameMaskingNodes;
        [ThreadStatic] private static long frameMaskingRecomputes;
        [ThreadStatic] private static long frameDrawTreeNodes;
        [ThreadStatic] private static long frameDrawNodeApplies;
        private static long updateNodes;
        private static long maskingNodes;
        private static long maskingRecomputes;
        private static long drawTreeNodes;
        private static long drawNodeApplies;
        private static long transformTicks;
        private static long schedulerTicks;
        private static long customUpdateTicks;
        private static long childLifeTicks;
        private static long afterChildrenTicks;
        private static long layoutTicks;
        private static long transformCalls;
        private static long schedulerCalls;
        private static long customUpdateCalls;
        private static long childLifeCalls;
        private static long afterChildrenCalls;
        private static long layoutCalls;

        public static void BeginFrame()
        {
            if (!Enabled) return;
            frameUpdateNodes = frameMaskingNodes = frameMaskingRecomputes = frameDrawTreeNodes = frameDrawNodeApplies = 0;
            // The interval starts at the first frame rather than at type load, so time before the
            // first frame does not count toward the first one-second window.
            if (intervalStart == 0) intervalStart = Stopwatch.GetTimestamp();
        }

        public static void UpdateNode() => frameUpdateNodes++;
        public static void MaskingNode() => frameMaskingNodes++;
        public static void MaskingRecompute() => frameMaskingRecomputes++;
        public static void DrawTreeNode() => frameDrawTreeNodes++;
        public static void DrawNodeApply() => frameDrawNodeApplies++;

        /// <summary>
        /// Raw Stopwatch ticks; EndFrame converts using Stopwatch.Frequency, so the tick arguments
        /// to the phase hooks and to EndFrame should be differences of these values.
        /// </summary>
        public static long Timestamp() => Stopwatch.GetTimestamp();

        /// <summary>
        /// Each hook adds one duration and one call, with no Enabled check. The totals are divided
        /// by frames, not calls, so the log shows time per frame; time per call is transform_us
        /// divided by transform_calls.
        /// </summary>
        public static void Transform(long ticks) { transformTicks += ticks; transformCalls++; }
        public static void Scheduler(long ticks) { schedulerTicks += ticks; schedulerCalls++; }
        public static void CustomUpdate(long ticks) { customUpdateTicks += ticks; customUpdateCalls++; }
        public static void ChildLife(long ticks) { childLifeTicks += ticks; childLifeCalls++; }
        public static void AfterChildren(long ticks) { afterChildrenTicks += ticks; afterChildrenCalls++; }
        public static void Layout(long ticks) { layoutTicks += ticks; layoutCalls++; }

        public static void EndFrame(long updateElapsedTicks, long maskingElapsedTicks, long drawTreeElapsedTicks)
        {
            if (!Enabled) return;

            frameCount++;
            updateTicks += updateElapsedTicks;
            maskingTicks += maskingElapsedTicks;
            drawTreeTicks += drawTreeElapsedTicks;
            // Maxima keep the slowest single frame in the interval, and unlike the sums they are
            // not divided by the frame count when logged.
            updateMaxTicks = Math.Max(updateMaxTicks, updateElapsedTicks);
            maskingMaxTicks = Math.Max(maskingMaxTicks, maskingElapsedTicks);
            drawTreeMaxTicks = Math.Max(drawTreeMaxTicks, drawTreeElapsedTicks);
            updateNodes += frameUpdateNodes;
            maskingNodes += frameMaskingNodes;
            maskingRecomputes += frameMaskingRecomputes;
            drawTreeNodes += frameDrawTreeNodes;
            drawNodeApplies += frameDrawNodeApplies;

            long now = Stopwatch.GetTimestamp();
            // Stopwatch.Frequency ticks make one second, so this returns until at least a second
            // has passed since intervalStart; the totals keep growing in the meantime.
            if (now - intervalStart < Stopwatch.Frequency) return;

            // Microseconds per tick: at 10,000,000 ticks per second this is 0.1, so updateTicks of
            // 500,000 over 100 frames logs update_avg_us=500.00.
            double us = 1_000_000.0 / Stopwatch.Frequency;
            double denominator = Math.Max(1, frameCount);
            Logger.Log(
                $"DRARAZO_UPDATE_PHASE frames={frameCount} " +
                $"update_avg_us={updateTicks * us / denominator:F2} update_max_us={updateMaxTicks * us:F2} " +
                $"mask_avg_us={maskingTicks * us / denominator:F2} mask_max_us={maskingMaxTicks * us:F2} " +
                $"drawtree_avg_us={drawTreeTicks * us / denominator:F2} drawtree_max_us={drawTreeMaxTicks * us:F2} " +
                $"transform_us={transformTicks * us / denominator:F2} scheduler_us={schedulerTicks * us / denominator:F2} " +
                $"custom_update_us={customUpdateTicks * us / denominator:F2} child_life_us={childLifeTicks * us / denominator:F2} " +
                $"after_children_us={afterChildrenTicks * us / denominator:F2} layout_us={layoutTicks * us / denominator:F2} " +
                $"update_nodes={updateNodes / denominator:F2} mask_nodes={maskingNodes / denominator:F2} mask_recomputes={maskingRecomputes / denominator:F2} " +
                $"drawtree_nodes={drawTreeNodes / denominator:F2} drawnode_applies={drawNodeApplies / denominator:F2} " +
                $"transform_calls={transformCalls / denominator:F2} scheduler_calls={schedulerCalls / denominator:F2} custom_update_calls={customUpdateCalls / denominator:F2} " +
                $"child_life_calls={childLifeCalls / denominator:F2} after_children_calls={afterChildrenCalls / denominator:F2} layout_calls={layoutCalls / denominator:F2}",
                LoggingTarget.Performance);

            // The next interval starts at this log time, and every sum, count and maximum is
            // cleared so each line covers only its own interval; the thread-static per-frame
            // counters are left for BeginFrame to clear.
            intervalStart = now;
            frameCount = updateTicks = maskingTicks = drawTreeTicks = 0;
            updateMaxTicks = maskingMaxTicks = drawTreeMaxTicks = 0;
            updateNodes = maskingNodes = maskingRecomputes = drawTreeNodes = drawNodeApplies = 0;
            transformTicks = schedulerTicks = customUpdateTicks = childLifeTicks = afterChildrenTicks = layoutTicks = 0;
            transformCalls = schedulerCalls = customUpdateCalls = childLifeCalls = afterChildrenCalls = layoutCalls = 0;
        }
    }
}
