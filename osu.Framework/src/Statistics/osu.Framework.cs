using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using osu.Framework.Graphics;
using osu.Framework.Input.StateChanges;

namespace osu.Framework.Statistics
{
	internal static class UpdateTreeDiagnostics
	{
		private struct Node
		{
			public Drawable Drawable;

			public long Start;

			public long Children;

			public Node(Drawable drawable, long start)
			{
				Drawable = drawable;
				Start = start;
				Children = 0L;
			}
		}

		private readonly record struct Sample(Drawable Drawable, long Total, long Own, int Depth);

		private sealed class TypeTotal
		{
			public int Count;

			public long Own;
		}

		private sealed class FrameState
		{
			public Node[] Stack = new Node[64];

			public int Depth;

			private long frameId;

			private Sample[] samples = new Sample[4096];

			private int sampleCount;

			private readonly Dictionary<Type, TypeTotal> types = new Dictionary<Type, TypeTotal>();

			private long summedOwn;

			private readonly Sample[] topOwn = new Sample[10];

			private int ownCount;

			private readonly Sample[] topTotal = new Sample[5];

			private int totalCount;

			public void Enter(Drawable drawable)
			{
				if (Depth == Stack.Length)
				{
					Array.Resize(ref Stack, Stack.Length * 2);
				}
				Stack[Depth++] = new Node(drawable, Stopwatch.GetTimestamp());
			}

			public void Exit()
			{
				long timestamp = Stopwatch.GetTimestamp();
				int depth;
				// Pops the innermost node; Exit must pair with an earlier Enter on the same state,
				// since an extra Exit drives the depth below zero and indexes the stack out of
				// range.
				Depth = (depth = Depth - 1);
				int num = depth;
				Node node = Stack[num];
				long num2 = timestamp - node.Start;
				// Own time is the node's span minus the time spent inside its measured children,
				// clamped at zero. Example: total 10 ticks with children 7 gives own 3.
				long num3 = Math.Max(0L, num2 - node.Children);
				if (num > 0)
				{
					// The whole span of this node, diagnostic overhead included, is charged to the
					// parent as child time, so the parent's own time leaves it out.
					Stack[num - 1].Children += num2;
				}
				// Clears the slot so the stack keeps no reference to a drawable that has been
				// popped.
				Stack[num] = default(Node);
				Add(node.Drawable, num2, num3, num);
			}

			public void Reset(long id)
			{
				frameId = id;
				Depth = 0;
				// Only the filled part of the sample buffer is cleared, which drops drawable
				// references from the last frame without touching the rest of the buffer.
				Array.Clear(samples, 0, sampleCount);
				Array.Clear(topOwn);
				Array.Clear(topTotal);
				sampleCount = 0;
				summedOwn = 0L;
			}

			public void Add(Drawable drawable, long total, long own, int depth)
			{
				if (sampleCount == samples.Length)
				{
					Array.Resize(ref samples, samples.Length * 2);
				}
				samples[sampleCount++] = new Sample(drawable, total, own, depth);
				summedOwn += own;
			}

			/// <summary>
			/// Keeps the largest values seen without sorting every sample; entries are unordered
			/// until the caller sorts them.
			/// </summary>
			private static void addTop(Sample[] destination, ref int count, Sample sample, long value, Func<Sample, long> metric)
			{
				if (count < destination.Length)
				{
					destination[count++] = sample;
					return;
				}
				// Once the buffer is full, the smallest entry by the metric is found and replaced
				// only when the new value is strictly larger, so ties keep the earlier sample.
				int num = 0;
				for (int i = 1; i < count; i++)
				{
					if (metric(destination[i]) < metric(destination[num]))
					{
						num = i;
					}
				}
				if (value > metric(destination[num]))
				{
					destination[num] = sample;
				}
			}

