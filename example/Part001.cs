// Part 001: the framework's additions, with the example playing the framework around them.
using System.Diagnostics;
using System.Diagnostics.Tracing;
using ManagedBass;
using osu.Framework.Allocation;
using osu.Framework.Audio.Track;
using osu.Framework.Configuration;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Performance;
using osu.Framework.Graphics.Primitives;
using osu.Framework.Graphics.Rendering;
using osu.Framework.Graphics.Rendering.Deferred;
using osu.Framework.Graphics.Rendering.Vertices;
using osu.Framework.Graphics.Shaders;
using osu.Framework.Graphics.Textures;
using osu.Framework.Graphics.Veldrid;
using osu.Framework.Graphics.Visualisation;
using osu.Framework.Input;
using osu.Framework.Input.StateChanges;
using osu.Framework.IO.Stores;
using osu.Framework.Logging;
using osu.Framework.Platform;
using osu.Framework.Statistics;
using osu.Framework.Threading;
using osuTK;
using osuTK.Graphics;
using SDL;
using Veldrid;
using static Example.Program;

namespace Example
{
    public static class Part001
    {
        /// <summary>The switches that the framework reads once at type start.</summary>
        public static void SetEnvironment()
        {
            // Each switch is set to "1" except the flush percent, which gets 55.
            // performanceSwitches later prints what the settings read back from these values.
            Environment.SetEnvironmentVariable("DRARAZO_PERF_SOURCE_LOGGING", "1");
            Environment.SetEnvironmentVariable("DRARAZO_UPDATE_PHASE_DIAGNOSTICS", "1");
            Environment.SetEnvironmentVariable("DRARAZO_ATLAS_REGION_ALLOCATOR", "1");
            Environment.SetEnvironmentVariable("DRARAZO_DEFERRED_MIDFRAME_FLUSH", "1");
            Environment.SetEnvironmentVariable("DRARAZO_DEFERRED_MIDFRAME_FLUSH_PERCENT", "55");
        }

        /// <summary>
        /// Calls each demonstration once, in this order. Each one prints its own results through
        /// Print under its own heading.
        /// </summary>
        public static void Run()
        {
            Console.WriteLine("== Part 001: framework ==");
            atlasRegions();
            glyphPages();
            pixelAccounting();
            defaultQuadBatch();
            freezeDetector();
            updatePhases();
            updateTree();
            inputLatency();
            stutterTrace();
            trackPreparation();
            performanceSwitches();
            readbackSwizzle();
            deviceLossFallback();
            screenshots();
            sdlAudioOutput();
        }

        private static void atlasRegions()
        {
            // The atlas is 100 × 100 and starts at the origin, so a 60 × 60 region leaves 40
            // pixels to its right and 40 below. The last argument is 0 here and 2 in the next
            // call.
            var allocator = new AtlasRegionAllocator(new RectangleI(0, 0, 100, 100));
            var first = allocator.Allocate(60, 60, 0);
            Print("atlas regions", "Allocate(60x60)", first);
            Print("atlas regions", "Allocate(30x20, padding 2)", allocator.Allocate(30, 20, 2));
            // first is nullable, and the ! assumes the 60 × 60 allocation succeeded. Freeing it
            // before the 50 × 50 request leaves a 60 × 60 area that the 50 × 50 region fits
            // inside.
            allocator.Free(first!.Value, 0);
            Print("atlas regions", "Free(first), free rectangles", allocator.FreeRectCount);
            Print("atlas regions", "Allocate(50x50) reuses the freed region", allocator.Allocate(50, 50, 0));
            // 120 is wider than the whole 100-pixel atlas, so no position in it can hold this
            // request.
            Print("atlas regions", "Allocate(120x10), too large", allocator.Allocate(120, 10, 0));
            // The three counters are joined with slashes, in the order allocate, free, merge.
            Print("atlas regions", "counters allocate/free/merge", $"{allocator.AllocateCount}/{allocator.FreeCount}/{allocator.MergeCount}");
            Print("atlas regions", "FragmentationRatio", allocator.FragmentationRatio);
        }

