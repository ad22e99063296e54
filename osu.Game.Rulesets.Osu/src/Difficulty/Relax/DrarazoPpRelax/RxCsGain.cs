using System;
using osu.Game.Rulesets.Objects.Legacy;

namespace osu.Game.Rulesets.Osu.Difficulty.Relax.DrarazoPpRelax;

/// <summary>
/// Value of smaller CS, with its importance ramped by the reference performance's PP.
/// </summary>
internal static class RxCsGain
{
	public const double REFERENCE_MAX_CS = 5;
	public const double PP_START = 800;
	public const double PP_FULL = 2000;
	public const float HARD_ROCK_CS_RATIO = 1.3f;

	/// <summary>
	/// The CS a performance is measured at: the beatmap's native CS (5 cap), or
	/// the 1.3-times-native HRed CS (10 cap) for a Hard Rock reference.
	/// </summary>
	public static float ReferenceCs(float nativeCs, bool hardRock = false)
	{
		float cs = Math.Min(nativeCs, (float)REFERENCE_MAX_CS);
		return hardRock ? Math.Min(nativeCs * HARD_ROCK_CS_RATIO, 10) : cs;
	}

	public static double Diameter(float circleSize)
	{
		return 128f * LegacyRulesetExtensions.CalculateScaleFromCircleSize(circleSize, true);
	}

	public static double Weight(double referencePp)
	{
		return smoothStep(referencePp, PP_START, PP_FULL);
	}

	public static double Multiplier(double gain, double referencePp)
	{
		// Gains of 1 or less, or NaN, leave PP unchanged. At full weight the exponent is 0, so the
		// gain is fully cancelled; at zero weight it becomes 1/gain.
		return gain > 1 && !double.IsNaN(gain) ? Math.Pow(gain, Weight(referencePp) - 1) : 1;
	}

	private static double smoothStep(double x, double start, double end)
	{
		double t = Math.Clamp((x - start) / (end - start), 0, 1);
		return t * t * (3 - 2 * t);
	}
}