			public void Report(long ticks, string category)
			{
				double ms(long value)
				{
					return (double)value * 1000.0 / (double)Stopwatch.Frequency;
				}
				string text = ((category == "UPDATE_TREE") ? "tree_ms" : "mask_ms");
				osu.Framework.Logging.Logger.Log($"DRARAZO_SLOW_{category} frame={frameId} {text}={ms(ticks):F2} measured_own_ms={ms(summedOwn):F2} nodes={sampleCount} note=exclusive_excludes_descendant_calls_but_includes_diagnostic_overhead", osu.Framework.Logging.LoggingTarget.Performance, osu.Framework.Logging.LogLevel.Verbose, true);
				// Per-type totals and top lists are rebuilt from the samples on each report, so a
				// state reused across frames carries no stale figures.
				types.Clear();
				Array.Clear(topOwn);
				Array.Clear(topTotal);
				ownCount = (totalCount = 0);
				for (int i = 0; i < sampleCount; i++)
				{
					Sample sample = samples[i];
					Type type = sample.Drawable.GetType();
					if (!types.TryGetValue(type, out var value))
					{
						types.Add(type, value = new TypeTotal());
					}
					value.Count++;
					value.Own += sample.Own;
					addTop(topOwn, ref ownCount, sample, sample.Own, (Sample s) => s.Own);
					addTop(topTotal, ref totalCount, sample, sample.Total, (Sample s) => s.Total);
				}
				StringBuilder stringBuilder = new StringBuilder($"DRARAZO_{category}_TYPES frame={frameId} ");
				// Only the ten types with the most own time are logged, largest first.
				foreach (KeyValuePair<Type, TypeTotal> item in types.OrderByDescending<KeyValuePair<Type, TypeTotal>, long>((KeyValuePair<Type, TypeTotal> p) => p.Value.Own).Take(10))
				{
					stringBuilder.Append($"{item.Key.Name}:{ms(item.Value.Own):F2}ms/{item.Value.Count} ");
				}
				osu.Framework.Logging.Logger.Log(stringBuilder.ToString(), osu.Framework.Logging.LoggingTarget.Performance, osu.Framework.Logging.LogLevel.Verbose, true);
				reportSamples($"DRARAZO_{category}_OWN frame={frameId}", topOwn.Take(ownCount).OrderByDescending<Sample, long>((Sample s) => s.Own));
				reportSamples($"DRARAZO_{category}_SUBTREES frame={frameId}", topTotal.Take(totalCount).OrderByDescending<Sample, long>((Sample s) => s.Total));
			}

			private static void reportSamples(string label, IEnumerable<Sample> samples)
			{
				double ms(long ticks)
				{
					return (double)ticks * 1000.0 / (double)Stopwatch.Frequency;
				}
				StringBuilder stringBuilder = new StringBuilder(label);
				foreach (Sample sample in samples)
				{
					Drawable drawable = sample.Drawable;
					string typeName = drawable.GetType().Name;
					string name = (drawable.Name ?? string.Empty);
					// Names are cut to 48 characters, and spaces and line breaks become
					// underscores, so each entry stays one bracketed token on a single log line.
					if (name.Length > 48)
					{
						name = name.Substring(0, 48);
					}
					name = name.Replace(' ', '_').Replace('\n', '_').Replace('\r', '_');
					string parentName = (drawable.Parent?.GetType().Name ?? "-");
					// A drawable with no name is shown by its type alone, without a colon.
					string suffix = (name.Length > 0) ? (":" + name) : string.Empty;
					stringBuilder.Append($" [{typeName}{suffix}<-{parentName} depth={sample.Depth} own={ms(sample.Own):F2}ms total={ms(sample.Total):F2}ms]");
				}
				osu.Framework.Logging.Logger.Log(stringBuilder.ToString(), osu.Framework.Logging.LoggingTarget.Performance, osu.Framework.Logging.LogLevel.Verbose, true);
			}
		}

		public static volatile bool Enabled;