        private static void glyphPages()
        {
            // The cache is built with 100 as its argument, and three 40-byte pages add up to 120,
            // so the third Add goes past that figure.
            var cache = new RawGlyphPageCache(100);
            cache.Add("font-a:0", new byte[40]);
            cache.Add("font-a:1", new byte[40]);
            // This read falls between the second and third Add, so font-a:0 has been read more
            // recently than font-a:1 when font-b:0 is added. ?.Length on the next lines prints
            // null when Get returns null.
            Print("glyph pages", "Get(font-a:0) refreshes it", cache.Get("font-a:0") != null);
            cache.Add("font-b:0", new byte[40]);
            Print("glyph pages", "third page evicts the least recently used, Get(font-a:1)", cache.Get("font-a:1")?.Length);
            Print("glyph pages", "Get(font-a:0)", cache.Get("font-a:0")?.Length);
            Print("glyph pages", "CachedBytes", cache.CachedBytes);
            // CanCache is asked about a size of zero, the boundary of the size range.
            Print("glyph pages", "CanCache(0)", cache.CanCache(0));
        }

        private static void pixelAccounting()
        {
            // The frame total is read before any recording and subtracted at the end, so only what
            // this method adds is printed.
            long before = FrameStatistics.Get(StatisticsCounterType.Pixels);
            // The current source is switched before each record: 12000 pixels are recorded while
            // slider-body is current, and 800 and −50 while cursor-trail is.
            PixelSourceStatistics.SetCurrentSource("slider-body");
            DrarazoRendererExtensions.RecordCustomMeshPixels(12000);
            PixelSourceStatistics.SetCurrentSource("cursor-trail");
            DrarazoRendererExtensions.RecordCustomMeshPixels(800);
            // A negative count is recorded too. Adding every value as given would total 12750
            // (12000 + 800 − 50), so the last line shows how the −50 was treated.
            DrarazoRendererExtensions.RecordCustomMeshPixels(-50);
            // Each snapshot entry prints as key=value, and the entries are joined with commas.
            Print("pixel accounting", "snapshot", string.Join(", ", PixelSourceStatistics.TakeSnapshot().Select(p => $"{p.Key}={p.Value}")));
            Print("pixel accounting", "frame Pixels added", FrameStatistics.Get(StatisticsCounterType.Pixels) - before);
        }

        private static void defaultQuadBatch()
        {
            var renderer = new VeldridRenderer();
            var colour = new Color4(0.2f, 0.4f, 0.6f, 1);
            // The four vertices share one colour and trace an 8 × 8 square corner by corner:
            // (0,0), (8,0), (8,8), (0,8).
            renderer.AddDefaultBatchQuad(
                new TexturedVertex2D { Position = new Vector2(0, 0), Colour = colour },
                new TexturedVertex2D { Position = new Vector2(8, 0), Colour = colour },
                new TexturedVertex2D { Position = new Vector2(8, 8), Colour = colour },
                new TexturedVertex2D { Position = new Vector2(0, 8), Colour = colour });
            Print("default quad batch", "vertices in the default quad batch", renderer.DefaultQuadBatch.Count);
        }

        private static void freezeDetector()
        {
            // IsEnabled is static, so it is switched on for this method and switched back off at
            // its end, keeping later demonstrations out of it.
            FreezeDetector.IsEnabled = true;
            var detector = new FreezeDetector("Update") { CooldownMs = 200 };
            // The 250 ms sleep is longer than the 200 ms CooldownMs set just above, so the first
            // frames arrive after more than a cooldown has passed since the detector was created.
            Thread.Sleep(250);
            // Only log entries starting with [FreezeDetector] are counted, and the count from
            // before the frames is subtracted. Entries logged by earlier demonstrations therefore
            // don't change the printed number.
            int before = Logger.Entries.Count(e => e.Message.StartsWith("[FreezeDetector]"));
            // The three frame times are 16.7, 48 and 75 ms, given back to back, so the 75 ms frame
            // comes far less than 200 ms after the 48 ms one.
            detector.NewFrame(16.7);
            detector.NewFrame(48);
            detector.NewFrame(75);
            Print("freeze detector", "frames 16.7, 48 and 75 ms (75 inside the 200 ms cooldown), slow-frame lines", Logger.Entries.Count(e => e.Message.StartsWith("[FreezeDetector]")) - before);
            // A second 250 ms sleep again exceeds the 200 ms cooldown before the 31 ms frame. The
            // last log message after that frame is printed.
            Thread.Sleep(250);
            detector.NewFrame(31);
            Print("freeze detector", "frame 31 ms after the cooldown", Logger.Entries.Last().Message);
            FreezeDetector.IsEnabled = false;
        }

