// Stand-in of the game's song select: the screen, its display of the selected beatmap, and its beatmap panels.
using System.Collections.Generic;
using osu.Framework.Bindables;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Game.Beatmaps;
using osu.Game.Graphics.Sprites;
using osu.Game.Rulesets.Mods;

namespace osu.Game.Screens.Select
{
    public class SoloSongSelect : Container<Drawable>
    {
    }

    public class SelectedBeatmapDisplay : Drawable
    {
        private readonly Bindable<Beatmap> beatmap;
        private readonly Bindable<IReadOnlyList<Mod>> mods;
        private readonly OsuSpriteText difficultyText = new OsuSpriteText();

        public SelectedBeatmapDisplay(Beatmap beatmap, params Mod[] mods)
        {
            this.beatmap = new Bindable<Beatmap>(beatmap);
            this.mods = new Bindable<IReadOnlyList<Mod>>(mods);
        }

        public string DifficultyText => difficultyText.Text;
    }

    /// <summary>A panel of one difficulty: its name, its author line and its star rating, in a row.</summary>
    public class BeatmapPanel : Container<Drawable>
    {
        private readonly OsuSpriteText difficultyText = new OsuSpriteText();
        private readonly OsuSpriteText authorText = new OsuSpriteText();
        private readonly Drawable starRatingDisplay = new Drawable();
        private readonly Bindable<RulesetInfo> ruleset = new Bindable<RulesetInfo>(new RulesetInfo());
        private readonly BeatmapInfo beatmap;
        private readonly Bindable<IReadOnlyList<Mod>> mods;

        public BeatmapPanel(BeatmapInfo beatmap, params Mod[] mods)
        {
            this.beatmap = beatmap;
            this.mods = new Bindable<IReadOnlyList<Mod>>(mods);
            var row = new Container<Drawable>();
            row.Add(starRatingDisplay);
            Add(difficultyText);
            Add(authorText);
            Add(row);
        }

        public Bindable<bool> Selected { get; } = new Bindable<bool>(true);

        public string DifficultyText => difficultyText.Text;

        public string AuthorText => authorText.Text;

        /// <summary>The texts of the star rating row, after the star rating.</summary>
        public IEnumerable<string> RowTexts
        {
            get
            {
                foreach (var child in ((Container<Drawable>)starRatingDisplay.Parent!).Children)
                {
                    if (child is OsuSpriteText text)
                        yield return text.Text;
                }
            }
        }
    }
}