		private const double slow_frame_ms = 50.0;

		/// <summary>
		/// Each thread keeps its own frame state, so nesting on one thread never mixes with another
		/// thread's stack.
		/// </summary>
		[ThreadStatic]
		private static FrameState? current;

		[ThreadStatic]
		private static FrameState? currentMasking;

		/// <summary>
		/// Masking frames reuse the current update frame number instead of incrementing it, so the
		/// two reports can be matched up; it is raised only in BeginFrame.
		/// </summary>
		private static long nextFrame;

		/// <summary>
		/// True while a root entered by BeginFrame has not been closed by EndFrame on this thread.
		/// </summary>
		public static bool IsFrameActive => current?.Depth > 0;

		public static bool IsMaskingFrameActive => currentMasking?.Depth > 0;

		public static void BeginMaskingFrame(Drawable root)
		{
			(currentMasking ?? (currentMasking = new FrameState())).Reset(nextFrame);
			currentMasking.Enter(root);
		}

		public static void EnterMaskingNode(Drawable drawable)
		{
			// Assumes BeginMaskingFrame has already run on this thread; otherwise the state is
			// null.
			currentMasking!.Enter(drawable);
		}

		public static void ExitMaskingNode()
		{
			currentMasking!.Exit();
		}

		/// <summary>
		/// Closes the root entered by BeginMaskingFrame; nested Enter and Exit calls have to be
		/// balanced before this.
		/// </summary>
		public static void EndMaskingFrame()
		{
			ExitMaskingNode();
		}

		public static void ReportMaskingFrame(long maskingTicks)
		{
			// Masking frames are reported from 30 ms, below the 50 ms update threshold.
			if ((double)maskingTicks * 1000.0 / (double)Stopwatch.Frequency >= 30.0)
			{
				currentMasking!.Report(maskingTicks, "MASKING");
			}
		}

		public static void BeginFrame(Drawable root)
		{
			(current ?? (current = new FrameState())).Reset(++nextFrame);
			current.Enter(root);
		}

		public static void EnterNode(Drawable drawable)
		{
			current!.Enter(drawable);
		}

		public static void ExitNode()
		{
			current!.Exit();
		}

		public static void EndFrame()
		{
			ExitNode();
		}

		public static void ReportFrame(long treeTicks)
		{
			// Frames shorter than 50 ms are not reported; the samples are simply overwritten by
			// the next Reset.
			if ((double)treeTicks * 1000.0 / (double)Stopwatch.Frequency >= 50.0)
			{
				current!.Report(treeTicks, "UPDATE_TREE");
			}
		}
	}
}
namespace osu.Framework.IO.Stores
{
	/// <summary>
	/// Size-limited least-recently-used store of raw glyph pages. The list runs from least to most
	/// recently used, and the dictionary maps each key to its list node so a touch costs constant
	/// time.
	/// </summary>
	internal sealed class RawGlyphPageCache
	{
		internal static readonly RawGlyphPageCache Shared = new RawGlyphPageCache(32 * 1024 * 1024);

		private readonly int maximumBytes;

		private readonly object sync = new object();

		private readonly Dictionary<string, LinkedListNode<(string Key, byte[] Pixels)>> pages = new Dictionary<string, LinkedListNode<(string, byte[])>>();

		private readonly LinkedList<(string Key, byte[] Pixels)> order = new LinkedList<(string, byte[])>();

		private int cachedBytes;

		internal int CachedBytes
		{
			get
			{
				lock (sync)
				{
					return cachedBytes;
				}
			}
		}

		internal RawGlyphPageCache(int maximumBytes)
		{
			this.maximumBytes = maximumBytes;
		}

		/// <summary>
		/// Empty pages and pages larger than the whole budget are refused, which keeps the eviction
		/// loop in Add from running out of entries.
		/// </summary>
		internal bool CanCache(int length)
		{
			if (length > 0)
			{
				return length <= maximumBytes;
			}
			return false;
		}