        private static void updatePhases()
        {
            // The loop stops when a log line starting with DRARAZO_UPDATE_PHASE appears or after
            // 3000 ms. With a 100 ms sleep per frame, that allows about 30 frames at most.
            var watch = Stopwatch.StartNew();
            int frames = 0;
            while (!Logger.Entries.Any(e => e.Message.StartsWith("DRARAZO_UPDATE_PHASE")) && watch.ElapsedMilliseconds < 3000)
            {
                // Each simulated frame begins, records two node updates and one transform, then
                // ends. Transform gets Stopwatch.Frequency / 10000 ticks, which is 0.1 ms.
                UpdateFramePhaseDiagnostics.BeginFrame();
                UpdateFramePhaseDiagnostics.UpdateNode();
                UpdateFramePhaseDiagnostics.UpdateNode();
                UpdateFramePhaseDiagnostics.Transform(Stopwatch.Frequency / 10000);
                Thread.Sleep(100);
                // The three EndFrame arguments are in ticks: Frequency / 1000 is 1 ms, / 2000 is
                // 0.5 ms and / 4000 is 0.25 ms.
                UpdateFramePhaseDiagnostics.EndFrame(Stopwatch.Frequency / 1000, Stopwatch.Frequency / 2000, Stopwatch.Frequency / 4000);
                frames++;
            }

            Print("update phases", "frames until the phase line", frames);
        }

        /// <summary>
        /// These empty subclasses give the tree below its own container type and its own child
        /// type.
        /// </summary>
        private class Playfield : Container<Drawable>
        {
        }

        private class HitCircle : Drawable
        {
        }

        private static void updateTree()
        {
            var root = new Playfield { Name = "playfield" };
            var circle = new HitCircle { Name = "circle 1" };
            root.Add(circle);

            // The frame is timed with raw Stopwatch timestamps, so ReportFrame receives ticks.
            // They cover the 35 ms spent inside the circle plus the 20 ms after it, at least 55 ms
            // in all.
            long start = Stopwatch.GetTimestamp();
            UpdateTreeDiagnostics.BeginFrame(root);
            UpdateTreeDiagnostics.EnterNode(circle);
            Thread.Sleep(35);
            UpdateTreeDiagnostics.ExitNode();
            Thread.Sleep(20);
            UpdateTreeDiagnostics.EndFrame();
            // The log count is taken just before ReportFrame, so the printed difference counts
            // only what reporting this frame logged.
            int before = Logger.Entries.Count;
            UpdateTreeDiagnostics.ReportFrame(Stopwatch.GetTimestamp() - start);
            Print("update tree", "slow frame (55 ms) lines", Logger.Entries.Count - before);

            // This frame uses the same enter/exit pairing with no sleep. ReportFrame gets a fixed
            // Stopwatch.Frequency / 1000 ticks, exactly 1 ms, rather than a measured time.
            UpdateTreeDiagnostics.BeginFrame(root);
            UpdateTreeDiagnostics.EnterNode(circle);
            UpdateTreeDiagnostics.ExitNode();
            UpdateTreeDiagnostics.EndFrame();
            before = Logger.Entries.Count;
            UpdateTreeDiagnostics.ReportFrame(Stopwatch.Frequency / 1000);
            Print("update tree", "fast frame (1 ms) lines", Logger.Entries.Count - before);

            // The masking pass has its own Begin, Enter, Exit, End and Report calls. It sleeps 32
            // ms inside the node and nothing after it.
            start = Stopwatch.GetTimestamp();
            UpdateTreeDiagnostics.BeginMaskingFrame(root);
            UpdateTreeDiagnostics.EnterMaskingNode(circle);
            Thread.Sleep(32);
            UpdateTreeDiagnostics.ExitMaskingNode();
            UpdateTreeDiagnostics.EndMaskingFrame();
            before = Logger.Entries.Count;
            UpdateTreeDiagnostics.ReportMaskingFrame(Stopwatch.GetTimestamp() - start);
            Print("update tree", "slow masking frame (32 ms) lines", Logger.Entries.Count - before);
        }

