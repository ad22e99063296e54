/*
 * Holds process-wide graphics switches as ints, read and written with Volatile so a value set on
 * one thread is seen by others. Child-lifetime caching starts off. Atlas region reuse starts on
 * only when its environment variable is exactly "1".
 */
using System;
using System.Threading;

namespace osu.Framework.Graphics.Performance
{
    public static class GraphicsPerformanceSettings
    {
        private static int cacheStaticChildLifetimes;
        private static int atlasRegionReuse;

        static GraphicsPerformanceSettings()
        {
            AtlasRegionReuse = Environment.GetEnvironmentVariable("DRARAZO_ATLAS_REGION_ALLOCATOR") == "1";
        }

        public static bool CacheStaticChildLifetimes
        {
            get => Volatile.Read(ref cacheStaticChildLifetimes) != 0;
            set => Volatile.Write(ref cacheStaticChildLifetimes, value ? 1 : 0);
        }

        public static bool AtlasRegionReuse
        {
            get => Volatile.Read(ref atlasRegionReuse) != 0;
            set => Volatile.Write(ref atlasRegionReuse, value ? 1 : 0);
        }
    }
}
