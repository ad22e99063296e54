// Stand-in of the framework's frame statistics: counters that are added to and can be read.
using System.Threading;

namespace osu.Framework.Statistics
{
    public enum StatisticsCounterType
    {
        Pixels,
    }

    public static class FrameStatistics
    {
        private static readonly long[] counts = new long[1];

        public static void Add(StatisticsCounterType type, long amount)
        {
            Interlocked.Add(ref counts[(int)type], amount);
        }

        public static long Get(StatisticsCounterType type) => Interlocked.Read(ref counts[(int)type]);
    }
}
