/*
 * Holds one process-wide switch for caching pipeline lookups, stored as an int with Volatile reads
 * and writes; it starts off.
 */
using System.Threading;

namespace osu.Framework.Graphics.Veldrid
{
    public static class VeldridRendererPerformanceSettings
    {
        private static int cachePipelineLookups;

        public static bool CachePipelineLookups
        {
            get => Volatile.Read(ref cachePipelineLookups) != 0;
            set => Volatile.Write(ref cachePipelineLookups, value ? 1 : 0);
        }
    }
}