        /// <summary>
        /// An empty IInput, created once for each input the telemetry calls below follow.
        /// </summary>
        private class KeyInput : IInput
        {
        }

        private static void inputLatency()
        {
            // ms is the number of Stopwatch ticks in one millisecond, so t + n * ms is n
            // milliseconds after t.
            long ms = Stopwatch.Frequency / 1000;
            long t = Stopwatch.GetTimestamp();
            var first = new KeyInput();
            var second = new KeyInput();
            var drawNode = new DrawNode(null);

            // Between BeginCapture and the first ReadAndReset, both inputs pass through every
            // stage. Enqueue to collect takes 2 and 3 ms, collect to apply takes 3 and 2 ms, and
            // enqueue to apply takes 5 ms for both.
            InputLatencyTelemetry.BeginCapture();
            InputLatencyTelemetry.RecordEnqueued(first, t);
            InputLatencyTelemetry.RecordEnqueued(second, t + 1 * ms);
            InputLatencyTelemetry.RecordCollected(first, t + 2 * ms);
            InputLatencyTelemetry.RecordCollected(second, t + 4 * ms);
            InputLatencyTelemetry.RecordApplied(first, t + 5 * ms);
            InputLatencyTelemetry.RecordApplied(second, t + 6 * ms);
            // The draw node is published 3 ms after the last apply at t + 6 ms, and its swap
            // completes 6 ms later, 15 ms after the first enqueue.
            InputLatencyTelemetry.RecordDrawNodePublished(drawNode, t + 9 * ms);
            InputLatencyTelemetry.RecordSwapCompleted(drawNode, t + 15 * ms);
            var snapshot = InputLatencyTelemetry.ReadAndReset();
            // The three counts print slash-separated, and the six maxima that follow are formatted
            // with at most two decimals.
            Print("input latency", "collected/applied/swapped", $"{snapshot.CollectedEvents}/{snapshot.AppliedEvents}/{snapshot.SwappedInputFrames}");
            Print("input latency", "max ms enqueue>collect, collect>apply, enqueue>apply, apply>publish, publish>swap, enqueue>swap",
                $"{snapshot.EnqueueToCollectMaxMs:0.##}, {snapshot.CollectToApplyMaxMs:0.##}, {snapshot.EnqueueToApplyMaxMs:0.##}, {snapshot.ApplyToPublishMaxMs:0.##}, {snapshot.PublishToSwapMaxMs:0.##}, {snapshot.EnqueueToSwapMaxMs:0.##}");

            // This input is discarded after it is enqueued and only then recorded as applied. The
            // second ReadAndReset shows whether that applied call was counted.
            var dropped = new KeyInput();
            InputLatencyTelemetry.RecordEnqueued(dropped, t + 20 * ms);
            InputLatencyTelemetry.RecordDiscarded(dropped);
            InputLatencyTelemetry.RecordApplied(dropped, t + 21 * ms);
            Print("input latency", "discarded input, then applied: applied", InputLatencyTelemetry.ReadAndReset().AppliedEvents);
            // EndCapture closes the capture opened at the start of the method, after both reads.
            InputLatencyTelemetry.EndCapture();
        }

        private sealed class StutterListener : EventListener
        {
            /// <summary>
            /// OnEventWritten fills this list and stutterTrace reads it, so both sides lock on the
            /// list itself.
            /// </summary>
            public readonly List<string> Events = new List<string>();

            protected override void OnEventSourceCreated(EventSource eventSource)
            {
                // Only the stutter trace provider is enabled, at Informational level, so events
                // from any other EventSource are never requested.
                if (eventSource.Name == StutterTraceEventSource.PROVIDER_NAME)
                    EnableEvents(eventSource, EventLevel.Informational);
            }

