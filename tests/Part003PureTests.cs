using Selterel.LazerPatch;

namespace Tests
{
    public class Part003PureTests
    {
        [Fact]
        public void WebsitePathRewritingFollowsItsRules()
        {
            // exact maps
            Assert.Equal("/", WebOverlayRedirect.RewriteWebsitePath("/home"));
            Assert.Equal("/friends", WebOverlayRedirect.RewriteWebsitePath("/home/friends"));
            Assert.Equal("/beatmaps/search", WebOverlayRedirect.RewriteWebsitePath("/beatmapsets"));
            // prefix maps, kept query, trailing slash
            Assert.Equal("/leaderboard", WebOverlayRedirect.RewriteWebsitePath("/rankings/osu/performance"));
            // The query string survives the rewrite.
            Assert.Equal("/profile/123?tab=1", WebOverlayRedirect.RewriteWebsitePath("/users/123?tab=1"));
            // A trailing slash is dropped before matching.
            Assert.Equal("/profile/5", WebOverlayRedirect.RewriteWebsitePath("/u/5/"));
            Assert.Equal("/?x=1", WebOverlayRedirect.RewriteWebsitePath("/home?x=1"));
            // A missing leading slash is added.
            Assert.Equal("/beatmapsets/9", WebOverlayRedirect.RewriteWebsitePath("beatmapsets/9"));
            // absolute URL keeps only path and query
            Assert.Equal("https://lobby.example/leaderboard?page=2", WebOverlayRedirect.BuildWebsiteUrl("https://elsewhere.example/rankings?page=2#top"));
            // blank input
            Assert.Equal("/", WebOverlayRedirect.RewriteWebsitePath(" "));
            // overlays
            Assert.Equal("/friends", WebOverlayRedirect.RewriteOverlayPath("osu.Game.Overlays.DashboardOverlay"));
            // A profile overlay for user id 0 has no path.
            Assert.Null(WebOverlayRedirect.RewriteOverlayPath("osu.Game.Overlays.UserProfileOverlay", 0));
            // Some overlays give no API data hint.
            Assert.Null(WebOverlayRedirect.OverlayApiDataHint("osu.Game.Overlays.NewsOverlay"));
        }

        [Fact]
        public void BeatmapLinkRulesPickChecksumAndIds()
        {
            // The first checksum that is neither null nor blank is chosen, in argument order.
            Assert.Equal("md5", LivePpCounterPatch.SelectBeatmapChecksum("", "md5", "hash"));
            Assert.Equal("hash", LivePpCounterPatch.SelectBeatmapChecksum(null, " ", "hash"));
            // Ids up to 10,000,000 inclusive are plausible, and negatives are rejected.
            Assert.True(LivePpCounterPatch.IsPlausibleOnlineBeatmapId(10_000_000));
            Assert.False(LivePpCounterPatch.IsPlausibleOnlineBeatmapId(10_000_001));
            Assert.False(LivePpCounterPatch.IsPlausibleOnlineBeatmapId(-1));
            Assert.True(LivePpCounterPatch.IsSongSelectTypeName("osu.Game.Screens.Select.BeatmapCarousel"));
            // Only some type names under the select namespace count as song select, and the footer
            // does not.
            Assert.False(LivePpCounterPatch.IsSongSelectTypeName("osu.Game.Screens.Select.SongSelectFooter"));
            Assert.EndsWith("/api/v2/beatmaps/77", LivePpCounterPatch.BuildStatusLookupUrl(77, "h"));
            // Ids above the plausible range are looked up by checksum instead, with the checksum
            // URL-escaped.
            Assert.EndsWith("/api/v2/beatmaps/lookup?checksum=a%2Fb", LivePpCounterPatch.BuildStatusLookupUrl(12_000_000, "a/b"));
        }
    }
}
