/*
 * Holds process-wide switches for the deferred renderer as ints, read and written with Volatile so
 * a value set on one thread is seen by others. Mid-frame flushing and its percentage can be set
 * from environment variables when the class is first used; the other switches start off.
 */
using System;
using System.Threading;
using osu.Framework.Graphics.Colour;
using osu.Framework.Graphics.Performance;
using osu.Framework.Graphics.Rendering.Vertices;

namespace osu.Framework.Graphics.Rendering.Deferred
{
    public static class DeferredRendererPerformanceSettings
    {
        private static int coalesceVertexUploadEvents;
        private static int directVertexBufferWrites;
        private static int directUniformBufferWrites;
        private static int midFrameFlush;
        /// <summary>
        /// Default percentage, kept when the environment variable is missing, unparsable or outside
        /// 10 to 90.
        /// </summary>
        private static int midFrameFlushPercent = 70;

        static DeferredRendererPerformanceSettings()
        {
            // Enabled only when the variable is exactly "1"; any other value, or none, leaves it
            // off.
            MidFrameFlush = Environment.GetEnvironmentVariable("DRARAZO_DEFERRED_MIDFRAME_FLUSH") == "1";
            // For example, "50" sets 50, while "95" or "abc" leaves 70. The 10 to 90 range is
            // checked only here; the setter writes whatever value it is given.
            if (int.TryParse(Environment.GetEnvironmentVariable("DRARAZO_DEFERRED_MIDFRAME_FLUSH_PERCENT"), out int pct) && pct >= 10 && pct <= 90)
                MidFrameFlushPercent = pct;
        }

        public static bool MidFrameFlush
        {
            get => Volatile.Read(ref midFrameFlush) != 0;
            set => Volatile.Write(ref midFrameFlush, value ? 1 : 0);
        }

        public static int MidFrameFlushPercent
        {
            get => Volatile.Read(ref midFrameFlushPercent);
            set => Volatile.Write(ref midFrameFlushPercent, value);
        }

        public static bool CoalesceVertexUploadEvents
        {
            get => Volatile.Read(ref coalesceVertexUploadEvents) != 0;
            set => Volatile.Write(ref coalesceVertexUploadEvents, value ? 1 : 0);
        }

        public static bool DirectVertexBufferWrites
        {
            get => Volatile.Read(ref directVertexBufferWrites) != 0;
            set => Volatile.Write(ref directVertexBufferWrites, value ? 1 : 0);
        }

        public static bool DirectUniformBufferWrites
        {
            get => Volatile.Read(ref directUniformBufferWrites) != 0;
            set => Volatile.Write(ref directUniformBufferWrites, value ? 1 : 0);
        }
    }
}
