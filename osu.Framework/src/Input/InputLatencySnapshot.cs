/*
 * Holds one read of the input latency figures as an immutable value: three counts and six maximum
 * delays in milliseconds between the stages enqueue, collect, apply, draw-node publish and swap.
 */
namespace osu.Framework.Input
{
    /// <summary>
    /// Input latency counters and maxima gathered since the previous read, as InputLatencyTelemetry.ReadAndReset
    /// hands them out. The default value is an empty snapshot.
    /// </summary>
    public readonly struct InputLatencySnapshot
    {
        /// <summary>
        /// Inputs whose first collect was stamped, inputs applied, and swaps that moved past the
        /// last swapped input sequence.
        /// </summary>
        public readonly long CollectedEvents;
        public readonly long AppliedEvents;
        public readonly long SwappedInputFrames;

        /// <summary>
        /// Each maximum is the largest positive gap seen for its pair of stages; zero means no
        /// positive gap was recorded.
        /// </summary>
        public readonly double EnqueueToCollectMaxMs;
        public readonly double CollectToApplyMaxMs;
        public readonly double EnqueueToApplyMaxMs;
        public readonly double ApplyToPublishMaxMs;
        public readonly double PublishToSwapMaxMs;
        public readonly double EnqueueToSwapMaxMs;

        public InputLatencySnapshot(long collectedEvents, long appliedEvents, long swappedInputFrames,
                                    double enqueueToCollectMaxMs, double collectToApplyMaxMs, double enqueueToApplyMaxMs,
                                    double applyToPublishMaxMs, double publishToSwapMaxMs, double enqueueToSwapMaxMs)
        {
            CollectedEvents = collectedEvents;
            AppliedEvents = appliedEvents;
            SwappedInputFrames = swappedInputFrames;
            EnqueueToCollectMaxMs = enqueueToCollectMaxMs;
            CollectToApplyMaxMs = collectToApplyMaxMs;
            EnqueueToApplyMaxMs = enqueueToApplyMaxMs;
            ApplyToPublishMaxMs = applyToPublishMaxMs;
            PublishToSwapMaxMs = publishToSwapMaxMs;
            EnqueueToSwapMaxMs = enqueueToSwapMaxMs;
        }
    }
}
