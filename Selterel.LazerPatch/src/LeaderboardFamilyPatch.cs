/*
 * Adds query parameters to a leaderboard request: a score family chosen from the owner's selected
 * mods and, when one can be read, the beatmap's hash. Both go through the request's
 * AddParameter(string, string) found by reflection, and the same request object is returned
 * whether or not anything was added.
 */
using System;
using System.Collections;
using System.Reflection;

namespace Selterel.LazerPatch;

/// <summary>
/// Tags leaderboard requests with the score family derived from the actually
/// selected gameplay mods, and with the beatmap hash when one is known.
/// </summary>
public static class LeaderboardFamilyPatch
{
    public static void UpdateSelectedMods(object panel)
    {
    }

    public static object ApplyToRequest(object request, object owner)
    {
        try
        {
            // If no matching AddParameter exists, the null-conditional skips the call; a throwing
            // call aborts before the hash step.
            request.GetType().GetMethod("AddParameter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string) }, null)?.Invoke(request, new object[] { "score_family", FamilyFor(owner) });
            var beatmap = ReadMember(owner, "beatmapInfo");
            // MD5Hash is tried first and Hash only when that reads null; a blank or missing hash
            // adds no beatmap_hash parameter.
            var hash = Convert.ToString(ReadMember(beatmap, "MD5Hash") ?? ReadMember(beatmap, "Hash"));
            if (!string.IsNullOrWhiteSpace(hash))
                request.GetType().GetMethod("AddParameter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string) }, null)?.Invoke(request, new object[] { "beatmap_hash", hash });
        }
        catch
        {
            // osu!'s original request remains in place if its shape ever changes upstream.
        }

        return request;
    }

    public static string FamilyFor(object owner)
    {
        try
        {
            // Tries a mods member and then Mods; if the result has a Value, such as a bindable,
            // that value is enumerated instead.
            var mods = ReadMember(owner, "mods") ?? ReadMember(owner, "Mods");
            mods = ReadMember(mods, "Value") ?? mods;
            var hasAutopilot = false;
            if (mods is IEnumerable enumerable)
            {
                foreach (var mod in enumerable)
                {
                    var acronym = Convert.ToString(ReadMember(mod, "Acronym")) ?? "";
                    // Relax returns at once even if AP came earlier: [AP, RX] gives relax, [AP,
                    // HD] gives autopilot, and an empty or non-enumerable list gives standard.
                    if (acronym.Equals("RX", StringComparison.OrdinalIgnoreCase)) return "relax";
                    if (acronym.Equals("AP", StringComparison.OrdinalIgnoreCase)) hasAutopilot = true;
                }
            }

            return hasAutopilot ? "autopilot" : "standard";
        }
        catch
        {
            // Any reflection or conversion failure also counts as standard.
            return "standard";
        }
    }

    /// <summary>
    /// Looks up a property, then a field, on each class from the most derived type upward; returns
    /// null when nothing matches or the instance is null.
    /// </summary>
    private static object? ReadMember(object? instance, string name)
    {
        if (instance is null) return null;
        for (var type = instance.GetType(); type is not null; type = type.BaseType)
        {
            if (type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } property)
                return property.GetValue(instance);
            if (type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } field)
                return field.GetValue(instance);
        }

        return null;
    }
}
