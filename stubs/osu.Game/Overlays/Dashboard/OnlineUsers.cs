// Stand-in of the game's online users display: a user panel, and the realtime list that queues users from their presences and shows them.
using System.Collections.Generic;
using osu.Framework.Bindables;
using osu.Framework.Graphics;
using osu.Game.Online.API.Requests.Responses;

namespace osu.Game.Overlays.Dashboard
{
    public class OnlineUserGridPanel : Drawable
    {
    }

    public class UserPresence
    {
    }

    public class APIAccess
    {
        public Bindable<APIUser> LocalUser { get; } = new Bindable<APIUser>(new APIUser());
    }

    public class MetadataClient
    {
        public MetadataClient(APIAccess api)
        {
            this.api = api;
        }

        private readonly APIAccess api;
    }

    public class RealtimeOnlineUserList
    {
        private readonly Dictionary<int, UserPresence> onlineUserPresences;
        private readonly HashSet<int> pendingUsers = new HashSet<int>();
        private readonly MetadataClient metadataClient;

        public RealtimeOnlineUserList(MetadataClient metadataClient, Dictionary<int, UserPresence> onlineUserPresences)
        {
            this.metadataClient = metadataClient;
            this.onlineUserPresences = onlineUserPresences;
        }

        /// <summary>The users shown, in the order they were added.</summary>
        public List<int> Users { get; } = new List<int>();

        private void updateUsers()
        {
            foreach (int id in pendingUsers)
            {
                if (!Users.Contains(id))
                    Users.Add(id);
            }

            pendingUsers.Clear();
        }
    }
}
