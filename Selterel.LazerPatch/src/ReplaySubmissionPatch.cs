/*
 * Uses reflection on a player object and a score to re-run token retrieval and score submission,
 * and to encode the score's replay for a later upload. Capture stores a Base64 replay per score id
 * in a shared concurrent map, and Attach removes that entry and writes it into the submission
 * JSON. Capture must therefore run before Attach for the same id, and each stored replay is
 * attached at most once. Member and method lookups walk the class chain and include non-public
 * members. RetryScoreSubmission and Capture turn any exception into a no-op.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Selterel.LazerPatch;

public static class ReplaySubmissionPatch
{
    /// <summary>
    /// Written by Capture and removed by Attach; an id that is never attached keeps its replay
    /// here.
    /// </summary>
    private static readonly ConcurrentDictionary<long, string> replays = new();

    /// <summary>
    /// Submits only if token retrieval returned true and the token member is then non-null. A
    /// missing method, a false result or an exception all yield a completed task, so the caller can
    /// await without handling errors.
    /// </summary>
    public static Task RetryScoreSubmission(object player, object score)
    {
        try
        {
            var retrieveToken = FindMethod(player, "handleTokenRetrieval");
            if (retrieveToken is null || retrieveToken.Invoke(player, null) is not bool retrieved || !retrieved)
                return Task.CompletedTask;

            if (GetMember(player, "token") is null)
                return Task.CompletedTask;

            var submit = FindMethod(player, "submitScore");
            // Returns the submit method's own task so the caller awaits the real submission; a
            // non-Task return also becomes a completed task.
            return submit?.Invoke(player, new[] { score }) as Task ?? Task.CompletedTask;
        }
        catch
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Encodes from the score plus the beatmap held by the player's GameplayState. The encoder type
    /// is looked up in the score's own assembly, using its first two-parameter constructor.
    /// </summary>
    public static void Capture(object player, object score, long scoreId)
    {
        try
        {
            var gameplayState = GetMember(player, "GameplayState");
            var beatmap = gameplayState is null ? null : GetMember(gameplayState, "Beatmap");
            if (beatmap is null) return;
            var encoderType = score.GetType().Assembly.GetType("osu.Game.Scoring.Legacy.LegacyScoreEncoder");
            var ctor = encoderType?.GetConstructors().FirstOrDefault(candidate => candidate.GetParameters().Length == 2);
            var encode = encoderType?.GetMethod("EncodeReplayData");
            if (ctor is null || encode is null) return;
            var encoder = ctor.Invoke(new[] { score, beatmap });
            // Null, non-byte[] or empty results store nothing, so Attach later leaves that id's
            // JSON unchanged.
            if (encode.Invoke(encoder, null) is byte[] replay && replay.Length > 0)
                replays[scoreId] = Convert.ToBase64String(replay);
        }
        catch { }
    }

    /// <summary>
    /// Example: {"score":1} with a stored replay becomes {"score":1,"replay_base64":"..."}; with no
    /// entry the input string comes back as is.
    /// </summary>
    public static string Attach(string json, long scoreId)
    {
        if (!replays.TryRemove(scoreId, out var replay))
            return json;

        // A JSON null literal parses to null and returns the original text.
        if (JsonNode.Parse(json)?.AsObject() is not JsonObject obj)
            return json;

        // Overwrites any replay_base64 key already present.
        obj["replay_base64"] = replay;
        return obj.ToJsonString();
    }

    /// <summary>
    /// Checks each class from the runtime type up to object, property before field at each level,
    /// so a derived member wins over a base one. Returning null cannot be told apart from a member
    /// whose value is null.
    /// </summary>
    private static object? GetMember(object instance, string name)
    {
        for (var type = instance.GetType(); type is not null; type = type.BaseType)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var property = type.GetProperty(name, flags);
            if (property is not null) return property.GetValue(instance);
            var field = type.GetField(name, flags);
            if (field is not null) return field.GetValue(instance);
        }
        return null;
    }

    private static MethodInfo? FindMethod(object instance, string name)
    {
        for (var type = instance.GetType(); type is not null; type = type.BaseType)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // submitScore matches only with exactly one parameter, and every other name only with
            // none; the first match at the most derived level wins.
            var method = type.GetMethods(flags).FirstOrDefault(candidate => candidate.Name == name && candidate.GetParameters().Length == (name == "submitScore" ? 1 : 0));
            if (method is not null) return method;
        }
        return null;
    }
}
