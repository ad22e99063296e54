// Stand-in of the framework's rectangle and quad primitives.
using System;

namespace osu.Framework.Graphics.Primitives
{
    public readonly record struct RectangleI(int X, int Y, int Width, int Height)
    {
        public int Right => X + Width;

        public int Bottom => Y + Height;

        /// <summary>Rectangles that do not overlap give an empty rectangle.</summary>
        public static RectangleI Intersect(RectangleI a, RectangleI b)
        {
            int x = Math.Max(a.X, b.X);
            int y = Math.Max(a.Y, b.Y);
            int right = Math.Min(a.Right, b.Right);
            int bottom = Math.Min(a.Bottom, b.Bottom);
            return right <= x || bottom <= y ? default : new RectangleI(x, y, right - x, bottom - y);
        }
    }

    /// <summary>An axis-aligned screen-space area.</summary>
    public readonly record struct Quad(float X, float Y, float Width, float Height);
}
