// Stand-in of the game's runtime extension point: it keeps what was registered, and the game calls it at session start and score submission.
using System;
using osu.Game.Online.API.Requests.Responses;

namespace osu.Game.Online.Platform
{
    public static class RuntimeExtension
    {
        private static Action<APIClientStateChallenge>? beginSession;
        private static Func<SoloScoreInfo, long, APIClientStateChallenge?, APIClientStateSubmission?>? createSubmission;

        public static int Registrations { get; private set; }

        public static void Register(Action<APIClientStateChallenge> beginSession, Func<SoloScoreInfo, long, APIClientStateChallenge?, APIClientStateSubmission?> createSubmission)
        {
            RuntimeExtension.beginSession = beginSession;
            RuntimeExtension.createSubmission = createSubmission;
            Registrations++;
        }

        public static void BeginSession(APIClientStateChallenge? challenge) => beginSession?.Invoke(challenge!);

        public static APIClientStateSubmission? CreateSubmission(SoloScoreInfo score, long scoreId, APIClientStateChallenge? challenge) =>
            createSubmission?.Invoke(score, scoreId, challenge);
    }
}
