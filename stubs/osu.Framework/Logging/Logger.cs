// Stand-in of the framework's logger: it keeps every entry where the host can read it, and writes it to the console.
using System;
using System.Collections.Generic;

namespace osu.Framework.Logging
{
    public enum LoggingTarget
    {
        General,
        Performance,
    }

    public enum LogLevel
    {
        Verbose,
    }

    public readonly record struct LogEntry(string Message, LoggingTarget Target, LogLevel Level);

    public static class Logger
    {
        private static readonly List<LogEntry> entries = new List<LogEntry>();

        public static IReadOnlyList<LogEntry> Entries
        {
            get
            {
                lock (entries)
                    return entries.ToArray();
            }
        }

        public static void Log(string message, LoggingTarget target = LoggingTarget.General, LogLevel level = LogLevel.Verbose, bool outputToListeners = true)
        {
            lock (entries)
                entries.Add(new LogEntry(message, target, level));

            Console.WriteLine($"[{target.ToString().ToLowerInvariant()}] {message}");
        }
    }
}
