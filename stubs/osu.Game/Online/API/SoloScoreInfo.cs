// Stand-in of the game's score as it is submitted: only what the client-state attestation reads.
using osu.Game.Online.Rooms;

namespace osu.Game.Online.API.Requests.Responses
{
    public class SoloScoreInfo
    {
        public GameplayIntegrity? GameplayIntegrity { get; set; }

        public int RulesetID { get; set; }

        public long TotalScore { get; set; }

        public long TotalScoreWithoutMods { get; set; }
    }
}