		internal byte[]? Get(string key)
		{
			lock (sync)
			{
				if (!pages.TryGetValue(key, out var value))
				{
					return null;
				}
				order.Remove(value);
				order.AddLast(value);
				return value.Value.Pixels;
			}
		}

		internal byte[] Add(string key, byte[] pixels)
		{
			if (!CanCache(pixels.Length))
			{
				throw new ArgumentOutOfRangeException("pixels");
			}
			lock (sync)
			{
				// A key already cached keeps its first array; the array passed in is dropped and
				// the cached one returned, so callers should use the return value.
				if (pages.TryGetValue(key, out var value))
				{
					order.Remove(value);
					order.AddLast(value);
					return value.Value.Pixels;
				}
				// Written as a subtraction so it cannot overflow near the limit; evicts from the
				// least recently used end until the new page fits.
				while (cachedBytes > maximumBytes - pixels.Length)
				{
					var first = order.First!;
					cachedBytes -= first.Value.Pixels.Length;
					pages.Remove(first.Value.Key);
					order.RemoveFirst();
				}
				pages.Add(key, order.AddLast((key, pixels)));
				cachedBytes += pixels.Length;
				return pixels;
			}
		}
	}
}
namespace osu.Framework.Input
{
	public static class InputLatencyTelemetry
	{
		/// <summary>
		/// Read on every stamp from many threads; the volatile read makes sure a disable in
		/// BeginCapture or EndCapture is seen.
		/// </summary>
		public static bool Enabled => Volatile.Read(in enabled) != 0;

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

		private static readonly ConditionalWeakTable<IInput, InputTiming> inputTimings = new ConditionalWeakTable<IInput, InputTiming>();

		private static readonly ConditionalWeakTable<DrawNode, DrawFrameTiming> drawFrameTimings = new ConditionalWeakTable<DrawNode, DrawFrameTiming>();

		private static readonly ConcurrentBag<InputTiming> inputTimingPool = new ConcurrentBag<InputTiming>();

		private static int enabled;

		private static int generation;

		private static long nextSequence;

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

