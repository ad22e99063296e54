// Stand-in of the game's API requests that the hooks touch: a scores request's parameters and a user request's lookup.
using System.Collections.Generic;

namespace osu.Game.Online.API.Requests
{
    public class GetScoresRequest
    {
        private readonly List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

        public IReadOnlyList<KeyValuePair<string, string>> Parameters => parameters;

        public void AddParameter(string name, string value)
        {
            parameters.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    public class GetUserRequest
    {
        public GetUserRequest(string lookup)
        {
            Lookup = lookup;
        }

        public readonly string Lookup;
    }
}
