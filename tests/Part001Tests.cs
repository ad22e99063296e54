/*
 * Unit tests for renderer-side helpers and diagnostics: a row-based atlas region allocator, a
 * byte-bounded glyph page cache, pixel and input-latency telemetry, freeze and update-tree
 * logging, an EventSource for stutter tracing, ordering of BASS device changes, performance
 * switches, and Vulkan readback and device-loss rules. Several diagnostics are static and report
 * through Logger. The tests therefore count log entries as a difference or filter by a name unique
 * to the test, so entries left by other tests do not change the result.
 */
using System.Diagnostics;
using System.Diagnostics.Tracing;
using osu.Framework.Audio.Track;
using osu.Framework.Configuration;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Performance;
using osu.Framework.Graphics.Primitives;
using osu.Framework.Graphics.Rendering;
using osu.Framework.Graphics.Rendering.Deferred;
using osu.Framework.Graphics.Rendering.Vertices;
using osu.Framework.Graphics.Textures;
using osu.Framework.Graphics.Veldrid;
using osu.Framework.Input;
using osu.Framework.Input.StateChanges;
using osu.Framework.IO.Stores;
using osu.Framework.Logging;
using osu.Framework.Statistics;
using Veldrid;

namespace Tests
{
    public class Part001Tests
    {
        private static RectangleI rect(int x, int y, int w, int h) => new RectangleI(x, y, w, h);

        /// <summary>
        /// Counts every log entry whose message contains the text; callers compare two counts to
        /// get only the new lines.
        /// </summary>
        private static int logged(string text) => Logger.Entries.Count(e => e.Message.Contains(text));

        [Fact]
        public void AtlasAllocatesFreesAndReuses()
        {
            // 100×100 atlas. Worked: 60×60 opens a row of height 60 at (0,0); 30×30 follows at
            // x=60; 50×50 fails because only 10 px remain in that row and the next row at y=60 has
            // only 40 px of height; 50×30 then starts that row at (0,60).
            var allocator = new AtlasRegionAllocator(rect(0, 0, 100, 100));
            var a = allocator.Allocate(60, 60, 0);
            Assert.Equal(rect(0, 0, 60, 60), a);
            Assert.Equal(rect(60, 0, 30, 30), allocator.Allocate(30, 30, 0));
            // the row cursor must not hand out space that is still in use
            Assert.Null(allocator.Allocate(50, 50, 0));
            Assert.Equal(rect(0, 60, 50, 30), allocator.Allocate(50, 30, 0));
            Assert.Null(allocator.Allocate(101, 1, 0));
            allocator.Free(a!.Value, 0);
            // The freed 60×60 region is reused for 40×40, placed at its top-left corner.
            Assert.Equal(rect(0, 0, 40, 40), allocator.Allocate(40, 40, 0));
            // Only the four successful allocations are counted; the two that returned null are
            // not.
            Assert.Equal((4, 1), (allocator.AllocateCount, allocator.FreeCount));

            // Reset clears the free list and the row cursor, so the same requests land where they
            // would in a fresh atlas.
            allocator.Reset();
            Assert.Equal(0, allocator.FreeRectCount);
            Assert.Equal(rect(0, 0, 60, 60), allocator.Allocate(60, 60, 0));
            Assert.Equal(rect(60, 0, 40, 40), allocator.Allocate(40, 40, 0));
        }

