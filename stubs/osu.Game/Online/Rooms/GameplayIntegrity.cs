// Stand-in of the game's gameplay integrity block of a score: the attestation only serialises it.
namespace osu.Game.Online.Rooms
{
    public class GameplayIntegrity
    {
    }
}
