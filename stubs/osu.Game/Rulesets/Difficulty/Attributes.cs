// Stand-in of the game's local difficulty and performance results.
namespace osu.Game.Rulesets.Difficulty
{
    public class DifficultyAttributes
    {
    }

    public class PerformanceAttributes
    {
        public double Total { get; set; }
    }
}
