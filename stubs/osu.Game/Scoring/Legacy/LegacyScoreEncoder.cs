// Stand-in of the game's score encoder: replay frames in a plain encoding of this stand-in's own, one "time|x|y|buttons," entry a frame, as UTF-8.
using System.Globalization;
using System.Linq;
using System.Text;
using osu.Game.Beatmaps;

namespace osu.Game.Scoring.Legacy
{
    public class LegacyScoreEncoder
    {
        private readonly Score score;

        public LegacyScoreEncoder(Score score, Beatmap beatmap)
        {
            this.score = score;
        }

        public byte[] EncodeReplayData()
        {
            return Encoding.UTF8.GetBytes(string.Concat(score.ReplayFrames.Select(f =>
                string.Create(CultureInfo.InvariantCulture, $"{f.Time}|{f.X}|{f.Y}|{f.Buttons},"))));
        }
    }
}
