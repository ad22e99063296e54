/*
 * Tests the game patches: frame sync modes, playfield widening, leaderboard family parameters,
 * replay attachment and retry, web overlay redirects and toolbar buttons, theme colours, the
 * online user panel and list, and the mod ranking and speed-rate rules used by the live pp
 * counter. Each test builds the framework objects it needs directly, calls one patch entry point,
 * and checks the values it leaves on those objects.
 */
using osu.Framework.Bindables;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Platform;
using osu.Game;
using osu.Game.Beatmaps;
using osu.Game.Graphics;
using osu.Game.Online.API.Requests;
using osu.Game.Online.API.Requests.Responses;
using osu.Game.Overlays;
using osu.Game.Overlays.Dashboard;
using osu.Game.Overlays.Toolbar;
using osu.Game.Rulesets.Mods;
using osu.Game.Scoring;
using osu.Game.Screens.Play;
using osu.Game.Screens.Select.Leaderboards;
using osuTK;
using Selterel.LazerPatch;

namespace Tests
{
    public class Part003HookTests
    {
        /// <summary>
        /// Mods are built from an acronym and a type, which defaults to DifficultyIncrease.
        /// </summary>
        private static Mod mod(string acronym, ModType type = ModType.DifficultyIncrease) => new Mod(acronym, type);

        /// <summary>
        /// Holds an acronym and settings keyed by API name, so the difficulty-adjust checks can be
        /// run on a plain object rather than a Mod.
        /// </summary>
        private class ApiMod
        {
            public string Acronym = "DA";
            public Dictionary<string, object> Settings = new Dictionary<string, object>();
        }

        [Fact]
        public void FrameSyncChangesOnlyModesFourAndFive()
        {
            // Mode 4 removes both draw and update caps (0) and allows unlimited benchmark frames;
            // mode 5 caps both at 1000 and turns that off; mode 3 is left as it was.
            var unlimited = new GameHost(4) { MaximumDrawHz = 60 };
            FrameSyncPatch.Apply(unlimited);
            Assert.Equal((0.0, 0.0, true), (unlimited.MaximumDrawHz, unlimited.MaximumUpdateHz, unlimited.AllowBenchmarkUnlimitedFrames));

            var capped = new GameHost(5) { AllowBenchmarkUnlimitedFrames = true };
            FrameSyncPatch.Apply(capped);
            Assert.Equal((1000.0, 1000.0, false), (capped.MaximumDrawHz, capped.MaximumUpdateHz, capped.AllowBenchmarkUnlimitedFrames));

            var other = new GameHost(3) { MaximumDrawHz = 60 };
            FrameSyncPatch.Apply(other);
            Assert.Equal((60.0, false), (other.MaximumDrawHz, other.AllowBenchmarkUnlimitedFrames));
        }

        [Fact]
        public void PlayfieldWidensByAspectRatioNeverNarrows()
        {
            float width(Vector2 window)
            {
                // The scaling target is 1600×900 (16:9) and the playfield's child is 600 wide.
                var game = new OsuGame { Size = window, ScalingContainerTargetDrawSize = new Vector2(1600, 900) };
                var outer = new Container<Drawable>();
                var playfield = new Container<Drawable> { ChildSize = new Vector2(600, 300) };
                game.Add(outer);
                outer.Add(playfield);
                return GameplayScalePatch.GetAdjustedPlayfieldWidth(playfield);
            }

            // Worked: a 1200×900 window is 4:3, and (16/9)/(4/3) = 4/3 widens 600 to 800; a
            // 2100×900 window is wider than 16:9, so the width stays 600.
            Assert.Equal(800, width(new Vector2(1200, 900)), 2);
            Assert.Equal(600, width(new Vector2(2100, 900)));
            // A zero-width window, or a playfield outside any game, keeps the original width.
            Assert.Equal(600, width(new Vector2(0, 900)));
            Assert.Equal(600, GameplayScalePatch.GetAdjustedPlayfieldWidth(new Container<Drawable> { ChildSize = new Vector2(600, 300) }));
        }