        [Fact]
        public void AtlasBestFitMergesPaddingAndOutOfBoundsFree()
        {
            var allocator = new AtlasRegionAllocator(rect(0, 0, 100, 100));
            // Regions here: small at (0,0) is 20×20, big at (20,0) is 40×40, and a 10×10 follows
            // at (60,0).
            var small = allocator.Allocate(20, 20, 0)!.Value;
            var big = allocator.Allocate(40, 40, 0)!.Value;
            allocator.Allocate(10, 10, 0);
            allocator.Free(big, 0);
            allocator.Free(small, 0);
            // best fit takes the smaller free region
            Assert.Equal(small with { Width = 15, Height = 15 }, allocator.Allocate(15, 15, 0));

            // neighbours merge into one
            var merging = new AtlasRegionAllocator(rect(0, 0, 100, 100));
            var left = merging.Allocate(30, 10, 0)!.Value;
            var right = merging.Allocate(30, 10, 0)!.Value;
            merging.Free(left, 0);
            merging.Free(right, 0);
            // The two 30×10 halves touch, so freeing the second merges them into one free
            // rectangle and fragmentation drops to zero.
            Assert.Equal((1, 1, 0f), (merging.FreeRectCount, merging.MergeCount, merging.FragmentationRatio));
            // 60×10 cannot fit in the 40 px left of the row, so it can only come from the merged
            // region.
            Assert.Equal(rect(0, 0, 60, 10), merging.Allocate(60, 10, 0));

            // padding goes right and bottom, and counts against the bounds
            var padded = new AtlasRegionAllocator(rect(0, 0, 100, 100));
            // With padding 2 each 10×10 claims 12×12, so the next one starts at x=12; 99 wide plus
            // 2 of padding exceeds the 100 px bound.
            Assert.Equal(rect(0, 0, 10, 10), padded.Allocate(10, 10, 2));
            Assert.Equal(rect(12, 0, 10, 10), padded.Allocate(10, 10, 2));
            Assert.Null(padded.Allocate(99, 10, 2));

            // a region outside the bounds is not freed
            padded.Free(rect(200, 200, 10, 10), 0);
            // Neither FreeCount nor the free list changes.
            Assert.Equal((0, 0), (padded.FreeCount, padded.FreeRectCount));
        }

        [Fact]
        public void GlyphPagesEvictLeastRecentlyUsed()
        {
            // Limit of 100 bytes. Worked: a and b fill 80; reading a makes b the least recent;
            // adding c would reach 120, so b is evicted and 80 remain.
            var cache = new RawGlyphPageCache(100);
            byte[] a = new byte[40];
            cache.Add("a", a);
            cache.Add("b", new byte[40]);
            Assert.Same(a, cache.Get("a"));
            cache.Add("c", new byte[40]);
            Assert.Null(cache.Get("b"));
            Assert.Equal(80, cache.CachedBytes);
            // Empty pages and pages larger than the whole limit are refused.
            Assert.False(cache.CanCache(0));
            Assert.False(cache.CanCache(101));

            // a repeated key keeps the first array and refreshes it
            Assert.Same(a, cache.Add("a", new byte[10]));
            // Since a was just refreshed, c is now the oldest entry and is evicted to make room
            // for d.
            cache.Add("d", new byte[40]);
            Assert.Null(cache.Get("c"));
            Assert.NotNull(cache.Get("a"));
        }

        [Fact]
        public void CustomMeshPixelsCountPerSource()
        {
            long before = FrameStatistics.Get(StatisticsCounterType.Pixels);
            // Taking a snapshot first discards counts left by earlier code, so only this test's
            // sources appear in the snapshot below.
            PixelSourceStatistics.TakeSnapshot();
            PixelSourceStatistics.SetCurrentSource("small");
            DrarazoRendererExtensions.RecordCustomMeshPixels(10);
            PixelSourceStatistics.SetCurrentSource("large");
            DrarazoRendererExtensions.RecordCustomMeshPixels(500);
            // A negative count is dropped: the totals stay 500 for large and 510 overall.
            DrarazoRendererExtensions.RecordCustomMeshPixels(-7);
            Assert.Equal(new[] { "large=500", "small=10" }, PixelSourceStatistics.TakeSnapshot().Select(p => $"{p.Key}={p.Value}"));
            // The same pixels also feed the frame-wide Pixels counter, read as a difference to
            // ignore earlier counts.
            Assert.Equal(510, FrameStatistics.Get(StatisticsCounterType.Pixels) - before);
        }

