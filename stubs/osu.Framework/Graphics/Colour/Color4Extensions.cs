// Stand-in of the framework's colour helpers: FromHex, which the game's theme hook finds by reflection.
using System;
using System.Globalization;
using osuTK.Graphics;

namespace osu.Framework.Graphics.Colour
{
    public static class Color4Extensions
    {
        /// <summary>Reads "#rrggbb" or "rrggbb", opaque.</summary>
        public static Color4 FromHex(string hex)
        {
            string digits = hex.TrimStart('#');
            if (digits.Length != 6)
                throw new ArgumentException($"Not a hex colour: {hex}", nameof(hex));

            float channel(int index) => byte.Parse(digits.AsSpan(index * 2, 2), NumberStyles.HexNumber) / 255f;
            return new Color4(channel(0), channel(1), channel(2), 1);
        }
    }
}
