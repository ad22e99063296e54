// Stand-in of the game's text drawable and its fonts.
using osu.Framework.Graphics;
using osu.Framework.Graphics.Sprites;

namespace osu.Game.Graphics.Sprites
{
    public class OsuSpriteText : Drawable
    {
        public string Text { get; set; } = string.Empty;

        public FontUsage Font { get; set; }
    }
}

namespace osu.Game.Graphics
{
    public static class OsuFont
    {
        public static FontStyles Style { get; } = new FontStyles();

        public class FontStyles
        {
            public FontUsage Caption1 => new FontUsage("Sans", 14);
        }
    }
}
