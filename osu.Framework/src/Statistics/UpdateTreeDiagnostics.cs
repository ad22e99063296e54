/*
 * Times the update of a drawable tree frame by frame and, when a frame is slow, logs where the
 * time went. Callers pair BeginFrame with EndFrame and each EnterNode with ExitNode in nesting
 * order. Each thread keeps its own FrameState, whose stack records when each node started and how
 * much time its children used, so every exit yields that node's total and own time. ReportFrame
 * logs only at 50 ms or more, summing own time by type and listing the ten nodes with the most own
 * time and the five with the most total time. Masking passes use a second per-thread state with
 * the same calls and a 30 ms threshold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using osu.Framework.Graphics;
using osu.Framework.Logging;

namespace osu.Framework.Statistics
{
	internal static class UpdateTreeDiagnostics
	{
		/// <summary>
		/// Children holds the summed totals of the child nodes that have already exited, and Exit
		/// subtracts it to get own time.
		/// </summary>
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
					// Doubling the stack lets nesting run deeper than 64 levels.
					Array.Resize(ref Stack, Stack.Length * 2);
				}
				Stack[Depth++] = new Node(drawable, Stopwatch.GetTimestamp());
			}

			public void Exit()
			{
				long timestamp = Stopwatch.GetTimestamp();
				int depth = --Depth;
				Node node = Stack[depth];
				long total = timestamp - node.Start;
				// For example, a node open for 10 ticks whose children took 7 in total has an own
				// time of 3; Math.Max keeps own time from going below zero.
				long own = Math.Max(0L, total - node.Children);
				if (depth > 0)
				{
					// The parent is charged the child's whole total, which already includes the
					// grandchildren, so each level's own time excludes everything beneath it.
					Stack[depth - 1].Children += total;
				}
				// Clearing the slot drops the stack's reference to the drawable once it has
				// exited.
				Stack[depth] = default(Node);
				Add(node.Drawable, total, own, depth);
			}

			public void Reset(long id)
			{
				frameId = id;
				Depth = 0;
				// Only the used sample slots are cleared, which releases the drawables of the
				// previous frame.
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
			/// Keeps the largest values in a fixed array by filling free slots first and then
			/// replacing the smallest if the new value beats it; in a full array holding 5, 2 and
			/// 8, a 4 replaces the 2.
			/// </summary>
			private static void addTop(Sample[] destination, ref int count, Sample sample, long value, Func<Sample, long> metric)
			{
				if (count < destination.Length)
				{
					destination[count++] = sample;
					return;
				}
				int smallest = 0;
				for (int i = 1; i < count; i++)
				{
					if (metric(destination[i]) < metric(destination[smallest]))
					{
						smallest = i;
					}
				}
				if (value > metric(destination[smallest]))
				{
					destination[smallest] = sample;
				}
			}

			public void Report(long ticks, string category)
			{
				double ms(long value)
				{
					return value * 1000.0 / Stopwatch.Frequency;
				}
				// Any category other than UPDATE_TREE is labelled mask_ms.
				string timeLabel = category == "UPDATE_TREE" ? "tree_ms" : "mask_ms";
				Logger.Log($"DRARAZO_SLOW_{category} frame={frameId} {timeLabel}={ms(ticks):F2} measured_own_ms={ms(summedOwn):F2} nodes={sampleCount} note=exclusive_excludes_descendant_calls_but_includes_diagnostic_overhead", LoggingTarget.Performance, LogLevel.Verbose, true);
				types.Clear();
				Array.Clear(topOwn);
				Array.Clear(topTotal);
				ownCount = totalCount = 0;
				// Per-type totals and both top lists are rebuilt from the stored samples on every
				// report.
				for (int i = 0; i < sampleCount; i++)
				{
					Sample sample = samples[i];
					Type type = sample.Drawable.GetType();
					if (!types.TryGetValue(type, out var typeTotal))
					{
						types.Add(type, typeTotal = new TypeTotal());
					}
					typeTotal.Count++;
					typeTotal.Own += sample.Own;
					addTop(topOwn, ref ownCount, sample, sample.Own, s => s.Own);
					addTop(topTotal, ref totalCount, sample, sample.Total, s => s.Total);
				}
				StringBuilder stringBuilder = new StringBuilder($"DRARAZO_{category}_TYPES frame={frameId} ");
				foreach (KeyValuePair<Type, TypeTotal> item in types.OrderByDescending(p => p.Value.Own).Take(10))
				{
					stringBuilder.Append($"{item.Key.Name}:{ms(item.Value.Own):F2}ms/{item.Value.Count} ");
				}
				Logger.Log(stringBuilder.ToString(), LoggingTarget.Performance, LogLevel.Verbose, true);
				// Take(count) drops unfilled slots before sorting, so a frame with fewer nodes
				// than slots reports only the nodes it has.
				reportSamples($"DRARAZO_{category}_OWN frame={frameId}", topOwn.Take(ownCount).OrderByDescending(s => s.Own));
				reportSamples($"DRARAZO_{category}_SUBTREES frame={frameId}", topTotal.Take(totalCount).OrderByDescending(s => s.Total));
			}

			private static void reportSamples(string label, IEnumerable<Sample> samples)
			{
				double ms(long ticks)
				{
					return ticks * 1000.0 / Stopwatch.Frequency;
				}
				StringBuilder stringBuilder = new StringBuilder(label);
				foreach (Sample sample in samples)
				{
					Drawable drawable = sample.Drawable;
					string typeName = drawable.GetType().Name;
					// Names are cut to 48 characters, and spaces and line breaks become
					// underscores, so each entry stays one token in a single log line.
					string name = drawable.Name ?? string.Empty;
					if (name.Length > 48)
					{
						name = name.Substring(0, 48);
					}
					name = name.Replace(' ', '_').Replace('\n', '_').Replace('\r', '_');
					string parentName = drawable.Parent?.GetType().Name ?? "-";
					string suffix = name.Length > 0 ? ":" + name : string.Empty;
					stringBuilder.Append($" [{typeName}{suffix}<-{parentName} depth={sample.Depth} own={ms(sample.Own):F2}ms total={ms(sample.Total):F2}ms]");
				}
				Logger.Log(stringBuilder.ToString(), LoggingTarget.Performance, LogLevel.Verbose, true);
			}
		}

		public static volatile bool Enabled;

		private const double slow_frame_ms = 50.0;

		[ThreadStatic]
		private static FrameState? current;

		[ThreadStatic]
		private static FrameState? currentMasking;

		private static long nextFrame;

		public static bool IsFrameActive => current?.Depth > 0;

		public static bool IsMaskingFrameActive => currentMasking?.Depth > 0;

		public static void BeginMaskingFrame(Drawable root)
		{
			(currentMasking ??= new FrameState()).Reset(nextFrame);
			currentMasking.Enter(root);
		}

		public static void EnterMaskingNode(Drawable drawable)
		{
			currentMasking!.Enter(drawable);
		}

		public static void ExitMaskingNode()
		{
			currentMasking!.Exit();
		}

		public static void EndMaskingFrame()
		{
			// This pops the root entered by BeginMaskingFrame, so every nested node must have
			// exited first.
			ExitMaskingNode();
		}

		public static void ReportMaskingFrame(long maskingTicks)
		{
			// For example, 400,000 ticks at 10,000,000 per second is 40 ms, which reaches the 30
			// ms threshold and is reported.
			if (maskingTicks * 1000.0 / Stopwatch.Frequency >= 30.0)
			{
				currentMasking!.Report(maskingTicks, "MASKING");
			}
		}

		public static void BeginFrame(Drawable root)
		{
			(current ??= new FrameState()).Reset(++nextFrame);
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
			// The threshold is tested against the tree ticks passed in by the caller, not against
			// the summed own time.
			if (treeTicks * 1000.0 / Stopwatch.Frequency >= slow_frame_ms)
			{
				current!.Report(treeTicks, "UPDATE_TREE");
			}
		}
	}
}