            protected override void OnEventWritten(EventWrittenEventArgs eventData)
            {
                // Each event is stored as its name followed by its first payload value in
                // brackets. The brackets are empty when there is no payload.
                lock (Events)
                    Events.Add($"{eventData.EventName}({eventData.Payload?[0]})");
            }
        }

        private static void stutterTrace()
        {
            // The listener exists before anything is written and is disposed when the method
            // returns.
            using var listener = new StutterListener();
            var log = StutterTraceEventSource.Log;
            // Five kinds of call follow, each with fixed sample arguments: a frame, a marker, a
            // phase, draw counters and a measured scope.
            log.Frame("Draw", 42, 1000, 1200, 1900, 2000);
            log.Marker("beatmap-load", "song select", Stopwatch.GetTimestamp());
            log.Phase("gameplay", 7, true, Stopwatch.GetTimestamp());
            log.DrawCounters(42, 3, 1, 180, 950);
            // Measure returns a disposable, so the using block brackets the 3 ms sleep as the
            // measured span.
            using (log.Measure("decode-track", 4096))
                Thread.Sleep(3);
            // The events are read under the same lock the listener writes under.
            lock (listener.Events)
                Print("stutter trace", "events received", string.Join(", ", listener.Events));
        }

        private static void trackPreparation()
        {
            // The two preparation tasks and the device change all append to order, and they may
            // run on different threads, so each append locks it.
            var order = new List<string>();
            var first = BassTrackPreparation.Run(() =>
            {
                // The first preparation sleeps 150 ms, so it is still inside its body when
                // ChangeDevice is called about 30 ms later.
                Thread.Sleep(150);
                lock (order) order.Add("prepare track 1");
            });
            var second = BassTrackPreparation.Run(() =>
            {
                lock (order) order.Add("prepare track 2");
            });
            // The preparations get 30 ms to start before the device change is requested.
            Thread.Sleep(30);
            bool changed = BassTrackPreparation.ChangeDevice(() =>
            {
                lock (order) order.Add("change device");
                return true;
            });
            // Both preparation tasks are awaited before printing, so order holds every step that
            // ran, in the sequence each took the lock.
            Task.WaitAll(first, second);
            Print("track preparation", "ChangeDevice returned", changed);
            Print("track preparation", "order", string.Join(" -> ", order));
        }

        private static void performanceSwitches()
        {
            // Each line prints one setting's value. Where a label names an environment variable,
            // it is one that SetEnvironment set; the two settings without a variable print
            // whatever value they hold.
            Print("performance switches", "GraphicsPerformanceSettings.AtlasRegionReuse (DRARAZO_ATLAS_REGION_ALLOCATOR=1)", GraphicsPerformanceSettings.AtlasRegionReuse);
            Print("performance switches", "GraphicsPerformanceSettings.CacheStaticChildLifetimes", GraphicsPerformanceSettings.CacheStaticChildLifetimes);
            Print("performance switches", "DeferredRendererPerformanceSettings.MidFrameFlush (DRARAZO_DEFERRED_MIDFRAME_FLUSH=1)", DeferredRendererPerformanceSettings.MidFrameFlush);
            Print("performance switches", "DeferredRendererPerformanceSettings.MidFrameFlushPercent (DRARAZO_DEFERRED_MIDFRAME_FLUSH_PERCENT=55)", DeferredRendererPerformanceSettings.MidFrameFlushPercent);
            Print("performance switches", "DeferredRendererPerformanceSettings.DirectVertexBufferWrites", DeferredRendererPerformanceSettings.DirectVertexBufferWrites);
            Print("performance switches", "VeldridRendererPerformanceSettings.CachePipelineLookups", VeldridRendererPerformanceSettings.CachePipelineLookups);
        }

