// Stand-in of the framework's renderer choices.
namespace osu.Framework.Configuration
{
    public enum RendererType
    {
        OpenGL,
        Vulkan,
        Deferred_Vulkan,
        Mora_Vulkan,
    }
}
