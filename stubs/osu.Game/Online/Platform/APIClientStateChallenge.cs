// Stand-in of the game server's client-state challenge.
using System;
namespace osu.Game.Online.Platform
{
    public class APIClientStateChallenge
    {
        public string Value { get; set; } = string.Empty;

        public string KeyId { get; set; } = string.Empty;

        public DateTime ExpiresAt { get; set; }
    }
}
