// Part 003: the hooks that the patched game calls, played by the example as the game.
using Selterel.LazerPatch;
using static Example.Program;

namespace Example
{
    public static class Part003
    {
        public static void RunPureJobs()
        {
            Console.WriteLine("== Part 003: hooks (pure) ==");

            Print("P6", "RewriteOverlayPath(RankingsOverlay)", WebOverlayRedirect.RewriteOverlayPath("osu.Game.Overlays.RankingsOverlay"));
            Print("P6", "RewriteOverlayPath(UserProfileOverlay, 42)", WebOverlayRedirect.RewriteOverlayPath("osu.Game.Overlays.UserProfileOverlay", 42));
            Print("P6", "RewriteOverlayPath(unknown overlay)", WebOverlayRedirect.RewriteOverlayPath("osu.Game.Overlays.NewsOverlay"));
            Print("P6", "RewriteWebsitePath(/rankings/osu/performance?page=2)", WebOverlayRedirect.RewriteWebsitePath("/rankings/osu/performance?page=2"));
            Print("P6", "RewriteWebsitePath(https://elsewhere.example/users/7/)", WebOverlayRedirect.RewriteWebsitePath("https://elsewhere.example/users/7/"));
            Print("P6", "RewriteWebsitePath(blank)", WebOverlayRedirect.RewriteWebsitePath("   "));
            Print("P6", "BuildWebsiteUrl(home/friends)", WebOverlayRedirect.BuildWebsiteUrl("home/friends"));
            Print("P6", "BuildWebsiteUrl(/beatmapsets)", WebOverlayRedirect.BuildWebsiteUrl("/beatmapsets"));
            Print("P6", "OverlayApiDataHint(DashboardOverlay)", WebOverlayRedirect.OverlayApiDataHint("osu.Game.Overlays.DashboardOverlay"));
            Print("P6", "OverlayApiDataHint(BeatmapSetOverlay)", WebOverlayRedirect.OverlayApiDataHint("osu.Game.Overlays.BeatmapSetOverlay"));
            Print("P6", "OverlayApiDataHint(unknown overlay)", WebOverlayRedirect.OverlayApiDataHint("osu.Game.Overlays.NewsOverlay"));

            Print("P12", "SelectBeatmapChecksum(online, md5, hash)", LivePpCounterPatch.SelectBeatmapChecksum("aa11", "bb22", "cc33"));
            Print("P12", "SelectBeatmapChecksum(blank, md5, hash)", LivePpCounterPatch.SelectBeatmapChecksum(" ", "bb22", "cc33"));
            Print("P12", "SelectBeatmapChecksum(all missing)", $"'{LivePpCounterPatch.SelectBeatmapChecksum(null, null, null)}'");
            Print("P12", "IsPlausibleOnlineBeatmapId(129891)", LivePpCounterPatch.IsPlausibleOnlineBeatmapId(129891));
            Print("P12", "IsPlausibleOnlineBeatmapId(12000000)", LivePpCounterPatch.IsPlausibleOnlineBeatmapId(12_000_000));
            Print("P12", "IsPlausibleOnlineBeatmapId(0)", LivePpCounterPatch.IsPlausibleOnlineBeatmapId(0));
            Print("P12", "IsSongSelectTypeName(osu.Game.Screens.Select.SoloSongSelect)", LivePpCounterPatch.IsSongSelectTypeName("osu.Game.Screens.Select.SoloSongSelect"));
            Print("P12", "IsSongSelectTypeName(osu.Game.Screens.Play.Player)", LivePpCounterPatch.IsSongSelectTypeName("osu.Game.Screens.Play.Player"));
            Print("P12", "IsSongSelectTypeName(null)", LivePpCounterPatch.IsSongSelectTypeName(null));
            Print("P12", "BuildStatusLookupUrl(129891, hash)", LivePpCounterPatch.BuildStatusLookupUrl(129891, "aa11"));
            Print("P12", "BuildStatusLookupUrl(0, hash with space)", LivePpCounterPatch.BuildStatusLookupUrl(0, "a b"));
        }
    }
}
