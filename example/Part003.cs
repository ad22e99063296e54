// Part 003: the hooks that the patched game calls, played by the example as the game.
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
using osu.Game.Rulesets.Difficulty;
using osu.Game.Rulesets.Mods;
using osu.Game.Scoring;
using osu.Game.Screens.Play;
using osu.Game.Screens.Select;
using osu.Game.Screens.Select.Leaderboards;
using osuTK;
using Selterel.LazerPatch;
using static Example.Program;

namespace Example
{
    public static class Part003
    {
        public static void RunPureJobs()
        {
            Console.WriteLine("== Part 003: hooks (pure) ==");

            // Three overlay names are passed: the rankings overlay, the profile overlay with user
            // id 42, and a news overlay.
            Print("web overlays", "RewriteOverlayPath(RankingsOverlay)", WebOverlayRedirect.RewriteOverlayPath("osu.Game.Overlays.RankingsOverlay"));
            Print("web overlays", "RewriteOverlayPath(UserProfileOverlay, 42)", WebOverlayRedirect.RewriteOverlayPath("osu.Game.Overlays.UserProfileOverlay", 42));
            Print("web overlays", "RewriteOverlayPath(unknown overlay)", WebOverlayRedirect.RewriteOverlayPath("osu.Game.Overlays.NewsOverlay"));
            // The website paths tested are a relative path with a query string, an absolute URL on
            // another host, and whitespace only.
            Print("web overlays", "RewriteWebsitePath(/rankings/osu/performance?page=2)", WebOverlayRedirect.RewriteWebsitePath("/rankings/osu/performance?page=2"));
            Print("web overlays", "RewriteWebsitePath(https://elsewhere.example/users/7/)", WebOverlayRedirect.RewriteWebsitePath("https://elsewhere.example/users/7/"));
            Print("web overlays", "RewriteWebsitePath(blank)", WebOverlayRedirect.RewriteWebsitePath("   "));
            // The two paths differ only in the leading slash.
            Print("web overlays", "BuildWebsiteUrl(home/friends)", WebOverlayRedirect.BuildWebsiteUrl("home/friends"));
            Print("web overlays", "BuildWebsiteUrl(/beatmapsets)", WebOverlayRedirect.BuildWebsiteUrl("/beatmapsets"));
            // Data hints are asked for two named overlays and the news overlay.
            Print("web overlays", "OverlayApiDataHint(DashboardOverlay)", WebOverlayRedirect.OverlayApiDataHint("osu.Game.Overlays.DashboardOverlay"));
            Print("web overlays", "OverlayApiDataHint(BeatmapSetOverlay)", WebOverlayRedirect.OverlayApiDataHint("osu.Game.Overlays.BeatmapSetOverlay"));
            Print("web overlays", "OverlayApiDataHint(unknown overlay)", WebOverlayRedirect.OverlayApiDataHint("osu.Game.Overlays.NewsOverlay"));

            // Three checksum candidates are tested: all present, the first blank, and all null.
            // The last result is quoted so an empty string stays visible.
            Print("beatmap links", "SelectBeatmapChecksum(online, md5, hash)", LivePpCounterPatch.SelectBeatmapChecksum("aa11", "bb22", "cc33"));
            Print("beatmap links", "SelectBeatmapChecksum(blank, md5, hash)", LivePpCounterPatch.SelectBeatmapChecksum(" ", "bb22", "cc33"));
            Print("beatmap links", "SelectBeatmapChecksum(all missing)", $"'{LivePpCounterPatch.SelectBeatmapChecksum(null, null, null)}'");
            // Beatmap ids are tested at three points: 4001, 12,000,000 and 0.
            Print("beatmap links", "IsPlausibleOnlineBeatmapId(4001)", LivePpCounterPatch.IsPlausibleOnlineBeatmapId(4001));
            Print("beatmap links", "IsPlausibleOnlineBeatmapId(12000000)", LivePpCounterPatch.IsPlausibleOnlineBeatmapId(12_000_000));
            Print("beatmap links", "IsPlausibleOnlineBeatmapId(0)", LivePpCounterPatch.IsPlausibleOnlineBeatmapId(0));
            // The type-name check gets a song select name, a gameplay name and null.
            Print("beatmap links", "IsSongSelectTypeName(osu.Game.Screens.Select.SoloSongSelect)", LivePpCounterPatch.IsSongSelectTypeName("osu.Game.Screens.Select.SoloSongSelect"));
            Print("beatmap links", "IsSongSelectTypeName(osu.Game.Screens.Play.Player)", LivePpCounterPatch.IsSongSelectTypeName("osu.Game.Screens.Play.Player"));
            Print("beatmap links", "IsSongSelectTypeName(null)", LivePpCounterPatch.IsSongSelectTypeName(null));
            Print("beatmap links", "BuildStatusLookupUrl(4001, hash)", LivePpCounterPatch.BuildStatusLookupUrl(4001, "aa11"));
            // The status lookup URL is built from id 0 and a hash containing a space.
            Print("beatmap links", "BuildStatusLookupUrl(0, hash with space)", LivePpCounterPatch.BuildStatusLookupUrl(0, "a b"));
        }

