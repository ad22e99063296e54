/*
 * Measures how long inputs take from enqueue through collect to apply, and then from the draw node
 * published after the latest applied input to its swap. Per-input timings live in a weak table
 * keyed by the input and are pooled for reuse; per-draw-node timings live in a second weak table.
 * Applying an input gives it a sequence number, publishing copies the latest applied sequence and
 * times onto the draw node, and a swap counts only when that sequence is newer than the last
 * swapped one. A generation number, bumped whenever capture starts or ends, makes collect, apply
 * and swap ignore stamps from an earlier capture. Counters and maxima are updated with Interlocked
 * operations and drained by ReadAndReset.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using osu.Framework.Graphics;
using osu.Framework.Input.StateChanges;

namespace osu.Framework.Input
{
	public static class InputLatencyTelemetry
	{
		public static bool Enabled => Volatile.Read(in enabled) != 0;

		/// <summary>
		/// CollectedAt stays zero until the first collect, which is how a repeated collect is
		/// recognised.
		/// </summary>
		private sealed class InputTiming
		{
			public int Generation;

			public long EnqueuedAt;

			public long CollectedAt;

			public void Reset(int generation, long enqueuedAt)
			{
				Generation = generation;
				EnqueuedAt = enqueuedAt;
				CollectedAt = 0L;
			}
		}

		/// <summary>
		/// Copy of the latest applied input's sequence and times, taken when a draw node is
		/// published and read back when that node's swap completes.
		/// </summary>
		private sealed class DrawFrameTiming
		{
			public int Generation;

			public long Sequence;

			public long EnqueuedAt;

			public long AppliedAt;

			public long PublishedAt;

			public void Reset(int generation, long sequence, long enqueuedAt, long appliedAt, long publishedAt)
			{
				Generation = generation;
				Sequence = sequence;
				EnqueuedAt = enqueuedAt;
				AppliedAt = appliedAt;
				PublishedAt = publishedAt;
			}
		}

		/// <summary>
		/// Weak keys let an input or draw node that is dropped without being applied or discarded
		/// be collected together with its timing; writes are serialised by locking the table
		/// itself.
		/// </summary>
		private static readonly ConditionalWeakTable<IInput, InputTiming> inputTimings = new ConditionalWeakTable<IInput, InputTiming>();

		private static readonly ConditionalWeakTable<DrawNode, DrawFrameTiming> drawFrameTimings = new ConditionalWeakTable<DrawNode, DrawFrameTiming>();

		private static readonly ConcurrentBag<InputTiming> inputTimingPool = new ConcurrentBag<InputTiming>();

		private static int enabled;

		private static int generation;

		private static long nextSequence;

		/// <summary>
		/// Zero means no input has been applied since the last reset, and publish then stamps
		/// nothing.
		/// </summary>
		private static long latestAppliedSequence;

		private static long latestAppliedEnqueuedAt;

		private static long latestAppliedAt;

		private static long lastPublishedSequence;

		private static long lastSwappedSequence;

		private static long collectedEventCount;

		private static long appliedEventCount;

		private static long swappedInputFrameCount;

		private static long enqueueToCollectTicksMax;

		private static long collectToApplyTicksMax;

		private static long enqueueToApplyTicksMax;

		private static long applyToPublishTicksMax;

		private static long publishToSwapTicksMax;

		private static long enqueueToSwapTicksMax;

		/// <summary>
		/// Stamping is switched off while the generation is bumped and the counters are cleared,
		/// then switched back on.
		/// </summary>
		public static void BeginCapture()
		{
			Volatile.Write(ref enabled, 0);
			Interlocked.Increment(ref generation);
			resetState();
			Volatile.Write(ref enabled, 1);
		}

		/// <summary>Stops stamping and returns timing data to an idle baseline.</summary>
		public static void EndCapture()
		{
			Volatile.Write(ref enabled, 0);
			Interlocked.Increment(ref generation);
			resetState();
		}

		public static InputLatencySnapshot ReadAndReset()
		{
			// When capture is off, this returns the all-zero default and clears nothing.
			if (!Enabled)
			{
				return default(InputLatencySnapshot);
			}
			// Each counter is read and zeroed in one atomic exchange, so no recorded value is lost
			// between reads, though the fields are exchanged one at a time rather than as a group.
			return new InputLatencySnapshot(Interlocked.Exchange(ref collectedEventCount, 0L), Interlocked.Exchange(ref appliedEventCount, 0L), Interlocked.Exchange(ref swappedInputFrameCount, 0L), toMilliseconds(Interlocked.Exchange(ref enqueueToCollectTicksMax, 0L)), toMilliseconds(Interlocked.Exchange(ref collectToApplyTicksMax, 0L)), toMilliseconds(Interlocked.Exchange(ref enqueueToApplyTicksMax, 0L)), toMilliseconds(Interlocked.Exchange(ref applyToPublishTicksMax, 0L)), toMilliseconds(Interlocked.Exchange(ref publishToSwapTicksMax, 0L)), toMilliseconds(Interlocked.Exchange(ref enqueueToSwapTicksMax, 0L)));
		}

		internal static void RecordEnqueued(IInput input)
		{
			if (Enabled)
			{
				recordEnqueued(input, Stopwatch.GetTimestamp());
			}
		}

		internal static void RecordCollected(IInput input)
		{
			if (Enabled)
			{
				recordCollected(input, Stopwatch.GetTimestamp());
			}
		}

		internal static void RecordApplied(IInput input)
		{
			if (Enabled)
			{
				recordApplied(input, Stopwatch.GetTimestamp());
			}
		}

		internal static void RecordDiscarded(IInput input)
		{
			// This is the only public entry point without an Enabled check of its own;
			// recordDiscarded makes that check.
			recordDiscarded(input);
		}

		internal static void RecordDrawNodePublished(DrawNode drawNode)
		{
			if (Enabled)
			{
				recordDrawNodePublished(drawNode, Stopwatch.GetTimestamp());
			}
		}

		internal static void RecordSwapCompleted(DrawNode drawNode)
		{
			if (Enabled)
			{
				recordSwapCompleted(drawNode, Stopwatch.GetTimestamp());
			}
		}

		/// <summary>
		/// These overloads take a caller-supplied Stopwatch timestamp; the private methods still
		/// return early while capture is off.
		/// </summary>
		internal static void RecordEnqueued(IInput input, long timestamp)
		{
			recordEnqueued(input, timestamp);
		}

		internal static void RecordCollected(IInput input, long timestamp)
		{
			recordCollected(input, timestamp);
		}

		internal static void RecordApplied(IInput input, long timestamp)
		{
			recordApplied(input, timestamp);
		}

		internal static void RecordDrawNodePublished(DrawNode drawNode, long timestamp)
		{
			recordDrawNodePublished(drawNode, timestamp);
		}

		internal static void RecordSwapCompleted(DrawNode drawNode, long timestamp)
		{
			recordSwapCompleted(drawNode, timestamp);
		}

		private static void recordEnqueued(IInput input, long timestamp)
		{
			if (!Enabled)
			{
				return;
			}
			if (!inputTimingPool.TryTake(out var timing))
			{
				timing = new InputTiming();
			}
			timing.Reset(Volatile.Read(in generation), timestamp);
			lock (inputTimings)
			{
				// Remove before Add replaces any earlier timing for the same input, so enqueueing
				// it again restarts its clock; ConditionalWeakTable.Add throws on an existing key.
				inputTimings.Remove(input);
				inputTimings.Add(input, timing);
			}
		}

		private static void recordCollected(IInput input, long timestamp)
		{
			if (!Enabled || !inputTimings.TryGetValue(input, out var timing) || timing.Generation != Volatile.Read(in generation))
			{
				return;
			}
			// Only the first collect counts, because the compare-exchange stores a value only
			// while CollectedAt is zero.
			if (Interlocked.CompareExchange(ref timing.CollectedAt, timestamp, 0L) == 0)
			{
				Interlocked.Increment(ref collectedEventCount);
				updateMaximum(ref enqueueToCollectTicksMax, timestamp - timing.EnqueuedAt);
			}
		}

		private static void recordApplied(IInput input, long timestamp)
		{
			if (!Enabled || !inputTimings.TryGetValue(input, out var timing) || timing.Generation != Volatile.Read(in generation))
			{
				return;
			}
			// Removing under the lock decides which competing apply or discard call owns the
			// timing; only that call goes on to count it and return it to the pool.
			lock (inputTimings)
			{
				if (!inputTimings.Remove(input))
				{
					return;
				}
			}
			Interlocked.Increment(ref appliedEventCount);
			updateMaximum(ref enqueueToApplyTicksMax, timestamp - timing.EnqueuedAt);
			// Collect-to-apply is measured only when a collect was stamped; enqueue-to-apply is
			// measured either way.
			if (timing.CollectedAt != 0)
			{
				updateMaximum(ref collectToApplyTicksMax, timestamp - timing.CollectedAt);
			}
			latestAppliedEnqueuedAt = timing.EnqueuedAt;
			latestAppliedAt = timestamp;
			// Because of the pre-increment, sequences start at 1, keeping zero free to mean none;
			// nextSequence is not cleared by resetState.
			latestAppliedSequence = Interlocked.Increment(ref nextSequence);
			// The timing returns to the pool only after its values have been read, and the next
			// enqueue that takes it resets it.
			inputTimingPool.Add(timing);
		}

		private static void recordDiscarded(IInput input)
		{
			if (!Enabled || !inputTimings.TryGetValue(input, out var timing))
			{
				return;
			}
			lock (inputTimings)
			{
				if (!inputTimings.Remove(input))
				{
					return;
				}
			}
			inputTimingPool.Add(timing);
		}

		private static void recordDrawNodePublished(DrawNode drawNode, long timestamp)
		{
			if (!Enabled)
			{
				return;
			}
			// Each publish after an apply is stamped with the latest applied input, even if that
			// input was already stamped on an earlier draw node.
			long sequence = latestAppliedSequence;
			if (sequence == 0L)
			{
				return;
			}
			DrawFrameTiming drawFrameTiming;
			lock (drawFrameTimings)
			{
				// GetValue reuses the node's existing timing and Reset overwrites it, so each draw
				// node keeps only its latest publish.
				drawFrameTiming = drawFrameTimings.GetValue(drawNode, _ => new DrawFrameTiming());
				drawFrameTiming.Reset(Volatile.Read(in generation), sequence, latestAppliedEnqueuedAt, latestAppliedAt, timestamp);
			}
			// Apply-to-publish is measured once per sequence: with lastPublishedSequence at 4, the
			// first publish for 5 counts and a second publish for 5 does not.
			if (tryAdvanceSequence(ref lastPublishedSequence, sequence))
			{
				updateMaximum(ref applyToPublishTicksMax, timestamp - drawFrameTiming.AppliedAt);
			}
		}

		private static void recordSwapCompleted(DrawNode drawNode, long timestamp)
		{
			if (!Enabled)
			{
				return;
			}
			long sequence;
			long enqueuedAt;
			long publishedAt;
			lock (drawFrameTimings)
			{
				if (!drawFrameTimings.TryGetValue(drawNode, out var timing) || timing.Generation != Volatile.Read(in generation))
				{
					return;
				}
				sequence = timing.Sequence;
				enqueuedAt = timing.EnqueuedAt;
				publishedAt = timing.PublishedAt;
			}
			// A swap also counts once per sequence, and only if it is newer than the last one
			// swapped, so swapping an older node after a newer one is skipped.
			if (!tryAdvanceSequence(ref lastSwappedSequence, sequence))
			{
				return;
			}
			Interlocked.Increment(ref swappedInputFrameCount);
			updateMaximum(ref publishToSwapTicksMax, timestamp - publishedAt);
			updateMaximum(ref enqueueToSwapTicksMax, timestamp - enqueuedAt);
		}

		/// <summary>
		/// Raises target to sequence atomically and returns true only to the call that raised it,
		/// or false if target was already equal or higher; a lost compare-exchange retries against
		/// the value it observed.
		/// </summary>
		private static bool tryAdvanceSequence(ref long target, long sequence)
		{
			long current = Volatile.Read(in target);
			while (sequence > current)
			{
				long observed = Interlocked.CompareExchange(ref target, sequence, current);
				if (observed == current)
				{
					return true;
				}
				current = observed;
			}
			return false;
		}

		/// <summary>
		/// Lock-free running maximum that drops gaps of zero or less.
		/// </summary>
		private static void updateMaximum(ref long target, long value)
		{
			if (value <= 0)
			{
				return;
			}
			long current = Volatile.Read(in target);
			while (value > current)
			{
				long observed = Interlocked.CompareExchange(ref target, value, current);
				if (observed == current)
				{
					break;
				}
				current = observed;
			}
		}

		private static double toMilliseconds(long ticks)
		{
			// For example, 30,000 ticks at a frequency of 10,000,000 per second gives 3.0 ms.
			return ticks * 1000.0 / Stopwatch.Frequency;
		}

		/// <summary>
		/// This clears the sequence marks and counters but does not touch the weak tables or the
		/// pool; leftover entries are skipped by the generation checks.
		/// </summary>
		private static void resetState()
		{
			latestAppliedSequence = 0L;
			latestAppliedEnqueuedAt = 0L;
			latestAppliedAt = 0L;
			lastPublishedSequence = 0L;
			lastSwappedSequence = 0L;
			Interlocked.Exchange(ref collectedEventCount, 0L);
			Interlocked.Exchange(ref appliedEventCount, 0L);
			Interlocked.Exchange(ref swappedInputFrameCount, 0L);
			Interlocked.Exchange(ref enqueueToCollectTicksMax, 0L);
			Interlocked.Exchange(ref collectToApplyTicksMax, 0L);
			Interlocked.Exchange(ref enqueueToApplyTicksMax, 0L);
			Interlocked.Exchange(ref applyToPublishTicksMax, 0L);
			Interlocked.Exchange(ref publishToSwapTicksMax, 0L);
			Interlocked.Exchange(ref enqueueToSwapTicksMax, 0L);
		}
	}
}
