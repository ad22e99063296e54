// Stand-in of the game's submitting player: its submission token, the gameplay state and score submission.
using System.Collections.Generic;
using System.Threading.Tasks;
using osu.Game.Beatmaps;
using osu.Game.Scoring;

namespace osu.Game.Screens.Play
{
    public class GameplayState
    {
        public GameplayState(Beatmap beatmap)
        {
            Beatmap = beatmap;
        }

        public Beatmap Beatmap { get; }
    }

    public class SubmittingPlayer
    {
        private readonly long? token;

        public SubmittingPlayer(GameplayState gameplayState, long? token)
        {
            GameplayState = gameplayState;
            this.token = token;
        }

        public GameplayState GameplayState { get; }

        /// <summary>The scores submitted, in order.</summary>
        public List<Score> Submitted { get; } = new List<Score>();

        private bool handleTokenRetrieval() => token != null;

        private Task submitScore(Score score)
        {
            Submitted.Add(score);
            return Task.CompletedTask;
        }
    }
}
