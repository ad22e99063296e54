// Stand-in of the framework's game host.
namespace osu.Framework.Platform
{
    public class GameHost
    {
    }
}
