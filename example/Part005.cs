// Part 005: the game's client-state attestation, with the example playing the game.
using osu.Game.Online.API.Requests.Responses;
using osu.Game.Online.Platform;
using osu.Game.Platform;
using static Example.Program;

namespace Example
{
    /// <summary>
    /// Runs the attestation calls in a fixed order, passes each result through Program.Print, and
    /// never catches exceptions, so a throwing call ends the run.
    /// </summary>
    public static class Part005
    {
        public static void Run()
        {
            Console.WriteLine("== Part 005: client-state attestation ==");

            PlatformBootstrap.Initialize();
            Print("attestation", "Initialize, registrations", RuntimeExtension.Registrations);
            // The second Initialize call prints the registration count again, so the output shows
            // what a repeated call does to it.
            PlatformBootstrap.Initialize();
            Print("attestation", "Initialize again, registrations", RuntimeExtension.Registrations);

            // Both challenges share KeyId; one expires five minutes after DateTime.UtcNow and the
            // other expired a minute before it.
            var live = new APIClientStateChallenge { Value = "challenge-1", KeyId = "key-1", ExpiresAt = DateTime.UtcNow.AddMinutes(5) };
            var expired = new APIClientStateChallenge { Value = "challenge-0", KeyId = "key-1", ExpiresAt = DateTime.UtcNow.AddMinutes(-1) };
            var score = new SoloScoreInfo { RulesetID = 0, TotalScore = 987654, TotalScoreWithoutMods = 900000 };

            RuntimeExtension.BeginSession(live);
            Print("attestation", "submission under a live challenge (no key present)", describe(RuntimeExtension.CreateSubmission(score, 1001, live)));
            Print("attestation", "submission under an expired challenge (expired)", describe(RuntimeExtension.CreateSubmission(score, 1002, expired)));
            // Here the session starts with null, and the third submission also passes null as its
            // challenge.
            RuntimeExtension.BeginSession(null);
            Print("attestation", "session with no challenge, then a submission", describe(RuntimeExtension.CreateSubmission(score, 1003, null)));
        }

        /// <summary>
        /// A null submission prints as "no submission"; otherwise only its Proof is shown.
        /// </summary>
        private static string describe(APIClientStateSubmission? submission) =>
            submission == null ? "no submission" : $"submission proof={submission.Proof}";
    }
}
