/*
 * Estimates what fraction of a performance comes from streams. Each skill's PP is raised to 1.1
 * and used to blend its normalized per-section peak shares into one weight per section. That
 * weight is then multiplied by the section's stream-note fraction and summed. Stream notes are
 * those flagged by RxStreamMapNerf.StreamNotes that are also spaced far enough from the previous
 * note.
 */
using System;

namespace osu.Game.Rulesets.Osu.Difficulty.Relax.DrarazoPpRelax;

internal static class RxSectionTypes
{
	private const float decay_weight = 0.9f;
	private const double total_exponent = 1.1;
	private const double stream_min_spacing = 0.2;

	public static double StreamShare(DrarazoPpRxCs.RxBeatmap beatmap, DrarazoPpRxCs.RxNativePerformanceResult result)
	{
		var difficulty = result.Difficulty;
		int sections = Math.Max(difficulty.AimSectionPeaks.Length, difficulty.SpeedSectionPeaks.Length);
		if (sections == 0 || difficulty.SectionLength <= 0)
			return 0;

		double aim = Math.Pow(Math.Max(0, result.PpAim), total_exponent);
		double speed = Math.Pow(Math.Max(0, result.PpSpeed), total_exponent);
		if (aim + speed <= 0)
			return 0;

		double[] aimShares = SectionShares(difficulty.AimSectionPeaks);
		double[] speedShares = SectionShares(difficulty.SpeedSectionPeaks);
		double[] streamFractions = sectionStreamShares(beatmap, difficulty, sections);

		double streamShare = 0;
		for (int k = 0; k < sections; ++k)
		{
			// Each share array sums to 1 when its peaks are non-zero, so these section weights
			// also sum to 1.
			double sectionWeight = (aim * at(aimShares, k) + speed * at(speedShares, k)) / (aim + speed);
			streamShare += sectionWeight * streamFractions[k];
		}

		return Math.Clamp(streamShare, 0, 1);
	}

	public static double[] SectionShares(float[] peaks)
	{
		int n = peaks.Length;
		var shares = new double[n];
		if (n == 0)
			return shares;

		var adjusted = (float[])peaks.Clone();

		// With 10 sections, sections 8 and 9 keep only 62% of any excess over 1.35 times the
		// highest peak among sections 0 to 7.
		int outlierStart = (int)MathF.Floor(n * 0.85f);
		if (n > 5 && outlierStart > 0)
		{
			float percentile = 0;
			for (int i = 0; i < outlierStart; ++i)
				percentile = MathF.Max(percentile, adjusted[i]);

			float ceiling = MathF.Max(percentile * 1.35f, 1);

			for (int i = outlierStart; i < n; ++i)
			{
				if (adjusted[i] > ceiling)
					adjusted[i] = ceiling + (adjusted[i] - ceiling) * 0.62f;
			}
		}

		var order = new int[n];
		for (int i = 0; i < n; ++i)
			order[i] = i;

		Array.Sort(order, (a, b) => adjusted[b].CompareTo(adjusted[a]));

		double weight = 1;
		double total = 0;
		int start = 0;
		while (start < n)
		{
			int end = start;
			// Equal peaks share the average of the decay weights their positions would get. For
			// example, two tied top peaks each get (1 + 0.9) / 2 = 0.95, so the sort order among
			// ties has no effect.
			while (end + 1 < n && adjusted[order[end + 1]] == adjusted[order[start]])
				++end;

			double groupWeight = 0;
			for (int k = start; k <= end; ++k)
			{
				groupWeight += weight;
				weight *= decay_weight;
			}

			groupWeight /= end - start + 1;

			for (int k = start; k <= end; ++k)
			{
				shares[order[k]] = adjusted[order[k]] * groupWeight;
				total += shares[order[k]];
			}

			start = end + 1;
		}

		// All-zero peaks leave every share at 0.
		if (total > 0)
		{
			for (int k = 0; k < n; ++k)
				shares[k] /= total;
		}

		return shares;
	}

	private static double[] sectionStreamShares(DrarazoPpRxCs.RxBeatmap beatmap, DrarazoPpRxCs.RxDifficultyAttributes difficulty, int sections)
	{
		var hitObjects = beatmap.HitObjects;
		var stream = RxStreamMapNerf.StreamNotes(beatmap);

		double diameter = 2 * (54.4 - 4.48 * beatmap.CircleSize);

		var counts = new int[sections];
		var streamCounts = new int[sections];

		for (int i = 0; i < hitObjects.Count; ++i)
		{
			// A time exactly at FirstSectionEnd maps to section 0, and later times round up.
			// Objects before the first section or after the last are skipped.
			int k = (int)Math.Ceiling((hitObjects[i].StartTime - difficulty.FirstSectionEnd) / difficulty.SectionLength);
			if (k < 0 || k >= sections)
				continue;

			counts[k]++;

			// The i > 0 guard is needed because spacing is measured from the previous object. The
			// note must sit at least 0.2 circle diameters away from it to count.
			if (stream[i] && i > 0 && distance(hitObjects[i], hitObjects[i - 1]) >= stream_min_spacing * diameter)
				streamCounts[k]++;
		}

		var fractions = new double[sections];
		double running = 0;

		for (int k = 0; k < sections; ++k)
		{
			// Sections with no objects inherit the previous fraction, so leading empty sections
			// stay 0.
			if (counts[k] > 0)
				running = (double)streamCounts[k] / counts[k];

			fractions[k] = running;
		}

		return fractions;
	}

	/// <summary>
	/// The aim and speed arrays may differ in length, and missing entries count as 0.
	/// </summary>
	private static double at(double[] values, int k) => k < values.Length ? values[k] : 0;

	private static double distance(DrarazoPpRxCs.RxHitObject a, DrarazoPpRxCs.RxHitObject b)
	{
		double dx = a.Position.X - b.Position.X;
		double dy = a.Position.Y - b.Position.Y;
		return Math.Sqrt(dx * dx + dy * dy);
	}
}
