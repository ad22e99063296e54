/*
 * Computes a playfield width from a container's ChildSize.X, scaled up when an osu.Game.OsuGame
 * ancestor's target draw aspect is wider than its current draw aspect. Every member read goes
 * through a reflection helper that searches properties and fields up the type hierarchy, and any
 * failure falls back to the unscaled width.
 */
using System;
using System.Reflection;

namespace Selterel.LazerPatch;

public static class GameplayScalePatch
{
    /// <summary>
    /// Widens the playfield by the ratio between the game host's target draw
    /// aspect and its current draw aspect, never narrowing it.
    /// </summary>
    public static float GetAdjustedPlayfieldWidth(object container)
    {
        try
        {
            var baseWidth = Convert.ToSingle(ReadMember(ReadMember(container, "ChildSize"), "X"));
            object? owner = container;
            // Starts at the container itself and follows at most 32 Parent links, so the search is
            // bounded even on a deep tree.
            for (var i = 0; i < 32 && owner is not null; i++, owner = ReadMember(owner, "Parent"))
            {
                if (owner.GetType().FullName != "osu.Game.OsuGame") continue;
                var target = ReadMember(owner, "ScalingContainerTargetDrawSize");
                var targetWidth = Convert.ToSingle(ReadMember(target, "X"));
                var targetHeight = Convert.ToSingle(ReadMember(target, "Y"));
                var currentWidth = Convert.ToSingle(ReadMember(owner, "DrawWidth"));
                var currentHeight = Convert.ToSingle(ReadMember(owner, "DrawHeight"));
                // Zero, negative or NaN sizes stop the search and fall through to the unscaled
                // width.
                if (!(targetWidth > 0) || !(targetHeight > 0) || !(currentWidth > 0) || !(currentHeight > 0)) break;
                // E.g. a 1920x1080 target (1.778) against a 1440x1080 draw size (1.333) gives a
                // scale of 1.333, so 512 becomes about 683; a narrower target clamps to 1.
                var scale = MathF.Max(1, targetWidth / targetHeight / (currentWidth / currentHeight));
                return baseWidth * scale;
            }
        }
        catch
        {
            // If host geometry is unavailable, keep vanilla lazer's layout.
        }

        // Reached when there is no OsuGame ancestor, when sizes are invalid or when a read threw;
        // this read is outside the try, so a missing ChildSize gives 0 and a throwing getter
        // reaches the caller.
        return Convert.ToSingle(ReadMember(ReadMember(container, "ChildSize"), "X"));
    }

    private static object? ReadMember(object? instance, string name)
    {
        if (instance is null) return null;
        // DeclaredOnly plus the BaseType walk finds private members of base classes too; the most
        // derived declaration wins, and a property beats a same-named field at each level.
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
