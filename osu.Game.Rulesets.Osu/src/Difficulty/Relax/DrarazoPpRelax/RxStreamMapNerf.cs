using System;

namespace osu.Game.Rulesets.Osu.Difficulty.Relax.DrarazoPpRelax;

internal static class RxStreamMapNerf
{
	/// <summary>
	/// A quarter beat at 120 BPM.
	/// </summary>
	private const double stream_max_gap_ms = 125;
	/// <summary>
	/// Three or four objects in a row are a burst, not a stream.
	/// </summary>
	private const int stream_min_length = 5;

	/// <summary>
	/// One flag per hit object, true where the object belongs to a run of at least five objects, each starting
	/// at most 125 ms after the one before.
	/// </summary>
	public static bool[] StreamNotes(DrarazoPpRxCs.RxBeatmap beatmap)
	{
		var hitObjects = beatmap.HitObjects;
		var stream = new bool[hitObjects.Count];
		int start = 0;

		for (int i = 1; i <= hitObjects.Count; ++i)
		{
			// A run goes on while the next object follows closely enough; the last object ends it.
			if (i < hitObjects.Count && hitObjects[i].StartTime - hitObjects[i - 1].StartTime <= stream_max_gap_ms)
				continue;

			if (i - start >= stream_min_length)
				Array.Fill(stream, true, start, i - start);

			start = i;
		}

		return stream;
	}
}
