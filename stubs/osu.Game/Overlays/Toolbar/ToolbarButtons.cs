// Stand-in of the game's toolbar buttons and the login overlay that the user button opens.
using System;
using osu.Framework.Bindables;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Game.Online.API.Requests.Responses;

namespace osu.Game.Overlays
{
    public class LoginOverlay
    {
        public bool IsVisible { get; private set; }

        public void Show()
        {
            IsVisible = true;
        }
    }
}

namespace osu.Game.Overlays.Toolbar
{
    public class ToolbarUserButton : Drawable
    {
        private readonly Bindable<APIUser?> localUser;

        public ToolbarUserButton(APIUser? localUser, LoginOverlay stateContainer)
        {
            this.localUser = new Bindable<APIUser?>(localUser);
            StateContainer = stateContainer;
        }

        public Action? Action { get; set; }

        public LoginOverlay StateContainer { get; }
    }

    public class ToolbarSupporterQuestsButton : Container<Drawable>
    {
    }
}
