// Stand-in of the game's beatmap and its information.
namespace osu.Game.Beatmaps
{
    public class BeatmapInfo
    {
        public string? MD5Hash { get; set; }

        public string? Hash { get; set; }
    }

    public class Beatmap
    {
        public BeatmapInfo BeatmapInfo { get; set; } = new BeatmapInfo();
    }
}