        public static void RunHooks()
        {
            Console.WriteLine("== Part 003: hooks on the game's objects ==");

            // A new host is built for each mode, 4, 5 and 2. After Apply, each line shows draw Hz,
            // update Hz and whether unlimited benchmark frames are allowed.
            foreach (int mode in new[] { 4, 5, 2 })
            {
                var host = new GameHost(mode);
                FrameSyncPatch.Apply(host);
                Print("frame sync", $"Apply(host with frame sync mode {mode}): draw Hz, update Hz, unlimited", $"{host.MaximumDrawHz}, {host.MaximumUpdateHz}, {host.AllowBenchmarkUnlimitedFrames}");
            }

            // The printed text is fixed, so this line only shows that Apply returns without
            // throwing for a plain object.
            FrameSyncPatch.Apply(new object());
            Print("frame sync", "Apply(object without a frame sync mode)", "left alone");

            // The two windows are 4:3 and much wider than the 1920 × 1080 target, each with a 768
            // × 384 child inside a new OsuGame. The last call uses a container that was never
            // added to a game.
            foreach (var window in new[] { new Vector2(1024, 768), new Vector2(2560, 1080) })
            {
                var game = new OsuGame { Size = window, ScalingContainerTargetDrawSize = new Vector2(1920, 1080) };
                var playfield = new Container<Drawable> { ChildSize = new Vector2(768, 384) };
                game.Add(playfield);
                Print("playfield width", $"GetAdjustedPlayfieldWidth(768 wide, window {window.X}x{window.Y}, target 1920x1080)", GameplayScalePatch.GetAdjustedPlayfieldWidth(playfield));
            }

            Print("playfield width", "GetAdjustedPlayfieldWidth(768 wide, outside the game)", GameplayScalePatch.GetAdjustedPlayfieldWidth(new Container<Drawable> { ChildSize = new Vector2(768, 384) }));

            var beatmap = new BeatmapInfo { MD5Hash = "5f2d3c1e9a", Hash = "sha-of-file" };
            // The same beatmap hashes are used with three mod sets: AP with RX, AP alone, and HD
            // alone.
            foreach (var mods in new[] { new[] { new Mod("AP", ModType.Automation), new Mod("RX", ModType.Automation) }, new[] { new Mod("AP", ModType.Automation) }, new[] { new Mod("HD", ModType.DifficultyIncrease) } })
            {
                var request = new GetScoresRequest();
                LeaderboardFamilyPatch.ApplyToRequest(request, new BeatmapLeaderboard(beatmap, mods));
                // Request parameters print as key=value pairs joined with &.
                Print("leaderboard family", $"ApplyToRequest(mods {string.Join("+", mods.Select(m => m.Acronym))})", string.Join("&", request.Parameters.Select(p => $"{p.Key}={p.Value}")));
            }

            var noHash = new GetScoresRequest();
            // This leaderboard has a BeatmapInfo with no hashes and no mods; FamilyFor then gets a
            // plain object.
            LeaderboardFamilyPatch.ApplyToRequest(noHash, new BeatmapLeaderboard(new BeatmapInfo()));
            Print("leaderboard family", "ApplyToRequest(no mods, no hash)", string.Join("&", noHash.Parameters.Select(p => $"{p.Key}={p.Value}")));
            Print("leaderboard family", "FamilyFor(object without mods)", LeaderboardFamilyPatch.FamilyFor(new object()));

            // Two replay frames 16.5 ms apart are added before Capture, and the player holds token
            // 77.
            var score = new Score { OnlineID = 9001 };
            score.ReplayFrames.Add(new ReplayFrame(0, 256, 192, 0));
            score.ReplayFrames.Add(new ReplayFrame(16.5, 260, 190, 1));
            var player = new SubmittingPlayer(new GameplayState(new Beatmap { BeatmapInfo = beatmap }), 77);
            ReplaySubmissionPatch.Capture(player, score, score.OnlineID);
            // Attach is called twice with the same score id after Capture, so the two lines
            // compare the first and a repeated attach.
            Print("replay submission", "Capture then Attach({\"passed\":true})", ReplaySubmissionPatch.Attach("{\"passed\":true}", score.OnlineID));
            Print("replay submission", "Attach again (once only)", ReplaySubmissionPatch.Attach("{\"passed\":true}", score.OnlineID));
            // Each retry is awaited with Wait, first for the player with token 77 and then for one
            // with a null token. Each line prints how many scores that player submitted.
            ReplaySubmissionPatch.RetryScoreSubmission(player, score).Wait();
            Print("replay submission", "RetryScoreSubmission(player with a token), scores submitted", player.Submitted.Count);
            var tokenless = new SubmittingPlayer(new GameplayState(new Beatmap()), null);
            ReplaySubmissionPatch.RetryScoreSubmission(tokenless, score).Wait();
            Print("replay submission", "RetryScoreSubmission(player without a token), scores submitted", tokenless.Submitted.Count);

            // CurrentPage is read after each call, so every line shows the page the web view holds
            // at that moment. The user with id 0 and the lookup by "1234" test two ways of naming
            // a profile.
            Print("web overlays", "TryOpenWebOverlay(RankingsOverlay)", $"{WebOverlayRedirect.TryOpenWebOverlay(new RankingsOverlay())}, web view shows {SelterelNativeOverlay.CurrentPage}");
            WebOverlayRedirect.TryOpenWebOverlay(new UserProfileOverlay(new APIUser { Id = 0, Username = "night owl" }));
            Print("web overlays", "TryOpenWebOverlay(UserProfileOverlay, user without id)", SelterelNativeOverlay.CurrentPage);
            WebOverlayRedirect.TryOpenWebOverlay(new UserProfileOverlay(null, new GetUserRequest("1234")));
            Print("web overlays", "TryOpenWebOverlay(UserProfileOverlay, lookup 1234)", SelterelNativeOverlay.CurrentPage);
            // For an object that is not an overlay, the return value is printed along with the
            // page left by the previous call.
            Print("web overlays", "TryOpenWebOverlay(unknown overlay)", $"{WebOverlayRedirect.TryOpenWebOverlay(new object())}, web view still shows {SelterelNativeOverlay.CurrentPage}");

            var login = new LoginOverlay();
            var osuGame = new OsuGame();
            var userButton = new ToolbarUserButton(new APIUser { Id = 4242, Username = "drarazo" }, login);
            // ConfigureUserButton runs first, then ConfigureUserButtonWithGame links the same
            // button to osuGame. Action is then invoked directly, as a click would invoke it, and
            // the ! asserts it has been set.
            ToolbarPatch.ConfigureUserButton(userButton);
            Print("toolbar", "ConfigureUserButton(user 4242): web view user", SelterelNativeOverlay.CurrentUserId);
            ToolbarPatch.ConfigureUserButtonWithGame(userButton, osuGame);
            userButton.Action!();
            Print("toolbar", "click on the user button: profiles opened", string.Join(", ", osuGame.ShownUsers.Select(u => u.Username)));
            // A user with id 1 named Guest uses the same login overlay. The line shows whether
            // login became visible and how many profiles osuGame has opened in total.
            var guestButton = new ToolbarUserButton(new APIUser { Id = 1, Username = "Guest" }, login);
            ToolbarPatch.ConfigureUserButtonWithGame(guestButton, osuGame);
            guestButton.Action!();
            Print("toolbar", "click as a guest: login shown, profiles opened", $"{login.IsVisible}, {osuGame.ShownUsers.Count}");
            // The supporter quests button starts at 40 × 40 and auto-sizes on X. The printed
            // alpha, width, auto-size axes, RemoveWhenNotAlive and LifetimeEnd show what
            // ConfigureButton left, and a plain 40 × 40 container serves as the comparison.
            var quests = new ToolbarSupporterQuestsButton { Size = new Vector2(40, 40), AutoSizeAxes = Axes.X };
            ToolbarPatch.ConfigureButton(quests);
            Print("toolbar", "ConfigureButton(supporter quests): alpha, width, auto size, remove, lifetime end", $"{quests.Alpha}, {quests.Width}, {quests.AutoSizeAxes}, {quests.RemoveWhenNotAlive}, {quests.LifetimeEnd}");
            var otherButton = new Container<Drawable> { Size = new Vector2(40, 40) };
            ToolbarPatch.ConfigureButton(otherButton);
            Print("toolbar", "ConfigureButton(another button): alpha, width", $"{otherButton.Alpha}, {otherButton.Width}");

            var colours = new OsuColour();
            // Four colours are printed after the theme is applied; then one colour is resolved by
            // name and the hue is read.
            LivePpCounterPatch.ApplyOsuTheme(colours);
            Print("theme", "ApplyOsuTheme: Pink, PinkDark, Blue, GreySeaFoam", $"{colours.Pink}, {colours.PinkDark}, {colours.Blue}, {colours.GreySeaFoam}");
            Print("theme", "ResolveOsuThemeColor(GreyCyanLighter)", LivePpCounterPatch.ResolveOsuThemeColor("GreyCyanLighter"));
            Print("theme", "GetOsuThemeHue()", LivePpCounterPatch.GetOsuThemeHue());
            // This is fixed text again; the line only shows that ApplyOsuTheme returns for an
            // object with no colours.
            LivePpCounterPatch.ApplyOsuTheme(new object());
            Print("theme", "ApplyOsuTheme(object without colours)", "left alone");

            // The panel starts with CentreLeft anchor and origin and relative positioning on both
            // axes at (0.5, 0.25). A plain Drawable with the same anchor at x 3 serves as the
            // comparison.
            var panel = new OnlineUserGridPanel { Anchor = Anchor.CentreLeft, Origin = Anchor.CentreLeft, RelativePositionAxes = Axes.Both, X = 0.5f, Y = 0.25f };
            LivePpCounterPatch.FixOnlineUserPanel(panel);
            Print("online users", "FixOnlineUserPanel: anchor, origin, relative axes, position, left margin", $"{panel.Anchor}, {panel.Origin}, {panel.RelativePositionAxes}, {panel.Position}, {panel.Margin.Left}");
            var notPanel = new Drawable { Anchor = Anchor.CentreLeft, X = 3 };
            LivePpCounterPatch.FixOnlineUserPanel(notPanel);
            Print("online users", "FixOnlineUserPanel(another drawable): anchor, x", $"{notPanel.Anchor}, {notPanel.X}");
            var api = new APIAccess();
            // The local user is 4242 and the presences hold users 7 and 19. User 23 is added to
            // the same dictionary between the two refreshes.
            api.LocalUser.Value = new APIUser { Id = 4242 };
            var presences = new Dictionary<int, UserPresence> { [7] = new UserPresence(), [19] = new UserPresence() };
            var list = new RealtimeOnlineUserList(new MetadataClient(api), presences);
            LivePpCounterPatch.RefreshRealtimeUserList(list);
            presences[23] = new UserPresence();
            LivePpCounterPatch.RefreshRealtimeUserList(list);
            Print("online users", "RefreshRealtimeUserList twice (23 came online between): users shown", string.Join(", ", list.Users));

            var difficultyAdjust = new ModDifficultyAdjust();
            // Five mods of different types are checked, one of them a difficulty adjust instance
            // that is changed below.
            foreach (var mod in new Mod[] { new Mod("HD", ModType.DifficultyIncrease), new Mod("AT", ModType.Automation), new Mod("WU", ModType.Fun), new Mod("BR", ModType.Fun), difficultyAdjust })
                Print("mod rules", $"IsRankedMod({mod.Acronym}, {mod.Type})", LivePpCounterPatch.IsRankedMod(mod));
            Print("mod rules", "HasUnrankedMods(HD, AT)", LivePpCounterPatch.HasUnrankedMods(new[] { new Mod("HD", ModType.DifficultyIncrease), new Mod("AT", ModType.Automation) }));
            // The same DA instance is changed in two steps, AR 9.5 first and then CS 3 as well, so
            // the second check sees both values set.
            difficultyAdjust.ApproachRate.Value = 9.5f;
            Print("mod rules", "DA with AR 9.5: HasRankedDifficultyAdjust, HasDisallowedDifficultyAdjust", $"{LivePpCounterPatch.HasRankedDifficultyAdjust(new[] { difficultyAdjust })}, {LivePpCounterPatch.HasDisallowedDifficultyAdjust(new[] { difficultyAdjust })}");
            difficultyAdjust.CircleSize.Value = 3;
            Print("mod rules", "DA with CS 3 too: HasDisallowedDifficultyAdjust, IsRankedMod", $"{LivePpCounterPatch.HasDisallowedDifficultyAdjust(new[] { difficultyAdjust })}, {LivePpCounterPatch.IsRankedMod(difficultyAdjust)}");
            // The first argument is 64 with rates 1.2 and 0.8, then 256 with a null rate.
            Print("mod rules", "ResolveSpeedRate(DT, 1.2)", LivePpCounterPatch.ResolveSpeedRate(64, 1.2));
            Print("mod rules", "ResolveSpeedRate(DT, 0.8)", LivePpCounterPatch.ResolveSpeedRate(64, 0.8));
            Print("mod rules", "ResolveSpeedRate(HT, none)", LivePpCounterPatch.ResolveSpeedRate(256, null));
            var filtered = LivePpCounterPatch.FilterAutomationMods(new Mod[] { new Mod("HD", ModType.DifficultyIncrease), new Mod("RX", ModType.Automation), new ModDoubleTime(), new Mod("AP", ModType.Automation) });
            // The result's runtime type name is printed before the mods it holds.
            Print("mod rules", "FilterAutomationMods(HD, RX, DT, AP)", $"{filtered.GetType().Name} {string.Join(", ", filtered.Cast<Mod>())}");
            var relax = new Mod("RX", ModType.Automation);
            // The same relax mod is passed twice, and ReferenceEquals shows whether the same
            // object comes back.
            var allowFailure = LivePpCounterPatch.GetRelaxAllowFailure(relax);
            Print("mod rules", "GetRelaxAllowFailure(RX): type, value, same on the second call", $"{allowFailure.GetType().Name}, {allowFailure}, {ReferenceEquals(allowFailure, LivePpCounterPatch.GetRelaxAllowFailure(relax))}");
        }

