// Stand-in of the game's score state during and after play, as the live counter reads it.
using System.Collections.Generic;
using osu.Game.Beatmaps;
using osu.Game.Rulesets.Mods;

namespace osu.Game.Scoring
{
    public enum HitResult
    {
        Miss,
        Meh,
        Ok,
        Great,
    }

    public class ScoreInfo
    {
        /// <summary>A fraction, 1 for a perfect play.</summary>
        public double Accuracy { get; set; }

        public int MaxCombo { get; set; }

        public int RulesetID { get; set; }

        public Dictionary<HitResult, int> Statistics { get; set; } = new Dictionary<HitResult, int>();

        public Mod[] Mods { get; set; } = System.Array.Empty<Mod>();

        public BeatmapInfo BeatmapInfo { get; set; } = new BeatmapInfo();

        public string? BeatmapHash { get; set; }
    }
}
