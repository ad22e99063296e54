/*
 * Reads the host's private frameSyncMode bindable by reflection and, only for mode values 4 and 5,
 * sets the host's unlimited-frames flag and both Hz caps; any failure is swallowed.
 */
using System;
using System.Reflection;

namespace Selterel.LazerPatch;

public static class FrameSyncPatch
{
    public static void Apply(object host)
    {
        try
        {
            var type = host.GetType();
            var modeBindable = type.GetField("frameSyncMode", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(host);
            var value = modeBindable?.GetType().GetProperty("Value")?.GetValue(modeBindable);
            var mode = value is null ? -1 : Convert.ToInt32(value);
            // Mode 4 gives caps of 0 with the flag on, and mode 5 gives 1000 with it off; a
            // missing field or value becomes -1 and returns early.
            var desired = mode switch
            {
                4 => 0.0,
                5 => 1000.0,
                _ => (double?)null
            };
            if (desired is null) return;
            type.GetProperty("AllowBenchmarkUnlimitedFrames")?.SetValue(host, mode == 4);
            type.GetProperty("MaximumDrawHz")?.SetValue(host, desired.Value);
            type.GetProperty("MaximumUpdateHz")?.SetValue(host, desired.Value);
        }
        catch
        {
        }
    }
}
