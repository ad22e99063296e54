using osu.Game.Online.API.Requests.Responses;
using osu.Game.Online.Platform;
using osu.Game.Platform;

namespace Tests
{
    public class Part005Tests
    {
        [Fact]
        public void AttestationGivesNoSubmissionWithoutKeyExpiredOrMissingChallenge()
        {
            PlatformBootstrap.Initialize();
            // The second call must not register again, so the count stays at one.
            PlatformBootstrap.Initialize();
            Assert.Equal(1, RuntimeExtension.Registrations);

            var score = new SoloScoreInfo { TotalScore = 1000, TotalScoreWithoutMods = 900 };
            var live = new APIClientStateChallenge { Value = "c", KeyId = "k", ExpiresAt = DateTime.UtcNow.AddMinutes(5) };
            // Expired one second before now, so it is already past its expiry when used.
            var expired = new APIClientStateChallenge { Value = "c", KeyId = "k", ExpiresAt = DateTime.UtcNow.AddSeconds(-1) };

            RuntimeExtension.BeginSession(live);
            Assert.Null(RuntimeExtension.CreateSubmission(score, 1, live));
            Assert.Null(RuntimeExtension.CreateSubmission(score, 2, expired));

            // Also covers a session begun with no challenge at all.
            RuntimeExtension.BeginSession(null);
            Assert.Null(RuntimeExtension.CreateSubmission(score, 3, null));
        }
    }
}