        private static void readbackSwizzle()
        {
            // Two BGRA and two RGBA formats, each in UNorm and sRGB form, are checked for whether
            // readback needs a swizzle.
            foreach (var format in new[] { PixelFormat.B8_G8_R8_A8_UNorm, PixelFormat.B8_G8_R8_A8_UNorm_SRgb, PixelFormat.R8_G8_B8_A8_UNorm, PixelFormat.R8_G8_B8_A8_UNorm_SRgb })
                Print("readback swizzle", $"RequiresBgraToRgbaSwizzle({format})", VeldridReadbackFormat.RequiresBgraToRgbaSwizzle(format));

            // A 16-bit float format is outside the four above. Only NotSupportedException is
            // caught, and its message is printed.
            try
            {
                VeldridReadbackFormat.RequiresBgraToRgbaSwizzle(PixelFormat.R16_G16_B16_A16_Float);
            }
            catch (NotSupportedException e)
            {
                Print("readback swizzle", "RequiresBgraToRgbaSwizzle(R16_G16_B16_A16_Float)", e.Message);
            }
        }

        private static void deviceLossFallback()
        {
            // The device-lost exception sits two levels deep: inside an AggregateException, beside
            // a TimeoutException, and that aggregate is the inner exception of an
            // InvalidOperationException.
            var wrapped = new InvalidOperationException("submit failed", new AggregateException(new TimeoutException(), new GraphicsDeviceLostException()));
            Print("device-loss fallback", "ShouldFallback(Vulkan, wrapped device loss)", VulkanDeviceLossRecovery.ShouldFallback(RendererType.Vulkan, wrapped));
            // The other two cases vary the setup: a deferred Vulkan renderer with only a timeout,
            // and the OpenGL renderer with a direct device-lost exception.
            Print("device-loss fallback", "ShouldFallback(Deferred_Vulkan, timeout)", VulkanDeviceLossRecovery.ShouldFallback(RendererType.Deferred_Vulkan, new TimeoutException()));
            Print("device-loss fallback", "ShouldFallback(OpenGL, device loss)", VulkanDeviceLossRecovery.ShouldFallback(RendererType.OpenGL, new GraphicsDeviceLostException()));
        }

        /// <summary>
        /// An empty IShader, handed to the screenshotter when it is constructed.
        /// </summary>
        private class TextureShader : IShader
        {
        }

        /// <summary>One frame of the framework's draw thread: the screenshotter's draw node, if any, is drawn.</summary>
        private static void drawFrame(PersistentScreenshotter screenshotter, VeldridRenderer renderer, ulong frame)
        {
            // Because of the null-conditional call, a frame in which the screenshotter yields no
            // draw node draws nothing.
            screenshotter.GenerateDrawNodeSubtree(frame, 0, false)?.Draw(renderer);
        }

        private static void screenshots()
        {
            var renderer = new VeldridRenderer();
            // The target is a 4 × 2 red drawable at (12, 7) inside a 640 × 480 screen, and the
            // screenshotter is added to the same container.
            var screen = new Container<Drawable> { Size = new Vector2(640, 480) };
            var target = new Drawable { Name = "red box", Position = new Vector2(12, 7), Size = new Vector2(4, 2), Colour = new Color4(1, 0, 0, 1) };
            screen.Add(target);
            var screenshotter = new PersistentScreenshotter(target, new TextureShader());
            screen.Add(screenshotter);
            // Injection gives the screenshotter a host and the same renderer that drawFrame uses,
            // before any capture is requested.
            DependencyInjector.Inject(screenshotter, new GameHost(), renderer);

            // Each capture is requested before a frame is drawn, and its Result is read only after
            // drawFrame, with a new frame number each time.
            var imageTask = screenshotter.CaptureAsync();
            drawFrame(screenshotter, renderer, 1);
            // The image is disposed once the pixels at its first and last positions, (0,0) and
            // (3,1), have been printed.
            using (var image = imageTask.Result)
                Print("screenshots", "CaptureAsync of a 4x2 red target", $"{image.Width}x{image.Height}, pixel (0,0) = {image[0, 0]}, pixel (3,1) = {image[3, 1]}");

            // 32 bytes is 4 × 2 pixels at 4 bytes a pixel. byteCount says how much of the returned
            // buffer is filled, and only that much is printed as hex.
            var bufferTask = screenshotter.CaptureToBufferAsync(32);
            drawFrame(screenshotter, renderer, 2);
            var (buffer, byteCount) = bufferTask.Result;
            Print("screenshots", "CaptureToBufferAsync", $"{byteCount} bytes: {Convert.ToHexString(buffer, 0, byteCount)}");

            // Here the caller supplies the 32-byte buffer, and submission and completion are
            // separate awaited steps. ReferenceEquals shows whether the bytes came back in that
            // same array.
            using var request = new PersistentScreenshotter.BufferedCaptureRequest { Buffer = new byte[32], ByteCount = 32 };
            var submitTask = screenshotter.SubmitCaptureToBufferAsync(request);
            drawFrame(screenshotter, renderer, 3);
            var (completed, completedCount) = screenshotter.CompleteCaptureToBufferAsync(submitTask.Result).Result;
            Print("screenshots", "SubmitCaptureToBufferAsync + CompleteCaptureToBufferAsync", $"{completedCount} bytes into the request's buffer: {Convert.ToHexString(completed, 0, completedCount)}, same buffer: {ReferenceEquals(completed, request.Buffer)}");

            // With alpha at 0, both kinds of capture are requested before one frame is drawn. The
            // line shows whether an image and how many bytes come back when the target has nothing
            // to draw.
            target.Alpha = 0;
            imageTask = screenshotter.CaptureAsync();
            bufferTask = screenshotter.CaptureToBufferAsync(32);
            drawFrame(screenshotter, renderer, 4);
            Print("screenshots", "capture of a target with nothing to draw", $"image {(imageTask.Result == null ? "none" : "present")}, buffer {bufferTask.Result.ByteCount} bytes");
        }

