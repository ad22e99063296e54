// Stand-in of the game's overlays that the web view takes over: rankings, dashboard and a user's profile.
using osu.Game.Online.API.Requests;
using osu.Game.Online.API.Requests.Responses;

namespace osu.Game.Overlays
{
    public class RankingsOverlay
    {
    }

    public class DashboardOverlay
    {
    }

    public class UserProfileOverlay
    {
        private APIUser? user;
        private GetUserRequest? userReq;

        /// <summary>Shows the given user, or asks for the one behind a lookup while it has none.</summary>
        public UserProfileOverlay(APIUser? user, GetUserRequest? userReq = null)
        {
            this.user = user;
            this.userReq = userReq;
        }
    }
}