        [Fact]
        public void LeaderboardRequestCarriesFamilyAndHash()
        {
            var request = new GetScoresRequest();
            // Relax wins over autopilot when both are present, the acronym matches in either case,
            // and the same request is returned.
            Assert.Same(request, LeaderboardFamilyPatch.ApplyToRequest(request, new BeatmapLeaderboard(new BeatmapInfo { Hash = "h1" }, mod("rx", ModType.Automation), mod("AP", ModType.Automation))));
            // Family and beatmap hash are added as query parameters, in that order.
            Assert.Equal(new[] { "score_family=relax", "beatmap_hash=h1" }, request.Parameters.Select(p => $"{p.Key}={p.Value}"));
            Assert.Equal("relax", LeaderboardFamilyPatch.FamilyFor(new BeatmapLeaderboard(new BeatmapInfo(), mod("AP", ModType.Automation), mod("RX", ModType.Automation))));
            Assert.Equal("autopilot", LeaderboardFamilyPatch.FamilyFor(new BeatmapLeaderboard(new BeatmapInfo(), mod("AP", ModType.Automation), mod("HD"))));
            Assert.Equal("standard", LeaderboardFamilyPatch.FamilyFor(new BeatmapLeaderboard(new BeatmapInfo())));
        }

        [Fact]
        public void ReplayIsAttachedOnceAndRetryNeedsToken()
        {
            var score = new Score();
            score.ReplayFrames.Add(new ReplayFrame(1, 2, 3, 1));
            var player = new SubmittingPlayer(new GameplayState(new Beatmap()), 5);
            ReplaySubmissionPatch.Capture(player, score, 3141);
            // The replay is inserted into the JSON body for id 3141 the first time only; a second
            // attach leaves the body as it was.
            Assert.Equal("{\"a\":1,\"replay_base64\":\"MXwyfDN8MSw=\"}", ReplaySubmissionPatch.Attach("{\"a\":1}", 3141));
            Assert.Equal("{\"a\":1}", ReplaySubmissionPatch.Attach("{\"a\":1}", 3141));

            ReplaySubmissionPatch.Capture(player, new Score(), 3142);
            // A score with no replay frames attaches nothing.
            Assert.Equal("{}", ReplaySubmissionPatch.Attach("{}", 3142));

            // Retry resubmits through a player holding a token (5); a player without one submits
            // nothing.
            ReplaySubmissionPatch.RetryScoreSubmission(player, score).Wait();
            Assert.Same(score, Assert.Single(player.Submitted));
            var tokenless = new SubmittingPlayer(new GameplayState(new Beatmap()), null);
            ReplaySubmissionPatch.RetryScoreSubmission(tokenless, score).Wait();
            Assert.Empty(tokenless.Submitted);
        }

