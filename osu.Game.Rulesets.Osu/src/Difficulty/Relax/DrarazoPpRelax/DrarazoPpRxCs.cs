using System.Collections.Generic;
using osuTK;

namespace osu.Game.Rulesets.Osu.Difficulty.Relax.DrarazoPpRelax;

/// <summary>
/// The beatmap, hit objects and native performance figures that the relax helpers read.
/// </summary>
internal static class DrarazoPpRxCs
{
	internal sealed class RxBeatmap
	{
		public List<RxHitObject> HitObjects { get; init; } = new List<RxHitObject>();
		public float CircleSize { get; init; }
	}

	internal sealed class RxHitObject
	{
		/// <summary>In milliseconds.</summary>
		public double StartTime { get; init; }
		public Vector2 Position { get; init; }
	}

	internal sealed class RxNativePerformanceResult
	{
		public RxDifficultyAttributes Difficulty { get; init; } = new RxDifficultyAttributes();
		public double PpAim { get; init; }
		public double PpSpeed { get; init; }
	}

	internal sealed class RxDifficultyAttributes
	{
		public float[] AimSectionPeaks { get; init; } = System.Array.Empty<float>();
		public float[] SpeedSectionPeaks { get; init; } = System.Array.Empty<float>();
		/// <summary>In milliseconds.</summary>
		public double SectionLength { get; init; }
		/// <summary>The end time of the first section, in milliseconds.</summary>
		public double FirstSectionEnd { get; init; }
	}
}
