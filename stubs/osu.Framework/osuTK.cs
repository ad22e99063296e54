// Stand-in of the osuTK vector and colour types that the framework and the hooks use.
namespace osuTK
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 One => new Vector2(1, 1);

        public override string ToString() => $"({X}, {Y})";
    }
}

namespace osuTK.Graphics
{
    public struct Color4
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color4(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static Color4 White => new Color4(1, 1, 1, 1);

        public override string ToString() => $"(R {R:0.###}, G {G:0.###}, B {B:0.###}, A {A:0.###})";
    }
}
