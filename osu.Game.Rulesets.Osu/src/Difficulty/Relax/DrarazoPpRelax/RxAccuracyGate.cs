/*
 * Maps a skill PP value to a multiplier that rises smoothly from 0.15 at 200 PP to 1 at 350 PP and
 * stays flat outside that range.
 */
using System;

namespace osu.Game.Rulesets.Osu.Difficulty.Relax.DrarazoPpRelax;

internal static class RxAccuracyGate
{
	public const double FLOOR = 0.15;
	public const double SKILL_START = 200.0;
	public const double SKILL_FULL = 350.0;

	public static double Multiplier(double skillPp)
	{
		// At 275 PP, t is 0.5 and the smoothstep is 0.5, giving 0.15 + 0.425 = 0.575.
		return FLOOR + 0.85 * smoothStep(skillPp, SKILL_START, SKILL_FULL);
	}

	private static double smoothStep(double x, double start, double end)
	{
		double t = Math.Clamp((x - start) / (end - start), 0, 1);
		return t * t * (3 - 2 * t);
	}
}
