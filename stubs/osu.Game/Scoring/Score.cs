// Stand-in of the game's score with its replay frames.
using System.Collections.Generic;

namespace osu.Game.Scoring
{
    public record ReplayFrame(double Time, float X, float Y, int Buttons);

    public class Score
    {
        public long OnlineID { get; set; }

        public List<ReplayFrame> ReplayFrames { get; } = new List<ReplayFrame>();
    }
}
