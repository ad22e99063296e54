// Stand-in of the in-game web view: it cannot embed a browser, so it keeps the page it would show and the user it shows it for.
using System;
using System.Collections.Generic;

namespace Selterel.LazerPatch
{
    public static class SelterelNativeOverlay
    {
        /// <summary>The website address of the page last shown, or null.</summary>
        public static string? CurrentPage { get; private set; }

        public static int CurrentUserId { get; private set; }

        /// <summary>The API routes that the last probe listed.</summary>
        public static IReadOnlyList<string> ProbedRoutes { get; private set; } = Array.Empty<string>();

        public static bool TryShow(object overlay, string path)
        {
            CurrentPage = WebOverlayRedirect.BuildWebsiteUrl(path);
            return true;
        }

        public static void SetCurrentUserId(int userId)
        {
            CurrentUserId = userId;
        }

        /// <summary>Lists the API routes behind the overlays that the view replaces.</summary>
        public static void ProbeApiRoutes()
        {
            var routes = new List<string>();
            foreach (string overlay in new[] { "osu.Game.Overlays.RankingsOverlay", "osu.Game.Overlays.DashboardOverlay", "osu.Game.Overlays.UserProfileOverlay" })
                routes.Add(WebOverlayRedirect.OverlayApiDataHint(overlay)!);
            ProbedRoutes = routes;
        }
    }
}
