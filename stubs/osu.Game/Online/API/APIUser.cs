// Stand-in of the game's online user.
namespace osu.Game.Online.API.Requests.Responses
{
    public class APIUser
    {
        public int Id { get; set; }

        public string Username { get; set; } = string.Empty;

        public int OnlineID => Id;
    }
}