        [Fact]
        public void QuadGoesIntoDefaultBatch()
        {
            var renderer = new VeldridRenderer();
            var v = new TexturedVertex2D();
            renderer.AddDefaultBatchQuad(v, v, v, v);
            // One quad adds four vertices to the default batch.
            Assert.Equal(4, renderer.DefaultQuadBatch.Count);
        }

        [Fact]
        public void FreezeDetectorLogsSlowFramesOutsideCooldown()
        {
            // IsEnabled is static, so it is switched off again below to leave other tests
            // unaffected.
            FreezeDetector.IsEnabled = true;
            var detector = new FreezeDetector("freeze-test") { CooldownMs = 0 };
            // Worked: 29 ms is not counted; 40 is logged; 50 falls inside the one-minute cooldown
            // and is counted but not logged; 35 is logged with the running total of three freezes,
            // 40+50+35=125 ms.
            detector.NewFrame(29);
            detector.NewFrame(40);
            detector.CooldownMs = 60_000;
            detector.NewFrame(50);
            detector.CooldownMs = 0;
            detector.NewFrame(35);
            FreezeDetector.IsEnabled = false;
            // The detector name appears in quotes in its log lines, which lets this test pick out
            // only its own entries.
            var lines = Logger.Entries.Where(e => e.Message.Contains("\"freeze-test\"")).ToList();
            Assert.Equal(2, lines.Count);
            Assert.Equal(LoggingTarget.Performance, lines[0].Target);
            Assert.Contains("total freezes=3 (125ms cumulative)", lines[1].Message);
        }

        [Fact]
        public void UpdatePhasesLogAboutOncePerSecond()
        {
            int before = logged("DRARAZO_UPDATE_PHASE ");
            var watch = Stopwatch.StartNew();
            // About 22 frames of 50 ms fill the 1.1 s loop, and exactly one summary line is
            // expected over that span.
            while (watch.ElapsedMilliseconds < 1100)
            {
                UpdateFramePhaseDiagnostics.BeginFrame();
                UpdateFramePhaseDiagnostics.UpdateNode();
                Thread.Sleep(50);
                // The first argument is one millisecond in Stopwatch ticks.
                UpdateFramePhaseDiagnostics.EndFrame(Stopwatch.Frequency / 1000, 0, 0);
            }

            Assert.Equal(1, logged("DRARAZO_UPDATE_PHASE ") - before);
            // One node update per frame is reported as an average of 1.00.
            Assert.Contains("update_nodes=1.00", Logger.Entries.Last(e => e.Message.StartsWith("DRARAZO_UPDATE_PHASE ")).Message);
        }

        private class TreeRoot : Container<Drawable>
        {
        }

        private class TreeLeaf : Drawable
        {
        }

