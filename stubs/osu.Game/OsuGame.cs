// Stand-in of the game's root: its scaling target size, its drawn size, and opening a user's profile.
using System.Collections.Generic;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Game.Online.API.Requests.Responses;
using osuTK;

namespace osu.Game
{
    public class OsuGame : Container<Drawable>
    {
        public Vector2 ScalingContainerTargetDrawSize { get; set; }

        /// <summary>The users whose profile was opened, in order.</summary>
        public List<APIUser> ShownUsers { get; } = new List<APIUser>();

        public void ShowUser(APIUser user)
        {
            ShownUsers.Add(user);
        }
    }
}
