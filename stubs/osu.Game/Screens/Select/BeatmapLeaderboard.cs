// Stand-in of the game's beatmap leaderboard: the beatmap it shows and the selected mods.
using System.Collections.Generic;
using osu.Framework.Bindables;
using osu.Game.Beatmaps;
using osu.Game.Rulesets.Mods;

namespace osu.Game.Screens.Select.Leaderboards
{
    public class BeatmapLeaderboard
    {
        private readonly BeatmapInfo beatmapInfo;
        private readonly Bindable<IReadOnlyList<Mod>> mods;

        public BeatmapLeaderboard(BeatmapInfo beatmapInfo, params Mod[] mods)
        {
            this.beatmapInfo = beatmapInfo;
            this.mods = new Bindable<IReadOnlyList<Mod>>(mods);
        }
    }
}