		public static void BeginCapture()
		{
			// Stamping is disabled while counters reset, and the generation bump makes entries
			// stamped earlier be ignored afterwards.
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
			if (!Enabled)
			{
				return default(InputLatencySnapshot);
			}
			// Every counter is swapped to zero atomically by itself, so stamps arriving during the
			// call land in this snapshot or the next one and are never lost.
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

		/// <summary>
		/// Has no Enabled check of its own, so discards still go through the checks in
		/// recordDiscarded.
		/// </summary>
		internal static void RecordDiscarded(IInput input)
		{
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
		/// These overloads take a timestamp from the caller; the Enabled check still runs inside
		/// the private methods.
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
			// Timing objects are pooled so enqueues make no new allocations once the pool has
			// warmed up.
			if (!inputTimingPool.TryTake(out var result))
			{
				result = new InputTiming();
			}
			result.Reset(Volatile.Read(in generation), timestamp);
			lock (inputTimings)
			{
				// Remove before Add because ConditionalWeakTable.Add throws on an existing key;
				// re-enqueuing the same input restarts its timing.
				inputTimings.Remove(input);
				inputTimings.Add(input, result);
			}
		}

		private static void recordCollected(IInput input, long timestamp)
		{
			if (!Enabled || !inputTimings.TryGetValue(input, out var value) || value.Generation != Volatile.Read(in generation))
			{
				return;
			}
			// Only the first collection of an input is counted; a zero timestamp means it has not
			// been collected yet.
			if (Interlocked.CompareExchange(ref value.CollectedAt, timestamp, 0L) == 0)
			{
				Interlocked.Increment(ref collectedEventCount);
				updateMaximum(ref enqueueToCollectTicksMax, timestamp - value.EnqueuedAt);
			}
		}

		private static void recordApplied(IInput input, long timestamp)
		{
			if (!Enabled || !inputTimings.TryGetValue(input, out var value) || value.Generation != Volatile.Read(in generation))
			{
				return;
			}
			lock (inputTimings)
			{
				// Removing under the lock lets only one caller finish an input, so an input is
				// never counted or returned to the pool twice.
				if (!inputTimings.Remove(input))
				{
					return;
				}
			}
			Interlocked.Increment(ref appliedEventCount);
			updateMaximum(ref enqueueToApplyTicksMax, timestamp - value.EnqueuedAt);
			if (value.CollectedAt != 0)
			{
				updateMaximum(ref collectToApplyTicksMax, timestamp - value.CollectedAt);
			}
			latestAppliedEnqueuedAt = value.EnqueuedAt;
			latestAppliedAt = timestamp;
			// Each applied input gets a sequence number, so later publish and swap stages count
			// every input frame once.
			latestAppliedSequence = Interlocked.Increment(ref nextSequence);
			inputTimingPool.Add(value);
		}

		private static void recordDiscarded(IInput input)
		{
			if (!Enabled || !inputTimings.TryGetValue(input, out var value))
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
			inputTimingPool.Add(value);
		}

		private static void recordDrawNodePublished(DrawNode drawNode, long timestamp)
		{
			if (!Enabled)
			{
				return;
			}
			long num = latestAppliedSequence;
			// Zero means nothing has been applied since the last reset, so there is nothing to tie
			// this draw node to.
			if (num == 0L)
			{
				return;
			}
			DrawFrameTiming drawFrameTiming;
			lock (drawFrameTimings)
			{
				drawFrameTiming = drawFrameTimings.GetValue(drawNode, (DrawNode _) => new DrawFrameTiming());
				drawFrameTiming.Reset(Volatile.Read(in generation), num, latestAppliedEnqueuedAt, latestAppliedAt, timestamp);
			}
			// The publish latency is recorded only the first time a sequence is published, not
			// again for later draw nodes carrying the same sequence.
			if (tryAdvanceSequence(ref lastPublishedSequence, num))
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
				if (!drawFrameTimings.TryGetValue(drawNode, out var value) || value.Generation != Volatile.Read(in generation))
				{
					return;
				}
				sequence = value.Sequence;
				enqueuedAt = value.EnqueuedAt;
				publishedAt = value.PublishedAt;
			}
			// Swaps of an older or already swapped sequence are skipped, so each input frame
			// counts once.
			if (!tryAdvanceSequence(ref lastSwappedSequence, sequence))
			{
				return;
			}
			Interlocked.Increment(ref swappedInputFrameCount);
			updateMaximum(ref publishToSwapTicksMax, timestamp - publishedAt);
			updateMaximum(ref enqueueToSwapTicksMax, timestamp - enqueuedAt);
		}

		/// <summary>
		/// Moves the value forward only, and only when the sequence is newer; returns true only for
		/// the caller whose swap succeeded.
		/// </summary>
		private static bool tryAdvanceSequence(ref long target, long sequence)
		{
			long num = Volatile.Read(in target);
			while (sequence > num)
			{
				long num2 = Interlocked.CompareExchange(ref target, sequence, num);
				if (num2 == num)
				{
					return true;
				}
				num = num2;
			}
			return false;
		}

		private static void updateMaximum(ref long target, long value)
		{
			// Values of zero or below are ignored, so a clock that runs backwards or equal
			// timestamps never sets a maximum.
			if (value <= 0)
			{
				return;
			}
			long num = Volatile.Read(in target);
			while (value > num)
			{
				long num2 = Interlocked.CompareExchange(ref target, value, num);
				if (num2 == num)
				{
					break;
				}
				num = num2;
			}
		}

		private static double toMilliseconds(long ticks)
		{
			return (double)ticks * 1000.0 / (double)Stopwatch.Frequency;
		}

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