        [Fact]
        public void ToolbarAndWebOverlayHooks()
        {
            // the web view shows the page; the profile path comes from the id, then the username, then the lookup
            Assert.False(WebOverlayRedirect.TryOpenWebOverlay(new DashboardOverlay()));
            Assert.Equal("https://lobby.example/friends", SelterelNativeOverlay.CurrentPage);
            WebOverlayRedirect.TryOpenWebOverlay(new UserProfileOverlay(new APIUser { Id = 77, Username = "name" }, new GetUserRequest("88")));
            Assert.Equal("https://lobby.example/profile/77", SelterelNativeOverlay.CurrentPage);
            // With no id, the numeric lookup 88 is used before the username.
            WebOverlayRedirect.TryOpenWebOverlay(new UserProfileOverlay(new APIUser { Username = "a b" }, new GetUserRequest("88")));
            Assert.Equal("https://lobby.example/profile/88", SelterelNativeOverlay.CurrentPage);
            // A non-numeric lookup falls back to the username, percent-encoded.
            WebOverlayRedirect.TryOpenWebOverlay(new UserProfileOverlay(new APIUser { Username = "a b" }, new GetUserRequest("someone")));
            Assert.Equal("https://lobby.example/profile/a%20b", SelterelNativeOverlay.CurrentPage);
            // With no user the call returns false and the page stays as it was.
            Assert.False(WebOverlayRedirect.TryOpenWebOverlay(new UserProfileOverlay(null)));
            Assert.Equal("https://lobby.example/profile/a%20b", SelterelNativeOverlay.CurrentPage);

            // a click opens the profile, or the login for a guest
            var login = new LoginOverlay();
            var game = new OsuGame();
            var user = new APIUser { Id = 501 };
            var button = new ToolbarUserButton(user, login);
            // Configuring the button records its user's id for the web overlay.
            ToolbarPatch.ConfigureUserButton(button);
            Assert.Equal(501, SelterelNativeOverlay.CurrentUserId);
            ToolbarPatch.ConfigureUserButtonWithGame(button, game);
            // For a signed-in user the action shows that user's profile through the game and
            // leaves the login overlay hidden.
            button.Action!();
            Assert.Same(user, Assert.Single(game.ShownUsers));
            Assert.False(login.IsVisible);

            var guest = new ToolbarUserButton(null, login);
            ToolbarPatch.ConfigureUserButtonWithGame(guest, game);
            // A guest's action opens the login overlay instead, and no further profile is shown.
            guest.Action!();
            Assert.True(login.IsVisible);
            Assert.Single(game.ShownUsers);

            var quests = new ToolbarSupporterQuestsButton { Size = new Vector2(30, 30), AutoSizeAxes = Axes.Both };
            ToolbarPatch.ConfigureButton(quests);
            // The supporter quests button is hidden and collapsed: zero alpha and width, no
            // auto-size, and a lifetime ending at 0 with removal when not alive.
            Assert.Equal((0f, 0f, Axes.None, true, 0d), (quests.Alpha, quests.Width, quests.AutoSizeAxes, quests.RemoveWhenNotAlive, quests.LifetimeEnd));
        }

        [Fact]
        public void ThemeColoursAndHue()
        {
            var colours = new OsuColour();
            LivePpCounterPatch.ApplyOsuTheme(colours);
            // The theme sets pink to 255, 91, 145 and grey sea foam's red to 0x24.
            Assert.Equal((1f, 91 / 255f, 145 / 255f), (colours.Pink.R, colours.Pink.G, colours.Pink.B));
            Assert.Equal(0x24 / 255f, colours.GreySeaFoam.R);
            Assert.Equal(colours.Pink, LivePpCounterPatch.ResolveOsuThemeColor("Pink"));
            // The reported theme hue is 341.
            Assert.Equal(341, LivePpCounterPatch.GetOsuThemeHue());
        }

        [Fact]
        public void OnlineUserPanelAndRealtimeList()
        {
            var panel = new OnlineUserGridPanel { Anchor = Anchor.CentreLeft, RelativePositionAxes = Axes.X, Y = 9 };
            LivePpCounterPatch.FixOnlineUserPanel(panel);
            // The panel is re-anchored top-left with absolute positioning at X 50, Y 0, and a left
            // margin of 50.
            Assert.Equal((Anchor.TopLeft, Axes.None, 50f, 0f, 50f), (panel.Anchor, panel.RelativePositionAxes, panel.X, panel.Y, panel.Margin.Left));

            var api = new APIAccess();
            var presences = new Dictionary<int, UserPresence> { [3] = new UserPresence() };
            var list = new RealtimeOnlineUserList(new MetadataClient(api), presences);
            LivePpCounterPatch.RefreshRealtimeUserList(list);
            // After the refresh the list holds 3 and 0; a presence added later leaves it unchanged
            // on the next refresh.
            Assert.Equal(new[] { 3, 0 }, list.Users);
            presences[4] = new UserPresence();
            LivePpCounterPatch.RefreshRealtimeUserList(list);
            Assert.Equal(new[] { 3, 0 }, list.Users);
        }

