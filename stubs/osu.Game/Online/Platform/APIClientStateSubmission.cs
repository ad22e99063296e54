// Stand-in of the client-state answer that the game sends with a score.
namespace osu.Game.Online.Platform
{
    public class APIClientStateSubmission
    {
        public string Challenge { get; set; } = string.Empty;

        public string KeyId { get; set; } = string.Empty;

        public string Build { get; set; } = string.Empty;

        public string IntegrityHash { get; set; } = string.Empty;

        public string ImageHash { get; set; } = string.Empty;

        public string Proof { get; set; } = string.Empty;
    }
}