        [Fact]
        public void UpdateTreeReportsSlowFramesWithOwnAndChildTimes()
        {
            var root = new TreeRoot { Name = "tree test" };
            var leaf = new TreeLeaf { Name = "leaf" };
            root.Add(leaf);

            // A frame with no node work and a reported length of 10 ms writes no tree log.
            UpdateTreeDiagnostics.BeginFrame(root);
            UpdateTreeDiagnostics.EndFrame();
            UpdateTreeDiagnostics.ReportFrame(Stopwatch.Frequency / 100);
            // The space in the root's name shows as an underscore in the logged path.
            Assert.Equal(0, logged("TreeRoot:tree_test"));

            // In this frame the leaf runs about 40 ms inside its scope and the root spends about
            // 15 ms more outside it.
            long start = Stopwatch.GetTimestamp();
            UpdateTreeDiagnostics.BeginFrame(root);
            UpdateTreeDiagnostics.EnterNode(leaf);
            Thread.Sleep(40);
            UpdateTreeDiagnostics.ExitNode();
            Thread.Sleep(15);
            UpdateTreeDiagnostics.EndFrame();
            UpdateTreeDiagnostics.ReportFrame(Stopwatch.GetTimestamp() - start);

            var own = Logger.Entries.Last(e => e.Message.StartsWith("DRARAZO_UPDATE_TREE_OWN") && e.Message.Contains("tree_test")).Message;
            // Reads the millisecond value after field= in the bracket that starts with the node's
            // type, parsed with the invariant culture so the decimal point is read the same
            // everywhere.
            double ms(string node, string field) => double.Parse(System.Text.RegularExpressions.Regex.Match(own, $@"\[{node}.*? {field}=([\d.]+)ms").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(ms("TreeLeaf", "own"), 39, 200);
            Assert.InRange(ms("TreeRoot", "own"), 14, 1000);
            // A node's total is its own time plus its children's totals, within rounding.
            Assert.Equal(ms("TreeRoot", "total"), ms("TreeRoot", "own") + ms("TreeLeaf", "total"), 0.05);
            // Each entry names the node's type and name, the chain of parents after the arrow, and
            // its depth.
            Assert.Contains("[TreeLeaf:leaf<-TreeRoot depth=1", own);
        }

        private class TestInput : IInput
        {
        }

        [Fact]
        public void InputLatencyCountsAndResetsByGeneration()
        {
            // Ticks per millisecond, used to place each stage at a known offset from t.
            long ms = Stopwatch.Frequency / 1000;
            long t = Stopwatch.GetTimestamp();
            var input = new TestInput();
            var node = new DrawNode(null);

            InputLatencyTelemetry.BeginCapture();
            InputLatencyTelemetry.RecordEnqueued(input, t);
            InputLatencyTelemetry.RecordCollected(input, t + 2 * ms);
            InputLatencyTelemetry.RecordApplied(input, t + 5 * ms);
            InputLatencyTelemetry.RecordDrawNodePublished(node, t + 6 * ms);
            // Worked maxima: collect 2 ms after enqueue, apply 3 ms after collect and 5 after
            // enqueue, publish 1 after apply, swap 4 after publish and 10 after enqueue.
            InputLatencyTelemetry.RecordSwapCompleted(node, t + 10 * ms);
            // A second swap for the same node is not counted again; the swapped count stays 1.
            InputLatencyTelemetry.RecordSwapCompleted(node, t + 11 * ms);
            var snapshot = InputLatencyTelemetry.ReadAndReset();
            Assert.Equal((1L, 1L, 1L), (snapshot.CollectedEvents, snapshot.AppliedEvents, snapshot.SwappedInputFrames));
            Assert.Equal(new[] { 2.0, 3, 5, 1, 4, 10 }, new[] { snapshot.EnqueueToCollectMaxMs, snapshot.CollectToApplyMaxMs, snapshot.EnqueueToApplyMaxMs, snapshot.ApplyToPublishMaxMs, snapshot.PublishToSwapMaxMs, snapshot.EnqueueToSwapMaxMs });

            // an input enqueued before a new capture began is ignored after it
            var old = new TestInput();
            InputLatencyTelemetry.RecordEnqueued(old, t);
            // BeginCapture starts a new generation, so later stages of an input enqueued before it
            // are not matched.
            InputLatencyTelemetry.BeginCapture();
            InputLatencyTelemetry.RecordCollected(old, t + ms);
            InputLatencyTelemetry.RecordApplied(old, t + 2 * ms);
            Assert.Equal(0, InputLatencyTelemetry.ReadAndReset().AppliedEvents);

            InputLatencyTelemetry.EndCapture();
            // After EndCapture the snapshot equals the default, all-zero value.
            Assert.Equal(default, InputLatencyTelemetry.ReadAndReset());
        }

        private sealed class Listener : EventListener
        {
            public readonly List<string> Names = new List<string>();

            protected override void OnEventSourceCreated(EventSource eventSource)
            {
                // Only the stutter provider is enabled, at Informational level.
                if (eventSource.Name == StutterTraceEventSource.PROVIDER_NAME)
                    EnableEvents(eventSource, EventLevel.Informational);
            }

            protected override void OnEventWritten(EventWrittenEventArgs eventData)
            {
                // Keeps events whose first payload value is this test's tag, or 99 for
                // DrawCounters, which takes a number first.
                if (eventData.Payload?[0] is "stutter-test" or 99L)
                {
                    // Listener callbacks can arrive on other threads, hence the lock.
                    lock (Names)
                        Names.Add(eventData.EventName!);
                }
            }
        }

        [Fact]
        public void StutterEventsReachListener()
        {
            using var listener = new Listener();
            var log = StutterTraceEventSource.Log;
            log.Frame("stutter-test", 1, 2, 3, 4, 5);
            log.Marker("stutter-test", "detail", 6);
            log.Phase("stutter-test", 7, false, 8);
            log.DrawCounters(99, 1, 2, 3, 4);
            // Only the 3 ms measured scope yields an Operation entry; the empty scope adds none to
            // the list.
            using (log.Measure("stutter-test"))
                Thread.Sleep(3);
            using (log.Measure("stutter-test"))
            {
            }

            Assert.Equal(new[] { "Frame", "Marker", "Phase", "DrawCounters", "Operation" }, listener.Names);
        }

        [Fact]
        public void DeviceChangeWaitsForRunningPreparation()
        {
            var order = new List<string>();
            using var started = new ManualResetEventSlim();
            // The preparation keeps running for 100 ms after signalling, so ChangeDevice is called
            // while it is still busy.
            var preparation = BassTrackPreparation.Run(() =>
            {
                started.Set();
                Thread.Sleep(100);
                lock (order) order.Add("prepared");
            });
            started.Wait();
            // ChangeDevice returns false here, the callback's result, and the order list shows the
            // callback ran only after the preparation finished.
            Assert.False(BassTrackPreparation.ChangeDevice(() =>
            {
                lock (order) order.Add("changed");
                return false;
            }));
            preparation.Wait();
            Assert.Equal(new[] { "prepared", "changed" }, order);
        }

        [Fact]
        public void PerformanceSwitchesFollowEnvironment()
        {
            Assert.True(GraphicsPerformanceSettings.AtlasRegionReuse);
            Assert.True(DeferredRendererPerformanceSettings.MidFrameFlush);
            // 95 is outside 10 to 90, so the default stays
            Assert.Equal(70, DeferredRendererPerformanceSettings.MidFrameFlushPercent);
            Assert.False(VeldridRendererPerformanceSettings.CachePipelineLookups);
        }

        [Fact]
        public void ReadbackSwizzleAndDeviceLossFallback()
        {
            Assert.True(VeldridReadbackFormat.RequiresBgraToRgbaSwizzle(PixelFormat.B8_G8_R8_A8_UNorm_SRgb));
            Assert.False(VeldridReadbackFormat.RequiresBgraToRgbaSwizzle(PixelFormat.R8_G8_B8_A8_UNorm));
            // A 16-bit float format is not supported and throws instead of answering.
            Assert.Throws<NotSupportedException>(() => VeldridReadbackFormat.RequiresBgraToRgbaSwizzle(PixelFormat.R16_G16_B16_A16_Float));

            // The device-lost exception is nested two levels deep, inside an AggregateException
            // inside an outer exception.
            var wrapped = new Exception("outer", new AggregateException(new GraphicsDeviceLostException()));
            // It is still found, and for Mora_Vulkan it asks for a fallback.
            Assert.True(VulkanDeviceLossRecovery.ShouldFallback(RendererType.Mora_Vulkan, wrapped));
            Assert.False(VulkanDeviceLossRecovery.ShouldFallback(RendererType.Vulkan, new Exception("other")));
            // OpenGL gets no fallback even for a device loss.
            Assert.False(VulkanDeviceLossRecovery.ShouldFallback(RendererType.OpenGL, wrapped));
        }
    }
}
