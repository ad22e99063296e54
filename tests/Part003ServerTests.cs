using System.Globalization;
using osu.Game.Beatmaps;
using osu.Game.Rulesets.Difficulty;
using osu.Game.Rulesets.Mods;
using osu.Game.Scoring;
using osu.Game.Screens.Select;
using Selterel.LazerPatch;

namespace Tests
{
    /// <summary>The game's server stand-in on 127.0.0.1, which GAME_SERVER_URL points the hooks at while these tests run.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Each entry holds a beatmap id, set id, checksum, status, and the value the pp answers
        /// derive from (300 for 6001 in the live counter test).
        /// </summary>
        public readonly GameServer.ApiServer Server = new GameServer.ApiServer(new[]
        {
            new GameServer.Beatmap(6001, 601, "aa01", "ranked", 300),
            new GameServer.Beatmap(6002, 602, "aa02", "approved", 200),
            new GameServer.Beatmap(6003, 603, "aa03", "ranked", 100),
            new GameServer.Beatmap(6004, 604, "aa04", "ranked", 400),
            new GameServer.Beatmap(6005, 605, "aa05", "loved", 120),
        });

        public ServerFixture()
        {
            // Set before any test runs, so every hook call reaches the local server.
            Environment.SetEnvironmentVariable("GAME_SERVER_URL", Server.Url);
        }

