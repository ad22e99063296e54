using System;

namespace osu.Game.Rulesets.Osu.Difficulty.Relax.DrarazoPpRelax;

/// <summary>
/// PP penalty for playing below the native CS: the ratio of circle radii,
/// raised to a strength.
/// </summary>
internal static class RxCsReduction
{
	public const double DEFAULT_STRENGTH = 1.6;

	public static double Multiplier(double nativeCs, double playedCs, double strength)
	{
		// Playing at or above the native CS, or with a strength of 0 or less, gives no penalty.
		if (strength <= 0 || playedCs >= nativeCs)
			return 1;

		return Math.Pow(Math.Clamp(radius(nativeCs) / radius(playedCs), 0, 1), strength);
	}

	/// <summary>
	/// The floor of 1 keeps high CS values from making the radius zero or negative before the
	/// division.
	/// </summary>
	private static double radius(double cs) => Math.Max(1, 54.4 - 4.48 * cs);
}
