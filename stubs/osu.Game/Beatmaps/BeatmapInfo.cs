// Stand-in of the game's beatmap and its information.
using osu.Game.Online.API.Requests.Responses;

namespace osu.Game.Beatmaps
{
    public class BeatmapInfo
    {
        public string DifficultyName { get; set; } = string.Empty;

        public int OnlineID { get; set; }

        public int MaxCombo { get; set; }

        public string? MD5Hash { get; set; }

        public string? Hash { get; set; }

        public RulesetInfo Ruleset { get; set; } = new RulesetInfo();

        public BeatmapMetadata Metadata { get; set; } = new BeatmapMetadata();

        public BeatmapSetInfo BeatmapSet { get; set; } = new BeatmapSetInfo();
    }

    public class BeatmapMetadata
    {
        public APIUser Author { get; set; } = new APIUser();
    }

    public class BeatmapSetInfo
    {
        public int OnlineID { get; set; }
    }

    public class RulesetInfo
    {
        public int OnlineID { get; set; }
    }

    public class Beatmap
    {
        public BeatmapInfo BeatmapInfo { get; set; } = new BeatmapInfo();
    }
}