        private static unsafe void sdlAudioOutput()
        {
            // 64 frames of a 440 Hz tone as 32-bit float stereo PCM, 8 bytes a frame: 512 bytes.
            var samples = new float[128];
            // i / 2 is integer division, so each left and right pair gets the same value: samples
            // 0 and 1 form frame 0, samples 2 and 3 form frame 1, and so on up to frame 63.
            for (int i = 0; i < samples.Length; i++)
                samples[i] = MathF.Sin(i / 2 * MathF.Tau * 440 / 44100);
            // 128 floats at 4 bytes each make the 512-byte pcm array, copied byte for byte from
            // samples.
            byte[] pcm = new byte[samples.Length * sizeof(float)];
            Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);

            // The output is built on a PCM channel over these bytes. The next line checks SDL's
            // audio subsystem flag right after construction.
            var output = new LinuxSdlAudioOutput(Bass.CreatePcmChannel(pcm));
            Print("SDL audio output", "SDL audio initialised by the output", SDL3.SDL_WasInit(SDL_InitFlags.SDL_INIT_AUDIO) != 0);
            // The pulls run in sequence: the first 256 bytes are compared with the first half of
            // pcm, and the next 512 with the other 256 bytes followed by 256 zero bytes.
            byte[] pulled = SDL3.PullDefaultPlayback(256);
            Print("SDL audio output", "device pulls 256 bytes, equal to the channel's first 256", pulled.AsSpan().SequenceEqual(pcm.AsSpan(0, 256)));
            pulled = SDL3.PullDefaultPlayback(512);
            // IndexOfAnyExcept((byte)0) < 0 is true only when every byte of the second half is
            // zero.
            Print("SDL audio output", "device pulls 512 more: the channel's last 256, then silence", pulled.AsSpan(0, 256).SequenceEqual(pcm.AsSpan(256)) && pulled.AsSpan(256).IndexOfAnyExcept((byte)0) < 0);
            // 10 bytes is one 8-byte frame plus 2 bytes. The line prints the length actually
            // pulled and the bytes still queued.
            pulled = SDL3.PullDefaultPlayback(10);
            Print("SDL audio output", "device pulls 10 bytes: pulled, and left queued of the whole frames put", $"{pulled.Length}, {SDL3.DefaultPlaybackQueuedBytes} (16 put)");
            // Suspend comes before a 64-byte pull, and Dispose before the last flag check, so the
            // two lines show the state after each step.
            output.Suspend();
            Print("SDL audio output", "after Suspend the device pulls", $"{SDL3.PullDefaultPlayback(64).Length} bytes");
            output.Dispose();
            Print("SDL audio output", "after Dispose SDL audio is initialised", SDL3.SDL_WasInit(SDL_InitFlags.SDL_INIT_AUDIO) != 0);
        }
    }
}