        public void Dispose()
        {
            // Cleared so the variable does not outlive the server.
            Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
            Server.Dispose();
        }
    }

    public class Part003ServerTests : IClassFixture<ServerFixture>
    {
        private readonly GameServer.ApiServer server;

        public Part003ServerTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        private static string waitFor(Func<string> read, Func<string, bool> done)
        {
            string value = read();
            // Polls at most 100 times at 50 ms, about 5 seconds, and returns the last value even
            // if never done, so the assert shows what was last seen.
            for (int i = 0; i < 100 && !done(value); i++)
            {
                Thread.Sleep(50);
                value = read();
            }

            return value;
        }

        private static string selectPpFile(Func<string, bool> done)
        {
            string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvero", "Cache", "select-pp.json");
            // A missing cache file reads as empty until it is written.
            return waitFor(() => File.Exists(cacheFile) ? File.ReadAllText(cacheFile) : "", done);
        }

        private static BeatmapInfo map(int id, string checksum) => new BeatmapInfo { DifficultyName = "Extra", OnlineID = id, MD5Hash = checksum, Metadata = { Author = { Username = "someone" } } };

        private static string panelLine(BeatmapPanel panel) => waitFor(() =>
        {
            LivePpCounterPatch.UpdatePanelBeatmapPp(panel);
            // Each read reruns the update, since the panel changes only when updated.
            return string.Join(" / ", panel.RowTexts);
        }, v => !v.Contains("calculating"));

        private static double[] values(string line) =>
            line.Split('|').Select(part => double.Parse(part.Trim().Split(' ')[^1].Replace("pp", ""), CultureInfo.InvariantCulture)).ToArray();

        private static ScoreInfo score(BeatmapInfo beatmap, int greats) => new ScoreInfo
        {
            Accuracy = 0.95,
            MaxCombo = 100,
            BeatmapInfo = beatmap,
            Statistics = { [HitResult.Great] = greats, [HitResult.Ok] = 10, [HitResult.Miss] = 2 },
        };

        [Fact]
        public void LiveCounterShowsServerValueOnceCached()
        {
            var local = new PerformanceAttributes { Total = 150 };
            var play = score(map(6001, "aa01"), 90);
            // The first call starts a request and shows the local value meanwhile.
            Assert.Equal(150, LivePpCounterPatch.AdjustPerformance(local, new DifficultyAttributes(), play));
            string answered = waitFor(() => LivePpCounterPatch.AdjustPerformance(local, new DifficultyAttributes(), play).ToString(CultureInfo.InvariantCulture), v => v != "150");
            // 300 × 0.95⁷ ≈ 209.5.
            Assert.Equal(Math.Round(300 * Math.Pow(0.95, 5) * Math.Pow(0.95, 2), 2).ToString(CultureInfo.InvariantCulture), answered);
            // the next score state shows that server value, not the local one, while its own request runs
            play.Statistics[HitResult.Great] = 91;
            Assert.Equal(answered, LivePpCounterPatch.AdjustPerformance(local, new DifficultyAttributes(), play).ToString(CultureInfo.InvariantCulture));

            play.Mods = new[] { new Mod("AT", ModType.Automation) };
            // A score with autoplay reads 0.
            Assert.Equal(0, LivePpCounterPatch.AdjustPerformance(local, new DifficultyAttributes(), play));
        }

        [Fact]
        public void LiveCounterHoldsAFailedMapForThirtySeconds()
        {
            var local = new PerformanceAttributes { Total = 80 };
            var missing = map(6100, "aa99");
            // past the live counter's 100 ms request throttle
            Thread.Sleep(150);
            LivePpCounterPatch.AdjustPerformance(local, new DifficultyAttributes(), score(missing, 50));
            waitFor(() => server.Requests.Count(r => r.StartsWith("/beatmap/6100/pp")).ToString(), v => v == "1");
            Thread.Sleep(300);

            server.Add(new GameServer.Beatmap(6100, 700, "aa99", "ranked", 90));
            // After the map fails once, calls keep showing the local 80 and send no new request,
            // even once the server has the map.
            Assert.Equal(80, LivePpCounterPatch.AdjustPerformance(local, new DifficultyAttributes(), score(missing, 51)));
            Thread.Sleep(300);
            Assert.Equal(80, LivePpCounterPatch.AdjustPerformance(local, new DifficultyAttributes(), score(missing, 52)));
            Thread.Sleep(300);
            Assert.Equal(1, server.Requests.Count(r => r.StartsWith("/beatmap/6100/pp")));
        }

        [Fact]
        public void LiveRulesNeverRewindAndFallBackSafely()
        {
            // A result older than the latest request is dropped, and a result for request 0 is
            // never accepted.
            Assert.False(LivePpCounterPatch.ShouldAcceptLiveResult(40, 41));
            Assert.True(LivePpCounterPatch.ShouldAcceptLiveResult(41, 41));
            Assert.False(LivePpCounterPatch.ShouldAcceptLiveResult(0, 0));
            Assert.Equal(12.5, LivePpCounterPatch.ChooseLivePp(12.5, 30));
            // A non-positive server value falls back to the local one, and two negatives give 0.
            Assert.Equal(30, LivePpCounterPatch.ChooseLivePp(0, 30));
            Assert.Equal(0, LivePpCounterPatch.ChooseLivePp(-1, -2));
            // Accuracy is cut to two decimals in the key, so 98.7649 and 98.76 share one cache
            // entry.
            Assert.Equal(LivePpCounterPatch.BuildLiveCacheKey("h", 1, 0, 64, 10, 0, 98.7649, 9, 1, 0, 0, 0, 1.5),
                LivePpCounterPatch.BuildLiveCacheKey("h", 1, 0, 64, 10, 0, 98.76, 9, 1, 0, 0, 0, 1.5));
            Assert.Equal(5, LivePpCounterPatch.CalculatePassedObjects(0, 1, 1, 1, 5, 5, 2));
            Assert.Equal(15, LivePpCounterPatch.CalculatePassedObjects(3, 1, 1, 1, 5, 5, 2));
            // A NaN local total shows as 0.
            Assert.Equal(0, LivePpCounterPatch.SafeLocalFallback(new PerformanceAttributes { Total = double.NaN }));
        }

        [Fact]
        public void SongSelectPanelShowsLineStatusAndCachesIt()
        {
            var songSelect = new SoloSongSelect();
            var panel = new BeatmapPanel(map(6002, "aa02"));
            songSelect.Add(panel);
            LivePpCounterPatch.UpdatePanelBeatmapPp(panel);
            // Until the answer arrives, the panel shows one placeholder row.
            Assert.Equal("PP: calculating...", Assert.Single(panel.RowTexts));
            // the answer reaches the text on the game's update pass, not on the request's thread
            selectPpFile(v => v.Contains("select|aa02|"));
            Thread.Sleep(200);
            // Even with the file written, the text stays unchanged until the scheduled work runs.
            Assert.Equal("PP: calculating...", Assert.Single(panel.RowTexts));
            songSelect.RunScheduled();
            string line = Assert.Single(panel.RowTexts);
            // For a 200 pp map, 99% gives 190.2, 98% gives 180.78 and 95% gives 154.76.
            Assert.Equal("PP: 100% 200pp | 99% 190.2pp | 98% 180.78pp | 95% 154.76pp", line);
            Assert.Equal("mapped by someone · Approved", waitFor(() =>
            {
                LivePpCounterPatch.UpdatePanelBeatmapPp(panel);
                return panel.AuthorText;
            }, v => v.Contains('·')));

            // The key holds the checksum, the online id, two zero fields, the rate to four
            // decimals and a flag.
            string entry = $"\"select|aa02|6002|0|0|1.0000|False\":\"{line}\"";
            Assert.Contains(entry, selectPpFile(v => v.Contains(entry)));

            // the same panel outside song select is left alone
            var outside = new BeatmapPanel(map(6002, "aa02"));
            LivePpCounterPatch.UpdatePanelBeatmapPp(outside);
            Assert.Empty(outside.RowTexts);
        }

        [Fact]
        public void SongSelectPanelFindsMapByChecksumAndKeepsUnavailableMarkerOutOfFile()
        {
            var songSelect = new SoloSongSelect();
            var unknown = new BeatmapPanel(map(0, "ff05"));
            var byChecksum = new BeatmapPanel(map(0, "aa05"));
            songSelect.Add(unknown);
            songSelect.Add(byChecksum);
            // A checksum the server does not know shows "PP: --".
            Assert.Equal("PP: --", panelLine(unknown));
            string line = panelLine(byChecksum);
            // With online id 0, the map is found by checksum aa05.
            Assert.StartsWith("PP: 100% 120pp", line);
            Assert.Equal("mapped by someone · Loved", waitFor(() =>
            {
                LivePpCounterPatch.UpdatePanelBeatmapPp(byChecksum);
                return byChecksum.AuthorText;
            }, v => v.Contains('·')));

            string written = selectPpFile(v => v.Contains("select|aa05|0|"));
            Assert.Contains($"\"select|aa05|0|0|0|1.0000|False\":\"{line}\"", written);
            // The unavailable marker is never written to the cache file.
            Assert.DoesNotContain("PP: --", written);
        }

        [Fact]
        public void DifficultyAdjustScalesSelectValues()
        {
            var songSelect = new SoloSongSelect();
            var plain = new BeatmapPanel(map(6003, "aa03"), new ModDoubleTime());
            var adjust = new ModDifficultyAdjust();
            adjust.ApproachRate.Value = 10;
            var adjusted = new BeatmapPanel(map(6003, "aa03"), new ModDoubleTime(), adjust);
            songSelect.Add(plain);
            songSelect.Add(adjusted);

            double[] full = values(panelLine(plain));
            double[] penalised = values(panelLine(adjusted));
            // An approach rate set through DifficultyAdjust scales every accuracy value by 0.92,
            // rounded to two decimals.
            Assert.Equal(full.Select(v => Math.Round(v * 0.92, 2)), penalised);
        }

        [Fact]
        public void SongSelectDisplayKeyMatchesPanelsUnderCommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Under a comma decimal culture, the display and the panel must still build the
                // same cache key.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var songSelect = new SoloSongSelect();
                var display = new SelectedBeatmapDisplay(new Beatmap { BeatmapInfo = map(6004, "aa04") }, new ModDoubleTime());
                songSelect.Add(display);
                LivePpCounterPatch.UpdateSongSelectPp(display);
                // The display's difficulty name is left as it is.
                Assert.Equal("Extra", display.DifficultyText);
                selectPpFile(v => v.Contains("select|aa04"));

                var panel = new BeatmapPanel(map(6004, "aa04"), new ModDoubleTime());
                songSelect.Add(panel);
                LivePpCounterPatch.UpdatePanelBeatmapPp(panel);
                // The panel reads the display's cached line at once instead of showing the
                // placeholder.
                Assert.StartsWith("PP: 100% 900pp", Assert.Single(panel.RowTexts));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void BeatmapWebsiteUrlLooksUpMissingIds()
        {
            // With only a checksum, the ids are looked up, so aa03 gives set 603 and map 6003.
            Assert.Equal("https://lobby.example/beatmapsets/603/6003", LivePpCounterPatch.BuildBeatmapWebsiteUrl(new BeatmapInfo { MD5Hash = "aa03" }));
            // Known ids are used as they stand without a lookup, since bb11 is not on the server.
            Assert.Equal("https://lobby.example/beatmapsets/611/6011", LivePpCounterPatch.BuildBeatmapWebsiteUrl(new BeatmapInfo { MD5Hash = "bb11", OnlineID = 6011, BeatmapSet = { OnlineID = 611 } }));
            // An unknown map falls back to the search page.
            Assert.Equal("https://rhythm-server.example/beatmaps/search", LivePpCounterPatch.BuildBeatmapWebsiteUrl(new BeatmapInfo { MD5Hash = "ffff" }));
        }
    }
}
