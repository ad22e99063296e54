// Stand-in of the game's server environment: the API server's address comes from the GAME_SERVER_URL setting; unset, there is none.
using System;

namespace osu.Game.Online
{
    public static class ServerEnvironment
    {
        public static string? GetServerUrl() => Environment.GetEnvironmentVariable("GAME_SERVER_URL");
    }
}
