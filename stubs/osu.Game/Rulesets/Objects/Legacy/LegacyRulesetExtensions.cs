// Stand-in of the game's legacy ruleset helpers: the circle scale for a circle size, from 128 x scale = 2 x (54.4 - 4.48 x CS).
namespace osu.Game.Rulesets.Objects.Legacy
{
    public static class LegacyRulesetExtensions
    {
        /// <summary>The flag changes nothing in this stand-in.</summary>
        public static float CalculateScaleFromCircleSize(float circleSize, bool compatible = false)
        {
            return (54.4f - 4.48f * circleSize) / 64f;
        }
    }
}
