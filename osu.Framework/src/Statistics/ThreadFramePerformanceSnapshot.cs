/*
 * Holds one thread's measurements for a single frame as an immutable value: scheduler, work, sleep
 * and GC times in milliseconds, per-frame counters, the three leading sources for two of those
 * counters, rendering and batching counts, and a group of fourteen deferred-renderer and Veldrid
 * values. Two constructors fill it. The shorter one takes forty values and sets the fourteen extra
 * fields to zero; the longer one chains to it and then overwrites those fourteen. Values are
 * copied as given, with no unit conversion, range check or null check, so their meaning rests
 * entirely on what the caller measured.
 */
using System.Diagnostics.Tracing;
using osu.Framework.Logging;

namespace osu.Framework.Statistics
{
    /// <summary>
    /// A snapshot of the performance statistics produced by a single thread during a single frame.
    /// </summary>
    public readonly struct ThreadFramePerformanceSnapshot
    {
        /// <summary>
        /// Stored exactly as passed; nothing checks that scheduler, work and sleep times are
        /// non-negative or that they add up to the frame length.
        /// </summary>
        public readonly double SchedulerMs;
        public readonly double WorkMs;
        public readonly double SleepMs;

        /// <summary>
        /// GC time for the frame, held apart from the three phase times above and set only through
        /// the constructor's gcMs argument.
        /// </summary>
        public readonly double GcMs;

        /// <summary>
        /// Per-frame counts; like every field they are readonly, so once constructed a snapshot's
        /// values cannot change, and each copy of the struct carries all of them.
        /// </summary>
        public readonly long Invalidations;
        public readonly long Refreshes;
        public readonly long DrawNodeCtor;
        public readonly long DrawNodeAppl;
        public readonly long ScheduleInvk;
        public readonly long InputQueue;
        public readonly long PositionalIQ;
        /// <summary>
        /// CCL's three leading sources follow as source and count pairs. They are stored in
        /// argument order without sorting or null checks, so the 1-to-3 ranking holds only if the
        /// caller passed them ranked.
        /// </summary>
        public readonly long CCL;

        // Top-3 sources with their counts.
        public readonly string CclTop1Source;
        public readonly long CclTop1Count;
        public readonly string CclTop2Source;
        public readonly long CclTop2Count;
        public readonly string CclTop3Source;
        public readonly long CclTop3Count;
        /// <summary>
        /// The invalidation pairs follow the same rule as the CCL ones; when there are fewer than
        /// three sources, the caller decides what fills the remaining slots.
        /// </summary>
        public readonly string InvalTop1Source;
        public readonly long InvalTop1Count;
        public readonly string InvalTop2Source;
        public readonly long InvalTop2Count;
        public readonly string InvalTop3Source;
        public readonly long InvalTop3Count;

        // Veldrid stats.
        public readonly long VBufBinds, VBufOverflow, TextureBinds, FBORedraw;
        /// <summary>
        /// Rendering counts; several names share a declaration line, and each is assigned one to
        /// one from the matching constructor parameter.
        /// </summary>
        public readonly long DrawCalls, ShaderBinds, VerticesDraw;
        public readonly long VerticesUpl, UniformUpl, Pixels;

        // Batching stats.
        public readonly long BatchFlushes;
        /// <summary>
        /// Batching counts; TextureUploads and TextureUploadFlushes arrive as separate arguments,
        /// so the snapshot enforces no relation between them.
        /// </summary>
        public readonly long PipelineBinds, ResourceSetBinds, ResourceSetCreates;
        public readonly long TextureUploadFlushes, TextureUploads;

        // Deferred renderer and Veldrid timing stats.
        public readonly long DeferredEventProcessUs;
        /// <summary>
        /// These fourteen fields are set only by the longer constructor; a snapshot from the
        /// shorter one holds zero in each, and that cannot be told apart from a measured zero.
        /// </summary>
        public readonly long DeferredVertexWriteUs;
        public readonly long DeferredVertexCommitUs;
        public readonly long DeferredVertexDrawUs;
        public readonly long DeferredVertexMapCount;
        public readonly long DeferredVertexUnmapCount;
        public readonly long DeferredVertexBytes;
        public readonly long VeldridSwapBuffersUs;
        public readonly long VeldridTextureUploadUs;
        /// <summary>
        /// Despite sitting among the timing fields, this has no Us suffix; it is the tenth of the
        /// fourteen extra arguments, between the Veldrid texture-upload time and the vertex-set
        /// time, so argument order matters when calling.
        /// </summary>
        public readonly long PipelineCreates;
        public readonly long VeldridVertexSetUs;
        public readonly long VeldridVertexUpdateUs;
        public readonly long VeldridVertexDrawUs;
        public readonly long VeldridVertexBytes;

        /// <summary>
        /// Takes forty values in the order of the field declarations up to TextureUploads and
        /// assigns every field explicitly, giving the fourteen it has no argument for the value 0.
        /// </summary>
        public ThreadFramePerformanceSnapshot(double schedulerMs, double workMs, double sleepMs, double gcMs, long invalidations, long refreshes,
                                              long drawNodeCtor, long drawNodeAppl, long scheduleInvk,
                                              long inputQueue, long positionalIQ, long ccl,
                                              string cclTop1Source, long cclTop1Count,
                                              string cclTop2Source, long cclTop2Count,
                                              string cclTop3Source, long cclTop3Count,
                                              string invalTop1Source, long invalTop1Count,
                                              string invalTop2Source, long invalTop2Count,
                                              string invalTop3Source, long invalTop3Count,
                                              long vBufBinds, long vBufOverflow, long textureBinds, long fboRedraw,
                                              long drawCalls, long shaderBinds, long verticesDraw,
                                              long verticesUpl, long uniformUpl, long pixels,
                                              long batchFlushes, long pipelineBinds, long resourceSetBinds, long resourceSetCreates,
                                              long textureUploadFlushes, long textureUploads)
        {
            SchedulerMs = schedulerMs;
            WorkMs = workMs;
            SleepMs = sleepMs;
            GcMs = gcMs;
            Invalidations = invalidations;
            Refreshes = refreshes;
            DrawNodeCtor = drawNodeCtor;
            DrawNodeAppl = drawNodeAppl;
            ScheduleInvk = scheduleInvk;
            InputQueue = inputQueue;
            PositionalIQ = positionalIQ;
            CCL = ccl;
            // Top1 to Top3 map straight from the arguments; if a caller swaps two pairs, the
            // snapshot reports them swapped.
            CclTop1Source = cclTop1Source; CclTop1Count = cclTop1Count;
            CclTop2Source = cclTop2Source; CclTop2Count = cclTop2Count;
            CclTop3Source = cclTop3Source; CclTop3Count = cclTop3Count;
            InvalTop1Source = invalTop1Source; InvalTop1Count = invalTop1Count;
            InvalTop2Source = invalTop2Source; InvalTop2Count = invalTop2Count;
            InvalTop3Source = invalTop3Source; InvalTop3Count = invalTop3Count;
            VBufBinds = vBufBinds;
            VBufOverflow = vBufOverflow;
            TextureBinds = textureBinds;
            FBORedraw = fboRedraw;
            DrawCalls = drawCalls;
            ShaderBinds = shaderBinds;
            VerticesDraw = verticesDraw;
            VerticesUpl = verticesUpl;
            UniformUpl = uniformUpl;
            Pixels = pixels;
            BatchFlushes = batchFlushes;
            PipelineBinds = pipelineBinds;
            ResourceSetBinds = resourceSetBinds;
            ResourceSetCreates = resourceSetCreates;
            TextureUploadFlushes = textureUploadFlushes;
            TextureUploads = textureUploads;
            // The longer constructor relies on this zeroing: it runs this body first, then
            // overwrites these same fields with its own arguments.
            DeferredEventProcessUs = 0;
            DeferredVertexWriteUs = 0;
            DeferredVertexCommitUs = 0;
            DeferredVertexDrawUs = 0;
            DeferredVertexMapCount = 0;
            DeferredVertexUnmapCount = 0;
            DeferredVertexBytes = 0;
            VeldridSwapBuffersUs = 0;
            VeldridTextureUploadUs = 0;
            PipelineCreates = 0;
            VeldridVertexSetUs = 0;
            VeldridVertexUpdateUs = 0;
            VeldridVertexDrawUs = 0;
            VeldridVertexBytes = 0;
        }

        /// <summary>
        /// Takes the same forty values plus the fourteen deferred and Veldrid values, fifty-four in
        /// all. The this(...) call runs the shorter constructor first, which zeros the fourteen
        /// fields, and the body below then replaces each zero.
        /// </summary>
        public ThreadFramePerformanceSnapshot(double schedulerMs, double workMs, double sleepMs, double gcMs, long invalidations, long refreshes,
                                              long drawNodeCtor, long drawNodeAppl, long scheduleInvk,
                                              long inputQueue, long positionalIQ, long ccl,
                                              string cclTop1Source, long cclTop1Count,
                                              string cclTop2Source, long cclTop2Count,
                                              string cclTop3Source, long cclTop3Count,
                                              string invalTop1Source, long invalTop1Count,
                                              string invalTop2Source, long invalTop2Count,
                                              string invalTop3Source, long invalTop3Count,
                                              long vBufBinds, long vBufOverflow, long textureBinds, long fboRedraw,
                                              long drawCalls, long shaderBinds, long verticesDraw,
                                              long verticesUpl, long uniformUpl, long pixels,
                                              long batchFlushes, long pipelineBinds, long resourceSetBinds, long resourceSetCreates,
                                              long textureUploadFlushes, long textureUploads,
                                              long deferredEventProcessUs, long deferredVertexWriteUs, long deferredVertexCommitUs, long deferredVertexDrawUs,
                                              long deferredVertexMapCount, long deferredVertexUnmapCount, long deferredVertexBytes,
                                              long veldridSwapBuffersUs, long veldridTextureUploadUs, long pipelineCreates,
                                              long veldridVertexSetUs, long veldridVertexUpdateUs, long veldridVertexDrawUs, long veldridVertexBytes)
            : this(schedulerMs, workMs, sleepMs, gcMs, invalidations, refreshes,
                drawNodeCtor, drawNodeAppl, scheduleInvk,
                inputQueue, positionalIQ, ccl,
                cclTop1Source, cclTop1Count,
                cclTop2Source, cclTop2Count,
                cclTop3Source, cclTop3Count,
                invalTop1Source, invalTop1Count,
                invalTop2Source, invalTop2Count,
                invalTop3Source, invalTop3Count,
                vBufBinds, vBufOverflow, textureBinds, fboRedraw,
                drawCalls, shaderBinds, verticesDraw,
                verticesUpl, uniformUpl, pixels,
                batchFlushes, pipelineBinds, resourceSetBinds, resourceSetCreates,
                textureUploadFlushes, textureUploads)
        {
            // Each extended argument overwrites the zero set by the chained constructor; a field
            // left out here would stay 0 even when the caller passed a value for it.
            DeferredEventProcessUs = deferredEventProcessUs;
            DeferredVertexWriteUs = deferredVertexWriteUs;
            DeferredVertexCommitUs = deferredVertexCommitUs;
            DeferredVertexDrawUs = deferredVertexDrawUs;
            DeferredVertexMapCount = deferredVertexMapCount;
            DeferredVertexUnmapCount = deferredVertexUnmapCount;
            DeferredVertexBytes = deferredVertexBytes;
            VeldridSwapBuffersUs = veldridSwapBuffersUs;
            VeldridTextureUploadUs = veldridTextureUploadUs;
            PipelineCreates = pipelineCreates;
            VeldridVertexSetUs = veldridVertexSetUs;
            VeldridVertexUpdateUs = veldridVertexUpdateUs;
            VeldridVertexDrawUs = veldridVertexDrawUs;
            VeldridVertexBytes = veldridVertexBytes;
        }
    }
}
