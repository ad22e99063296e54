// Stand-in of the framework's font choice.
namespace osu.Framework.Graphics.Sprites
{
    public readonly record struct FontUsage(string Family, float Size);
}
