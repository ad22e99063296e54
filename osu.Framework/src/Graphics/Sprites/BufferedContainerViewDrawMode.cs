/*
 * Lists three modes for drawing a buffered container's view: source, original and effect.
 */
namespace osu.Framework.Graphics.Sprites
{
    public enum BufferedContainerViewDrawMode
    {
        Source,
        Original,
        Effect,
    }
}