        /// <summary>Asks again every 50 ms, for up to 5 seconds, until the answer is done.</summary>
        private static string waitFor(Func<string> read, Func<string, bool> done)
        {
            // read runs once before any waiting, so a value that is already done returns at once.
            // After 100 more reads, the last value is returned even if it never became done.
            string value = read();
            for (int i = 0; i < 100 && !done(value); i++)
            {
                Thread.Sleep(50);
                value = read();
            }

            return value;
        }

        public static void RunServerJobs()
        {
            Console.WriteLine("== Part 003: hooks against the game's server (stand-in) ==");
            // The server is given two beatmaps, 4001 in set 901 and 4002 in set 902, and is
            // disposed when the method returns.
            using var server = new GameServer.ApiServer(new[] { new GameServer.Beatmap(4001, 901, "c0ffee01", "ranked", 250), new GameServer.Beatmap(4002, 902, "c0ffee02", "loved", 180) });
            // GAME_SERVER_URL is set to the server's address before ApiRoot is read.
            Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
            Print("live PP", "ApiRoot (GAME_SERVER_URL)", WebOverlayRedirect.ApiRoot);

            // held carries online id 4001 and checksum c0ffee01, matching the server's first
            // beatmap. byChecksum has no online id but carries the server's second checksum, and
            // unknown carries a checksum the server was not given.
            var held = new BeatmapInfo { DifficultyName = "Insane", OnlineID = 4001, MaxCombo = 700, MD5Hash = "c0ffee01", Metadata = { Author = { Username = "lamplighter" } }, BeatmapSet = { OnlineID = 901 } };
            var byChecksum = new BeatmapInfo { DifficultyName = "Hard", MaxCombo = 400, MD5Hash = "c0ffee02", Metadata = { Author = { Username = "tidewalker" } } };
            var unknown = new BeatmapInfo { DifficultyName = "Normal", MD5Hash = "0badc0de", Metadata = { Author = { Username = "nobody" } } };

            // The score has 480 + 12 + 2 + 1 = 495 judged results at 98.76% accuracy, with HD as
            // its only mod.
            var score = new ScoreInfo
            {
                Accuracy = 0.9876,
                MaxCombo = 512,
                BeatmapInfo = held,
                BeatmapHash = held.MD5Hash,
                Mods = new[] { new Mod("HD", ModType.DifficultyIncrease) },
                Statistics = { [HitResult.Great] = 480, [HitResult.Ok] = 12, [HitResult.Meh] = 2, [HitResult.Miss] = 1 },
            };
            var local = new PerformanceAttributes { Total = 201.5 };
            var difficulty = new DifficultyAttributes();
            // The first call and the polled calls get identical inputs. Polling stops once the
            // printed value differs from the local total of 201.5, or after about 5 s.
            Print("live PP", "AdjustPerformance(first frame of a play on a held map)", LivePpCounterPatch.AdjustPerformance(local, difficulty, score));
            Print("live PP", "AdjustPerformance(same score state, once the server answered)",
                waitFor(() => LivePpCounterPatch.AdjustPerformance(local, difficulty, score).ToString(), v => v != "201.5"));
            // Adding AT is the only change between this call and the previous one.
            score.Mods = new[] { new Mod("HD", ModType.DifficultyIncrease), new Mod("AT", ModType.Automation) };
            Print("live PP", "AdjustPerformance(a play with an unranked mod)", LivePpCounterPatch.AdjustPerformance(local, difficulty, score));

            var songSelect = new SoloSongSelect();
            foreach (var (what, beatmap) in new[] { ("held map, DT", held), ("map with no id, found by checksum", byChecksum), ("map the server does not know", unknown) })
            {
                // Each panel gets DT and is added to song select before its first update.
                var panel = new BeatmapPanel(beatmap, new ModDoubleTime());
                songSelect.Add(panel);
                LivePpCounterPatch.UpdatePanelBeatmapPp(panel);
                Print("song select PP", $"UpdatePanelBeatmapPp({what}), first", string.Join(" / ", panel.RowTexts));
                // The panel is updated again on every poll until no row text contains
                // "calculating".
                string line = waitFor(() =>
                {
                    LivePpCounterPatch.UpdatePanelBeatmapPp(panel);
                    return string.Join(" / ", panel.RowTexts);
                }, v => !v.Contains("calculating"));
                Print("song select PP", $"UpdatePanelBeatmapPp({what}), answered", $"{panel.DifficultyText}: {line}");
                // The author text is polled until it contains a middle dot. For the unknown map
                // the condition is already true, so only one read is taken.
                Print("song select PP", $"UpdatePanelBeatmapPp({what}), author line", waitFor(() =>
                {
                    LivePpCounterPatch.UpdatePanelBeatmapPp(panel);
                    return panel.AuthorText;
                }, v => beatmap == unknown || v.Contains('·')));
            }

            // The display shows the held beatmap with HT.
            var display = new SelectedBeatmapDisplay(new Beatmap { BeatmapInfo = held }, new ModHalfTime());
            songSelect.Add(display);
            LivePpCounterPatch.UpdateSongSelectPp(display);
            // The cache file is LocalApplicationData/Galvero/Cache/select-pp.json. A missing file
            // reads as an empty string, and polling stops once the text contains |256|0.7500|.
            string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvero", "Cache", "select-pp.json");
            string cached = waitFor(() => File.Exists(cacheFile) ? File.ReadAllText(cacheFile) : "", v => v.Contains("|256|0.7500|"));
            Print("song select PP", "UpdateSongSelectPp(HT): display text", display.DifficultyText);
            Print("song select PP", "UpdateSongSelectPp(HT): select-pp.json", cached);

            // Website links are built for the three beatmaps, and the last line prints how many
            // requests the server answered during the whole method.
            Print("beatmap links", "BuildBeatmapWebsiteUrl(held map)", LivePpCounterPatch.BuildBeatmapWebsiteUrl(held));
            Print("beatmap links", "BuildBeatmapWebsiteUrl(map with no id, found by checksum)", LivePpCounterPatch.BuildBeatmapWebsiteUrl(byChecksum));
            Print("beatmap links", "BuildBeatmapWebsiteUrl(map the server does not know)", LivePpCounterPatch.BuildBeatmapWebsiteUrl(unknown));
            Print("game server", "requests the server answered", server.Requests.Count);
        }
    }
}