        [Fact]
        public void ModRules()
        {
            // Fun and automation types are unranked; an unknown acronym such as XY makes a set
            // unranked, while Nightcore with Hidden stays ranked.
            Assert.True(LivePpCounterPatch.IsRankedMod(mod("HR")));
            Assert.False(LivePpCounterPatch.IsRankedMod(mod("MG", ModType.Fun)));
            Assert.False(LivePpCounterPatch.IsRankedMod(mod("AT", ModType.Automation)));
            Assert.True(LivePpCounterPatch.HasUnrankedMods(new BeatmapLeaderboard(new BeatmapInfo(), mod("HD"), mod("XY"))));
            Assert.False(LivePpCounterPatch.HasUnrankedMods(new[] { mod("HD"), new ModNightcore() }));

            // DifficultyAdjust: unset values pass, set CS/OD or extended limits do not, set AR/DR stay ranked
            var da = new ModDifficultyAdjust();
            // Difficulty adjust with nothing set is ranked, but counts as a ranked adjustment only
            // once a value such as drain rate is set.
            Assert.True(LivePpCounterPatch.IsRankedMod(da));
            Assert.False(LivePpCounterPatch.HasRankedDifficultyAdjust(new[] { da }));
            da.DrainRate.Value = 4;
            Assert.True(LivePpCounterPatch.HasRankedDifficultyAdjust(new[] { da }));
            Assert.False(LivePpCounterPatch.HasDisallowedDifficultyAdjust(new[] { da }));
            da.ExtendedLimits.Value = true;
            Assert.True(LivePpCounterPatch.HasDisallowedDifficultyAdjust(new[] { da }));
            var od = new ModDifficultyAdjust();
            od.OverallDifficulty.Value = 8;
            // A set overall difficulty makes the mod set unranked.
            Assert.True(LivePpCounterPatch.HasUnrankedMods(new[] { od }));
            var apiMod = new ApiMod();
            apiMod.Settings["extended_limits"] = false;
            // For the API-shaped object the settings are read by key: extended limits set to false
            // is allowed, a circle size value is not.
            Assert.False(LivePpCounterPatch.HasDisallowedDifficultyAdjust(new[] { apiMod }));
            apiMod.Settings["circle_size"] = 2.0;
            Assert.True(LivePpCounterPatch.HasDisallowedDifficultyAdjust(new[] { apiMod }));

            // speed rates: DT 1.01 to 3, HT 0.5 to 0.99, both bits take either, otherwise the default
            Assert.Equal((1.01, "speed_change"), LivePpCounterPatch.ResolveSpeedRate(64, 1.01));
            Assert.Equal((1.5, "default_dt"), LivePpCounterPatch.ResolveSpeedRate(576, 3.5));
            Assert.Equal((0.5, "speed_change"), LivePpCounterPatch.ResolveSpeedRate(256, 0.5));
            Assert.Equal((0.75, "default_ht"), LivePpCounterPatch.ResolveSpeedRate(256, 1.2));
            Assert.Equal((0.8, "speed_change"), LivePpCounterPatch.ResolveSpeedRate(64 | 256, 0.8));
            Assert.Equal((1.0, "none"), LivePpCounterPatch.ResolveSpeedRate(0, double.NaN));

            var filtered = LivePpCounterPatch.FilterAutomationMods(new ModDoubleTime[] { new ModNightcore(), new ModDoubleTime() });
            // Filtering keeps the input's array type, so a ModDoubleTime[] comes back as one, with
            // Nightcore and Double Time both kept.
            Assert.IsType<ModDoubleTime[]>(filtered);
            Assert.Equal(2, filtered.Length);
            // Relax and Autopilot are removed and other mods pass through.
            Assert.Equal(new[] { "HD" }, LivePpCounterPatch.FilterAutomationMods(new[] { mod("RX"), mod("HD"), mod("AP") }).Cast<Mod>().Select(m => m.Acronym));

            var relax = mod("RX", ModType.Automation);
            // Each relax mod instance gets its own allow-failure bindable, and the same one is
            // returned on later calls for that instance.
            var allowFailure = Assert.IsType<BindableBool>(LivePpCounterPatch.GetRelaxAllowFailure(relax));
            Assert.Same(allowFailure, LivePpCounterPatch.GetRelaxAllowFailure(relax));
            Assert.NotSame(allowFailure, LivePpCounterPatch.GetRelaxAllowFailure(mod("RX", ModType.Automation)));
        }
    }
}
