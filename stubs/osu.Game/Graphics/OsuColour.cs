// Stand-in of the game's colour palette: a few of the named colours, as public fields.
using osu.Framework.Graphics.Colour;
using osuTK.Graphics;

namespace osu.Game.Graphics
{
    public class OsuColour
    {
        public Color4 Pink = Color4Extensions.FromHex("e0409a");
        public Color4 PinkDark = Color4Extensions.FromHex("a02c6c");
        public Color4 Blue = Color4Extensions.FromHex("3a8ee6");
        public Color4 Yellow = Color4Extensions.FromHex("e6c02a");
        public Color4 GreySeaFoam = Color4Extensions.FromHex("404850");
    }
}
