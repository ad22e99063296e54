/*
 * Reaches into the game's objects by reflection to recolour its palette, adjust online user panels
 * and show performance point (PP) values that it fetches from an HTTP API. On song select, the
 * display and each beatmap panel build the same key from beatmap checksum, online id, ruleset, mod
 * bitmask, speed rate and difficulty-adjust flag. For that key they either show a cached PP line
 * or start one background request, and finished tasks write text back through the drawable's
 * Schedule method. During play, AdjustPerformance sends throttled requests for the current score
 * state and keeps the newest accepted server value for the current map. It returns the game's
 * local total until the first server value arrives. Static concurrent dictionaries hold the caches
 * and in-flight tasks, a map change clears the live state, and select PP lines also persist to a
 * JSON file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Selterel.LazerPatch;

/// <summary>
/// All state lives in static fields, so every song select screen, panel and gameplay counter in the
/// process shares the same caches, in-flight task maps and live counter values.
/// </summary>
public static class LivePpCounterPatch
{
    /// <summary>
    /// Last live PP value read from the cache or accepted from a response for the current map key;
    /// reset to 0 whenever AdjustPerformance detects a new map key.
    /// </summary>
    private static double lastPp;
    /// <summary>
    /// Newest server value kept for the current map key; ChooseLivePp returns it ahead of the local
    /// fallback, so the counter holds this value between responses instead of dropping back to the
    /// local total.
    /// </summary>
    private static double stickyExactPp;
    /// <summary>
    /// Passed-object count of the last accepted live response; ShouldAcceptLiveResult compares new
    /// responses against it, so a slow reply for an earlier point of the play cannot replace a
    /// later one.
    /// </summary>
    private static int latestAcceptedPassedObjects;
    /// <summary>
    /// UTC ticks of the last time a live request slot was taken; accessed through Interlocked so
    /// the 64-bit value is read and written as one unit.
    /// </summary>
    private static long lastRequestTicks;
    /// <summary>
    /// TicksPerSecond is 10,000,000, so this is 1,000,000 ticks (a tenth of a second), allowing at
    /// most about ten live request slots per second.
    /// </summary>
    private const long ThrottleTicks = TimeSpan.TicksPerSecond / 10;
    /// <summary>
    /// Ids at or below zero or above this bound are treated as not online, which sends the code to
    /// the checksum lookup or makes it give up.
    /// </summary>
    private const int MaxPlausibleOnlineBeatmapId = 10_000_000;
    /// <summary>
    /// Marker stored for select keys whose PP line could not be computed; later cache hits show it
    /// as-is, and CacheSelectPp leaves it out of the JSON file.
    /// </summary>
    private const string UnavailablePp = "PP: --";
    /// <summary>
    /// Read once during type initialization; file content other than the three named themes yields
    /// "selterel", which every theme switch handles in its default arm.
    /// </summary>
    private static readonly string osuTheme = ReadOsuTheme();
    /// <summary>
    /// Lazy, so the assembly scan in FindOsuColorFromHex runs only when a colour is first needed;
    /// with Lazy's default thread-safety mode an exception from that scan is cached and rethrown on
    /// each later access.
    /// </summary>
    private static readonly Lazy<MethodInfo?> osuColorFromHex = new(FindOsuColorFromHex);
    /// <summary>
    /// Colour objects keyed by game field name, created once by ResolveOsuThemeColor and then
    /// reused.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object?> osuThemeColors = new();
    /// <summary>
    /// Marks list instances that RefreshRealtimeUserList has already refreshed; being a weak table,
    /// it does not keep those lists alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object?> refreshedRealtimeLists = new();
    /// <summary>
    /// One HttpClient shared by every request; the 30 second timeout bounds how long a hung request
    /// keeps its in-flight dictionary entry.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Live PP values per LivePayload.CacheKey, holding only the current map's entries because
    /// AdjustPerformance clears it on every map key change.
    /// </summary>
    private static readonly ConcurrentDictionary<string, double> ppCache = new();
    /// <summary>
    /// Select PP lines per select key, preloaded from disk. Static fields initialize in textual
    /// order, so selectPpCachePath below is still null when this runs, which is why
    /// LoadSelectPpCache builds its own copy of the path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> selectPpCache = LoadSelectPpCache();
    /// <summary>
    /// Serializes rewrites of the JSON file; the dictionary itself is concurrent and needs no lock.
    /// </summary>
    private static readonly object selectPpCacheFileLock = new();
    /// <summary>
    /// JSON file under the local application data folder holding select PP lines across sessions.
    /// </summary>
    private static readonly string selectPpCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Galvero",
        "Cache",
        "select-pp.json");
    /// <summary>
    /// Live requests currently running, keyed by payload cache key, so the same score state never
    /// has two requests at once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> inFlight = new();
    /// <summary>
    /// Per map key, the UTC tick count until which live requests are skipped after a failed or
    /// empty response.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> ppFailureUntil = new();
    /// <summary>
    /// Select PP computations currently running, keyed like selectPpCache and shared by the song
    /// select display and all beatmap panels.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> selectInFlight = new();
    /// <summary>
    /// Song select pollers keyed by the display's identity hash code, one per display.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Task> selectPollers = new();
    /// <summary>
    /// Capitalized ranked status per beatmap online id, filled by UpdatePanelStatus and read by
    /// later panel updates.
    /// </summary>
    private static readonly ConcurrentDictionary<int, string> statusCache = new();
    private static readonly ConcurrentDictionary<int, Task> statusInFlight = new();
    /// <summary>
    /// Per-mod BindableBool objects handed out by GetRelaxAllowFailure.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> relaxFailureSettings = new();
    /// <summary>
    /// Per-panel timestamps used by UpdatePanelBeatmapPp to limit work to about 30 updates per
    /// second.
    /// </summary>
    private static readonly ConditionalWeakTable<object, PanelUpdateGate> panelUpdateGates = new();
    /// <summary>
    /// The extra PP sprite attached to each panel, so it is created once and background tasks can
    /// find the current one later.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> panelPpTexts = new();
    /// <summary>
    /// Raw API PP per beatmap, checksum, ruleset, mods, rate and accuracy before any
    /// difficulty-adjust penalty, so penalized and unpenalized lines share lookups.
    /// </summary>
    private static readonly ConcurrentDictionary<string, double> rawSelectPpCache = new();
    /// <summary>
    /// Checksum to online beatmap id, filled by ResolveBeatmapId and CalculateSitePp.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> beatmapIdCache = new();
    /// <summary>
    /// Checksum to beatmap set id, filled only by ResolveBeatmapId and read by
    /// BuildBeatmapWebsiteUrl.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> beatmapSetIdCache = new();
    /// <summary>
    /// Cache key of the live state that produced lastPp.
    /// </summary>
    private static string lastPpKey = string.Empty;
    /// <summary>
    /// Map identity (hash, id, mods, rate, mode) whose live state is held; when a score's map key
    /// differs, AdjustPerformance resets every live field.
    /// </summary>
    private static string stickyMapKey = string.Empty;
    private static string latestMap = string.Empty;
    /// <summary>
    /// Select key most recently requested by either the display or a panel; finished select tasks
    /// only push text to the screen when their key still matches.
    /// </summary>
    private static string latestSelectKey = string.Empty;
    /// <summary>
    /// Tracing is on only when the variable is exactly "1"; "true" or " 1" leave it off.
    /// </summary>
    private static readonly bool EnableTraceLog =
        string.Equals(Environment.GetEnvironmentVariable("SELTEREL_PP_TRACE"), "1", StringComparison.Ordinal);
    /// <summary>
    /// When false, AdjustPerformance returns the local fallback and sends no live requests.
    /// </summary>
    private static readonly bool EnableGameplayAndResultCounter = true;
    /// <summary>
    /// Trace log under the local application data folder; appended to by TraceToFile.
    /// </summary>
    private static readonly string TraceLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "osulazer",
        "selterel-pp-trace.log");

    /// <summary>
    /// Mutable reference holder so a panel's timestamp can be updated in place inside the
    /// ConditionalWeakTable, whose values must be reference types.
    /// </summary>
    private sealed class PanelUpdateGate
    {
        /// <summary>
        /// Stopwatch ticks of the panel's last accepted update.
        /// </summary>
        public long LastTicks;
    }

    /// <summary>
    /// One snapshot of a play's score state as sent to the live endpoint; RateSource is only
    /// informational and is not part of CacheKey.
    /// </summary>
    private readonly record struct LivePayload(
        string Hash,
        int BeatmapId,
        int Mode,
        int Mods,
        int Combo,
        int Misses,
        double Accuracy,
        int N300,
        int N100,
        int N50,
        int NGeki,
        int NKatu,
        double Rate,
        string RateSource,
        bool DifficultyAdjustPenalty)
    {
        /// <summary>
        /// Accuracy is rounded to two decimals, so 98.764 and 98.758 both become 98.76 and share
        /// one key; invariant culture keeps '.' as the decimal separator regardless of the user's
        /// locale.
        /// </summary>
        public string CacheKey => string.Create(
            CultureInfo.InvariantCulture,
            $"{Hash}|{BeatmapId}|{Mode}|{Mods}|{Combo}|{Misses}|{Math.Round(Accuracy, 2)}|{N300}|{N100}|{N50}|{NGeki}|{NKatu}|{Rate}|{DifficultyAdjustPenalty}");
    }

    /// <summary>
    /// Overwrites public colour fields on the given palette object with the theme's hex values.
    /// Fields that are missing or whose type differs from FromHex's return type are skipped, and
    /// any exception, including a failed FromHex search, stops the loop and is swallowed, leaving
    /// later fields at their old values.
    /// </summary>
    public static void ApplyOsuTheme(object colours)
    {
        try
        {
            // Accent, dark accent, light accent and line colour for the chosen theme; the default
            // arm covers "selterel".
            var (pink, pinkDark, light, line) = osuTheme switch
            {
                "midnight" => ("#42d8c6", "#249e93", "#8ceee2", "#193f3b"),
                "violet" => ("#a78bfa", "#7c5ce5", "#d8c7ff", "#382b59"),
                "ember" => ("#ff8a5b", "#d9663f", "#ffc3aa", "#573124"),
                _ => ("#ff5b91", "#e8477e", "#ffd6e5", "#4d2235"),
            };

            // Fixed neutrals plus the four theme colours spread over the pink, purple, lime, red
            // and blue ramps, so all of those follow the theme; greens, greys, blues, yellows and
            // reds listed by plain name keep fixed values.
            var hexMap = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["B5"] = "#111319",
                ["ChatBlue"] = "#171a22",
                ["ContextMenuGray"] = "#242833",

                ["PinkLighter"] = light,
                ["PinkLight"] = light,
                ["Pink"] = pink,
                ["PinkDark"] = pinkDark,
                ["PinkDarker"] = "#a92f5d",
                ["Pink0"] = light,
                ["Pink1"] = pink,
                ["Pink2"] = pinkDark,
                ["Pink3"] = "#a92f5d",
                ["Pink4"] = line,

                ["PurpleLighter"] = light,
                ["PurpleLight"] = light,
                ["Purple"] = pink,
                ["PurpleDark"] = pinkDark,
                ["PurpleDarker"] = "#4d2235",

                ["Lime0"] = light,
                ["Lime1"] = pink,
                ["Lime2"] = pinkDark,
                ["Lime3"] = "#a92f5d",
                ["Lime4"] = line,
                ["Red0"] = light,
                ["Red1"] = pink,
                ["Red2"] = pinkDark,
                ["Red3"] = "#a92f5d",
                ["Red4"] = line,
                ["Blue0"] = light,
                ["Blue1"] = pink,
                ["Blue2"] = pinkDark,
                ["Blue3"] = "#a92f5d",
                ["Blue4"] = line,
                ["Purple0"] = light,
                ["Purple1"] = pink,
                ["Purple2"] = pinkDark,
                ["Purple3"] = "#a92f5d",
                ["Purple4"] = line,

                ["Green0"] = "#c8f5e2",
                ["Green1"] = "#55d88a",
                ["Green2"] = "#36b971",
                ["Green3"] = "#247c50",
                ["Green4"] = "#193d2c",

                ["GreyLimeLighter"] = "#f4f5f7",
                ["GreyLimeLight"] = "#c8cbd3",
                ["GreyLime"] = "#242833",
                ["GreyLimeDark"] = "#171a22",
                ["GreyLimeDarker"] = "#111319",

                ["GreyCarmineLighter"] = "#f4f5f7",
                ["GreyCarmineLight"] = "#c8cbd3",
                ["GreyCarmine"] = "#242833",
                ["GreyCarmineDark"] = "#171a22",
                ["GreyCarmineDarker"] = "#111319",

                ["GreyVioletLighter"] = "#f4f5f7",
                ["GreyVioletLight"] = "#c8cbd3",
                ["GreyViolet"] = "#242833",
                ["GreyVioletDark"] = "#171a22",
                ["GreyVioletDarker"] = "#111319",

                ["GreySkyLighter"] = "#f4f5f7",
                ["GreySkyLight"] = "#c8cbd3",
                ["GreySky"] = "#242833",
                ["GreySkyDark"] = "#171a22",
                ["GreySkyDarker"] = "#111319",

                ["GreySeaFoamLighter"] = "#f4f5f7",
                ["GreySeaFoamLight"] = "#c8cbd3",
                ["GreySeaFoam"] = "#242833",
                ["GreySeaFoamDark"] = "#171a22",
                ["GreySeaFoamDarker"] = "#111319",

                ["GreyCyanLighter"] = "#f4f5f7",
                ["GreyCyanLight"] = "#c8cbd3",
                ["GreyCyan"] = "#242833",
                ["GreyCyanDark"] = "#171a22",
                ["GreyCyanDarker"] = "#111319",

                ["Blue"] = "#42d8c6",
                ["BlueLight"] = "#8ceee2",
                ["BlueDark"] = "#249e93",

                ["Yellow"] = "#f3c85f",
                ["YellowLight"] = "#f8d98b",

                ["Red"] = "#ff6b7d",
                ["RedLight"] = "#ff9da9",
            };

            // The type check below compares against FromHex's return type, so SetValue always
            // receives a value of exactly the field's type.
            var type = osuColorFromHex.Value!.ReturnType;
            foreach (var (name, hex) in hexMap)
            {
                var field = colours.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public);
                if (field is null || field.FieldType != type)
                    continue;

                // Each field receives its own FromHex result.
                field.SetValue(colours, osuColorFromHex.Value!.Invoke(null, [hex]));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// One hue per theme, chosen by the same theme string as the palettes; unknown themes get the
    /// default arm.
    /// </summary>
    public static int GetOsuThemeHue() => osuTheme switch
    {
        "midnight" => 178,
        "violet" => 256,
        "ember" => 17,
        _ => 341,
    };

    /// <summary>
    /// Acts only on panels whose runtime type name is exactly OnlineUserGridPanel; every other
    /// drawable is left unchanged.
    /// </summary>
    public static void FixOnlineUserPanel(object panel)
    {
        try
        {
            if (!panel.GetType().Name.Equals("OnlineUserGridPanel", StringComparison.Ordinal))
                return;

            // Each setter quietly skips properties that are missing, read-only or of the wrong
            // kind, so only the members this type really has are changed.
            SetEnumProperty(panel, "Anchor", "TopLeft");
            SetEnumProperty(panel, "Origin", "TopLeft");
            SetEnumProperty(panel, "RelativePositionAxes", "None");
            SetVectorProperty(panel, "Position", 50, 0);
            SetNumericProperty(panel, "X", 50);
            SetNumericProperty(panel, "Y", 0);
            // The left margin is set through SetMarginLeft, which replaces the whole margin value,
            // so other margin edges return to their defaults.
            SetMarginLeft(panel, 50);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Queues every online presence id plus the local user's id into the list's pendingUsers, then
    /// triggers updateUsers, once per list instance.
    /// </summary>
    public static void RefreshRealtimeUserList(object list)
    {
        try
        {
            var type = list.GetType();
            var presences = type.GetField("onlineUserPresences", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(list) as System.Collections.IEnumerable;
            var pendingUsers = type.GetField("pendingUsers", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(list);
            var add = pendingUsers?.GetType().GetMethod("Add", [typeof(int)]);
            // Returns early when pendingUsers has no Add(int) or when this list has already been
            // refreshed.
            if (pendingUsers is null || add is null || refreshedRealtimeLists.TryGetValue(list, out _))
                return;

            if (presences is not null)
            {
                // Each presence entry is a key/value pair; only entries whose Key is an int are
                // queued.
                foreach (var item in presences)
                {
                    var key = item?.GetType().GetProperty("Key")?.GetValue(item);
                    if (key is int id)
                        add.Invoke(pendingUsers, [id]);
                }
            }

            // Walks metadataClient, api, LocalUser, Value and Id; any null step yields null
            // through GetPropertyValue instead of throwing.
            var localUserId = GetPropertyValue(
                GetPropertyValue(
                    GetPropertyValue(GetPropertyValue(GetPropertyValue(list, "metadataClient"), "api"), "LocalUser"),
                    "Value"),
                "Id");

            // Without a local id the list is not marked, so the next call tries again and queues
            // the presence ids a second time.
            if (localUserId is not int localId)
                return;

            add.Invoke(pendingUsers, [localId]);
            // The list is marked only after updateUsers returns, so an exception inside it leaves
            // the list eligible for another attempt.
            type.GetMethod("updateUsers", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(list, null);
            refreshedRealtimeLists.Add(list, new object());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lookup order: an instance property (public or not), then a property declared on any
    /// implemented interface, then an instance field, then the auto-property backing field; a null
    /// instance or no match gives null.
    /// </summary>
    private static object? GetPropertyValue(object? instance, string name)
    {
        if (instance is null)
            return null;

        var type = instance.GetType();
        var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                       type.GetInterfaces().Select(i => i.GetProperty(name)).FirstOrDefault(p => p is not null);
        if (property is not null)
            return property.GetValue(instance);

        var value = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.GetValue(instance);
        if (value is not null)
            return value;

        var backing = type.GetField($"<{name}>k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return backing?.GetValue(instance);
    }

    /// <summary>
    /// The name is parsed against the property's own enum type; a name that enum lacks throws to
    /// the caller's catch.
    /// </summary>
    private static void SetEnumProperty(object instance, string name, string value)
    {
        var property = instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property is null || !property.CanWrite || !property.PropertyType.IsEnum)
            return;

        property.SetValue(instance, Enum.Parse(property.PropertyType, value));
    }

    /// <summary>
    /// Convert.ChangeType turns the float into the property's declared type, e.g. 50f becomes 50.0
    /// for a double property or 50 for an int property.
    /// </summary>
    private static void SetNumericProperty(object instance, string name, float value)
    {
        var property = instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property is null || !property.CanWrite)
            return;

        property.SetValue(instance, Convert.ChangeType(value, property.PropertyType));
    }

    /// <summary>
    /// The vector is built through a constructor taking two floats; a type without one throws to
    /// the caller's catch.
    /// </summary>
    private static void SetVectorProperty(object instance, string name, float x, float y)
    {
        var property = instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property is null || !property.CanWrite)
            return;

        var vector = Activator.CreateInstance(property.PropertyType, [x, y]);
        if (vector is not null)
            property.SetValue(instance, vector);
    }

    /// <summary>
    /// A fresh default margin is created, so every other edge takes the type's default and only
    /// Left carries the value.
    /// </summary>
    private static void SetMarginLeft(object instance, float value)
    {
        var property = instance.GetType().GetProperty("Margin", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property is null || !property.CanWrite)
            return;

        var margin = Activator.CreateInstance(property.PropertyType);
        var left = property.PropertyType.GetProperty("Left", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (margin is not null && left is not null && left.CanWrite)
        {
            // Activator returns a boxed value, so setting Left changes that box, which is then
            // assigned back in one piece.
            left.SetValue(margin, Convert.ChangeType(value, left.PropertyType));
            property.SetValue(instance, margin);
        }
    }

    /// <summary>
    /// The first request for a field name computes its colour and stores it; later calls return the
    /// same object.
    /// </summary>
    public static object ResolveOsuThemeColor(string fieldName)
        => osuThemeColors.GetOrAdd(fieldName, static name => CreateOsuThemeColor(ResolveOsuThemeHex(name)))!;

    /// <summary>
    /// Maps a game colour field name to a six-digit hex string without '#'.
    /// </summary>
    private static string ResolveOsuThemeHex(string fieldName)
    {
        var (pink, pinkDark, light, line) = osuTheme switch
        {
            "midnight" => ("42d8c6", "249e93", "8ceee2", "193f3b"),
            "violet" => ("a78bfa", "7c5ce5", "d8c7ff", "382b59"),
            "ember" => ("ff8a5b", "d9663f", "ffc3aa", "573124"),
            _ => ("ff5b91", "e8477e", "ffd6e5", "4d2235"),
        };

        // Arms are tested top to bottom. For example, GreySkyLighter ends with "Lighter" and gets
        // f4f5f7, GreySkyLight gets c8cbd3, and GreySkyDark falls to the third Grey arm and gets
        // 242833. A name matched by no arm gets the same grey.
        return fieldName switch
        {
            "B5" => "111319",
            "ChatBlue" => "171a22",
            "ContextMenuGray" => "242833",
            _ when fieldName.StartsWith("Grey", StringComparison.Ordinal) && fieldName.EndsWith("Lighter", StringComparison.Ordinal) => "f4f5f7",
            _ when fieldName.StartsWith("Grey", StringComparison.Ordinal) && fieldName.EndsWith("Light", StringComparison.Ordinal) => "c8cbd3",
            _ when fieldName.StartsWith("Grey", StringComparison.Ordinal) => "242833",
            "PinkLighter" or "PinkLight" or "PurpleLighter" or "PurpleLight" or "Pink0" or "Purple0" or "Red0" or "Blue0" or "Lime0" => light,
            "Pink" or "Red1" or "Purple" or "Pink1" or "Blue1" or "Lime1" or "Purple1" => pink,
            "PinkDark" or "PurpleDark" or "Pink2" or "Blue2" or "Lime2" or "Purple2" or "Red2" => pinkDark,
            "Pink3" or "Purple3" or "Red3" or "Blue3" or "Lime3" => "a92f5d",
            "PinkDarker" or "PurpleDarker" or "Pink4" or "Blue4" or "Lime4" or "Purple4" or "Red4" => line,
            "Green0" => "c8f5e2",
            "Green1" => "55d88a",
            "Green2" => "36b971",
            "Green3" => "247c50",
            "Green4" => "193d2c",
            "Blue" => "42d8c6",
            "BlueLight" => "8ceee2",
            "BlueDark" => "249e93",
            "Yellow" => "f3c85f",
            "YellowLight" => "f8d98b",
            "Red" => "ff6b7d",
            "RedLight" => "ff9da9",
            _ => "242833",
        };
    }

   /// <summary>
   /// Returns one default BindableBool per mod, created on first use.
   /// </summary>
   public static object GetRelaxAllowFailure(object mod)
       => relaxFailureSettings.GetValue(mod, static _ =>
           Activator.CreateInstance(Type.GetType("osu.Framework.Bindables.BindableBool, osu.Framework", true)!)!);

    /// <summary>
    /// Tracing is written only when SELTEREL_PP_TRACE is exactly "1".
    /// </summary>
    private static void TraceToFile(string message)
    {
        // Checked before any formatting, so with tracing off the call costs only this flag test.
        if (!EnableTraceLog)
            return;

        try
        {
            // The round-trip "O" format keeps full precision and the UTC offset, so log lines sort
            // by time.
            var line = DateTimeOffset.Now.ToString("O") + " " + message + Environment.NewLine;
            File.AppendAllText(TraceLogPath, line);
        }
        catch
        {
            // tracing is best-effort only; must never break the game
        }
    }

    /// <summary>
    /// Runs during static initialization. A missing, unreadable or malformed file, or a JSON null,
    /// gives an empty cache instead of failing type initialization.
    /// </summary>
    private static ConcurrentDictionary<string, string> LoadSelectPpCache()
    {
        try
        {
            var cachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galvero",
                "Cache",
                "select-pp.json");
            // On first run there is no file yet, so the cache starts empty.
            if (!File.Exists(cachePath))
                return [];

            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cachePath))
                ?? [];
            return new ConcurrentDictionary<string, string>(values);
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The memory cache is updated first. The file is then rewritten under a lock through a temp
    /// file and a replace-move, so a crash never leaves half-written JSON. The unavailable markers
    /// stay in memory only. IO errors propagate to the caller's catch.
    /// </summary>
    private static void CacheSelectPp(string key, string value)
    {
        // Memory is updated before the file, so readers see the value even if the write below
        // throws.
        selectPpCache[key] = value;
        lock (selectPpCacheFileLock)
        {
            // The folder is created on every write, so deleting it while the game runs does not
            // break later saves.
            Directory.CreateDirectory(Path.GetDirectoryName(selectPpCachePath)!);
            var tempPath = selectPpCachePath + ".tmp";
            // The whole snapshot is serialized on each call, so the cost grows with the number of
            // cached keys.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(selectPpCache.Where(entry => entry.Value != UnavailablePp).ToDictionary()));
            File.Move(tempPath, selectPpCachePath, true);
        }
    }

    /// <summary>Highlighted song select beatmap → caches the PP line from the API using the player's mods.</summary>
    public static void UpdateSongSelectPp(object display)
    {
        // Refreshes the select display's difficulty text and makes sure a PP line for its beatmap
        // and mods is cached; the line itself is drawn by the beatmap panels.
        try
        {
            // Only acts when the display has a song select ancestor; other screens reuse nothing
            // here.
            if (!IsSongSelectContext(display))
                return;

            // The poller reruns this method every 150 ms, so beatmap or mod changes are picked up
            // even when the game does not call it again.
            EnsureSongSelectPoller(display);

            // Beatmap and mods are holders whose current value is read through Value below.
            var beatmapLease = ReadMember(display, "beatmap");
            var modsLease = ReadMember(display, "mods");
            var difficultyText = ReadMember(display, "difficultyText");

            var info = ReadMember(beatmapLease, "Value");
            var beatmapInfo = ReadMember(info, "BeatmapInfo");
            // Without beatmap info or a text sprite there is nothing to key or display.
            if (beatmapInfo is null || difficultyText is null)
                return;

            var difficultyName = ReadString(beatmapInfo, "DifficultyName") ?? "";

            var hash = ReadBeatmapChecksum(beatmapInfo);
            // Either spelling of the online id is accepted; 0 when absent, and the task then tries
            // the checksum lookup.
            var beatmapId = ReadInt(beatmapInfo, "OnlineID") ?? ReadInt(beatmapInfo, "OnlineId") ?? 0;
            // MaxCombo comes from the beatmap info first, then from the beatmap object that holds
            // it.
            var maxCombo = ReadInt(beatmapInfo, "MaxCombo") ?? ReadInt(info, "MaxCombo") ?? 0;
            var rulesetId = ReadRulesetId(beatmapInfo, info, display);
            var modsEnum = ReadMember(modsLease, "Value") as System.Collections.IEnumerable;
            var mods = ModsBitmask(modsEnum);
            // A disallowed difficulty adjust shows the plain name and requests nothing.
            if (HasDisallowedDifficultyAdjust(modsEnum))
            {
                SetSpriteText(difficultyText, difficultyName);
                return;
            }
            // Bit 128 (RX in AcronymToBit) clears bit 1 (NF), so RX plus NF (mask 129) becomes 128
            // and shares keys and requests with plain RX.
            if ((mods & 128) != 0)
                mods &= ~1;

            var (rate, _) = ExtractSpeedRate(modsEnum, mods);
            var difficultyAdjustPenalty = HasRankedDifficultyAdjust(modsEnum);
            // Same format as the panel key in UpdatePanelBeatmapPp, so a line computed here is
            // found by panels and vice versa; the rate uses four decimals, e.g. 1.5 becomes
            // "1.5000".
            var key = $"select|{hash}|{beatmapId}|{rulesetId}|{mods}|{rate.ToString("F4", CultureInfo.InvariantCulture)}|{difficultyAdjustPenalty}";
            latestSelectKey = key;
            // Any cached value, including the UnavailablePp marker, ends the work here, so a key
            // marked unavailable is not requested again in this session.
            if (selectPpCache.TryGetValue(key, out _))
            {
                SetSpriteText(difficultyText, difficultyName);
                return;
            }
            SetSpriteText(difficultyText, difficultyName);
            TraceToFile($"[selterel-select-pp] start id={beatmapId} hash={hash} mods={mods} rate={rate:F3} mode={rulesetId}");

            // GetOrAdd keeps one task per key; the finally below removes the entry, so a key whose
            // task threw can be requested again on a later call.
            selectInFlight.GetOrAdd(key, _ => Task.Run(async () =>
            {
                try
                {
                    var id = beatmapId;
                    // A local or out-of-range id with a checksum is resolved through the lookup
                    // endpoint; a failed lookup keeps the original id.
                    if (!IsPlausibleOnlineBeatmapId(id) && !string.IsNullOrWhiteSpace(hash))
                        id = await ResolveBeatmapId(hash) ?? id;

                    // Still no usable id: the marker is stored in memory only, and the panels show
                    // it on their next update.
                    if (!IsPlausibleOnlineBeatmapId(id))
                    {
                        selectPpCache[key] = UnavailablePp;
                        TraceToFile("[selterel-select-pp] no beatmap id hash=" + hash);
                        return;
                    }

                    // Builds the four-accuracy line; an empty string means no accuracy returned a
                    // positive value.
                    var pp = await CalculateSelectPpLine(id, hash, rulesetId, mods, rate, maxCombo, difficultyAdjustPenalty);
                    if (string.IsNullOrWhiteSpace(pp))
                    {
                        selectPpCache[key] = UnavailablePp;
                        return;
                    }

                    CacheSelectPp(key, pp);
                    // The sprite is only touched if no other key was requested meanwhile; the
                    // update runs on the game's update thread.
                    if (string.Equals(latestSelectKey, key, StringComparison.Ordinal))
                        ScheduleOnUpdateThread(difficultyText, () => SetSpriteText(difficultyText, difficultyName));
                    TraceToFile($"[selterel-select-pp] id={id} mode={rulesetId} mods={mods} rate={rate:F3} combo={maxCombo} {pp}");
                }
                catch (Exception ex)
                {
                    TraceToFile("[selterel-select-pp] error=" + ex.Message);
                }
                finally
                {
                    selectInFlight.TryRemove(key, out var _);
                }
            }));
        }
        catch
        {
        }
    }

    /// <summary>Song select beatmap panel: mapped by + status + PP line for 100/99/98/95% accuracy.</summary>
    public static void UpdatePanelBeatmapPp(object panel)
    {
        // Fills a panel's author line with mapper and ranked status, and for selected panels adds
        // a PP line for 100, 99, 98 and 95 percent accuracy using the same cache and task map as
        // UpdateSongSelectPp.
        try
        {
            if (!IsSongSelectContext(panel))
                return;

            // Stopwatch.Frequency / 30 ticks is a thirtieth of a second, so repeated calls on one
            // panel within that time return without doing anything.
            var gate = panelUpdateGates.GetValue(panel, static _ => new PanelUpdateGate());
            var now = Stopwatch.GetTimestamp();
            var threshold = Stopwatch.Frequency / 30;
            if (now - gate.LastTicks < threshold) return;
            gate.LastTicks = now;

            var difficultyText = ReadMember(panel, "difficultyText");
            var authorText = ReadMember(panel, "authorText");
            var info = ReadMember(panel, "beatmap");
            // Any missing field stops the update; with tracing on, the log shows which one was
            // missing.
            if (info is null || difficultyText is null || authorText is null)
            {
                TraceToFile($"[selterel-panel-pp] skip missing fields " +
                            $"diffText={difficultyText != null} authorText={authorText != null} beatmap={info != null} type={panel?.GetType().FullName}");
                return;
            }

            var difficultyName = ReadString(info, "DifficultyName") ?? "";
            var authorName = ReadString(ReadMember(ReadMember(info, "Metadata"), "Author"), "Username") ?? "";
            // A missing or blank author name shows "mapped by ?".
            var authorLine = string.IsNullOrWhiteSpace(authorName) ? "mapped by ?" : $"mapped by {authorName}";

            SetSpriteText(difficultyText, difficultyName);
            SetSpriteText(authorText, authorLine);

            var hash = ReadBeatmapChecksum(info);
            var beatmapId = ReadInt(info, "OnlineID") ?? ReadInt(info, "OnlineId") ?? 0;

            // Appends a cached status at once, or starts a lookup that appends it later.
            UpdatePanelStatus(panel, info, authorText, authorLine, beatmapId, hash);

            // Created on first use; null when the panel's layout lacks the expected star rating
            // parent.
            var ppText = EnsurePanelPpText(panel);
            // Flags are tried in order Selected, Expanded, KeyboardSelected; if none can be read,
            // the panel counts as selected.
            var selected = ReadBool(ReadMember(panel, "Selected"), "Value")
                           ?? ReadBool(ReadMember(panel, "Expanded"), "Value")
                           ?? ReadBool(ReadMember(panel, "KeyboardSelected"), "Value")
                           ?? true;

            // Unselected panels clear their PP line so only the selected difficulty shows one.
            if (!selected)
            {
                if (ppText != null) SetSpriteText(ppText, "");
                return;
            }
            if (ppText is null)
                return;

            var maxCombo = ReadInt(info, "MaxCombo") ?? 0;
            var modsEnum = ReadMember(ReadMember(panel, "mods"), "Value") as System.Collections.IEnumerable;
            // Any mod IsRankedMod rejects shows a fixed label instead of a value and starts no
            // request.
            if (HasUnrankedMods(modsEnum))
            {
                SetSpriteText(ppText, "Не на рейтинг");
                return;
            }
            if (HasDisallowedDifficultyAdjust(modsEnum))
            {
                SetSpriteText(ppText, "PP: 0");
                return;
            }
            var mods = ModsBitmask(modsEnum);
            // Same RX and NF rule as in UpdateSongSelectPp, so both build identical keys.
            if ((mods & 128) != 0)
                mods &= ~1;

            var (rate, rateSource) = ExtractSpeedRate(modsEnum, mods);
            var difficultyAdjustPenalty = HasRankedDifficultyAdjust(modsEnum);
            var ruleset = ReadMember(panel, "ruleset");
            // The ruleset comes from the panel's ruleset Value first, then the beatmap info, then
            // the panel itself.
            var rulesetId = ReadRulesetId(ReadMember(ruleset, "Value"), info, panel);
            var key = $"select|{hash}|{beatmapId}|{rulesetId}|{mods}|{rate.ToString("F4", CultureInfo.InvariantCulture)}|{difficultyAdjustPenalty}";
            latestSelectKey = key;
            // A cached line, or the UnavailablePp marker, is shown directly without a new request.
            if (selectPpCache.TryGetValue(key, out var cached))
            {
                SetSpriteText(ppText, cached);
                return;
            }
            // Placeholder until the background task finishes or a later update finds the cached
            // line.
            SetSpriteText(ppText, "PP: calculating...");
            TraceToFile($"[selterel-panel-pp] start id={beatmapId} hash={hash} mods={mods} rate={rate:F3} src={rateSource} mode={rulesetId}");

            selectInFlight.GetOrAdd(key, _ => Task.Run(async () =>
            {
                try
                {
                    var id = beatmapId;
                    if (!IsPlausibleOnlineBeatmapId(id) && !string.IsNullOrWhiteSpace(hash))
                        id = await ResolveBeatmapId(hash) ?? id;

                    if (!IsPlausibleOnlineBeatmapId(id))
                    {
                        selectPpCache[key] = UnavailablePp;
                        TraceToFile("[selterel-panel-pp] no beatmap id hash=" + hash);
                        return;
                    }

                    var pp = await CalculateSelectPpLine(id, hash, rulesetId, mods, rate, maxCombo, difficultyAdjustPenalty);
                    if (string.IsNullOrWhiteSpace(pp))
                    {
                        selectPpCache[key] = UnavailablePp;
                        TraceToFile($"[selterel-panel-pp] empty line id={id} mods={mods} rate={rate:F3}");
                        return;
                    }

                    CacheSelectPp(key, pp);
                    // The sprite is read from panelPpTexts at completion time and written only if
                    // this key is still the latest one requested.
                    if (string.Equals(latestSelectKey, key, StringComparison.Ordinal) && panelPpTexts.TryGetValue(panel, out var current))
                        ScheduleOnUpdateThread(current, () => SetSpriteText(current, pp));
                    TraceToFile($"[selterel-panel-pp] ok id={id} mode={rulesetId} mods={mods} rate={rate:F3} {pp}");
                }
                catch (Exception ex)
                {
                    TraceToFile("[selterel-panel-pp] error=" + ex.Message);
                }
                finally
                {
                    selectInFlight.TryRemove(key, out var _);
                }
            }));
        }
        catch (Exception ex)
        {
            TraceToFile("[selterel-panel-pp] outer=" + ex.Message);
        }
    }

    /// <summary>
    /// Creates one text sprite of the game's own sprite type per panel and attaches it next to the
    /// star rating display. Any missing piece returns null without registering anything, so the
    /// next update tries again.
    /// </summary>
    private static object? EnsurePanelPpText(object panel)
    {
        if (panelPpTexts.TryGetValue(panel, out var existing))
            return existing;

        try
        {
            var starRatingDisplay = ReadMember(panel, "starRatingDisplay");
            if (starRatingDisplay is null)
                return null;

            // The sprite goes into the star rating display's parent container so it sits on the
            // same row.
            var parent = starRatingDisplay.GetType().GetProperty("Parent", BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(starRatingDisplay);
            if (parent is null)
                return null;

            // The sprite type is looked up in the panel's own assembly by full name.
            var spriteType = panel.GetType().Assembly.GetType("osu.Game.Graphics.Sprites.OsuSpriteText");
            if (spriteType is null)
                return null;

            var text = Activator.CreateInstance(spriteType);

            var anchorProp = starRatingDisplay.GetType().GetProperty("Anchor")?.PropertyType;
            if (anchorProp is not null && anchorProp.IsEnum)
            {
                // Value 10 is CentreLeft in osu.Framework's Anchor.
                var centreLeft = Enum.ToObject(anchorProp, 10);
                spriteType.GetProperty("Anchor")?.SetValue(text, centreLeft);
                spriteType.GetProperty("Origin")?.SetValue(text, centreLeft);
            }

            // Margin is created from the game's own margin type; only its left edge is set.
            var margin = spriteType.GetProperty("Margin");
            if (margin is not null)
            {
                var marginValue = Activator.CreateInstance(margin.PropertyType);
                // Left is looked up as a public field; the boxed default margin is changed and
                // then assigned to the sprite.
                margin.PropertyType.GetField("Left")?.SetValue(marginValue, 4f);
                margin.SetValue(text, marginValue);
            }

            var color = spriteType.GetProperty("Colour");
            if (color is not null)
            {
                // Color4 is searched in every loaded assembly, falling back to loading it by
                // assembly-qualified name.
                var color4 = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("osuTK.Graphics.Color4"))
                    .FirstOrDefault(type => type is not null) ??
                             Type.GetType("osuTK.Graphics.Color4, osuTK");
                if (color4 is not null)
                {
                    var white = color4.GetProperty("White", BindingFlags.Static | BindingFlags.Public)!.GetValue(null);
                    // Assigned directly when the Colour property accepts Color4, otherwise through
                    // that property type's implicit conversion from Color4; with neither, the
                    // default colour stays.
                    if (color.PropertyType.IsAssignableFrom(color4))
                    {
                        color.SetValue(text, white);
                    }
                    else
                    {
                        var implicitConversion = color.PropertyType.GetMethods(BindingFlags.Static | BindingFlags.Public)
                            .FirstOrDefault(m => m.Name == "op_Implicit" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == color4);
                        if (implicitConversion is not null)
                            color.SetValue(text, implicitConversion.Invoke(null, [white]));
                    }
                }
            }

            // Font setup is best-effort; a failure keeps the sprite's default font.
            try
            {
                var osuFont = panel.GetType().Assembly.GetType("osu.Game.Graphics.OsuFont");
                var style = osuFont?.GetProperty("Style", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                var caption1 = style?.GetType().GetProperty("Caption1")?.GetValue(style);
                if (caption1 is not null)
                    spriteType.GetProperty("Font")?.SetValue(text, caption1);
            }
            catch
            {
            }

            // Starts empty so nothing shows until the PP line or placeholder is set.
            SetSpriteText(text, "");

            // Add to the parent of the native star rating display, preferring Insert at index 1.
            MethodInfo? insert = null;
            MethodInfo? add = null;
            // Base types are walked with DeclaredOnly so methods on each level are inspected; the
            // loop stops once both an Insert(int, T) and an Add(T) accepting the sprite are found.
            for (var t = parent.GetType(); t != null && (insert == null || add == null); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    var ps = m.GetParameters();
                    if (insert == null && m.Name == "Insert" && ps.Length == 2 && ps[0].ParameterType == typeof(int) && ps[1].ParameterType.IsAssignableFrom(spriteType))
                        insert = m;
                    if (add == null && m.Name == "Add" && ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(spriteType))
                        add = m;
                }
            }
            // Inserting at index 1 places the sprite right after the container's first child; Add
            // appends it at the end.
            if (insert != null)
                insert.Invoke(parent, [1, text]);
            else if (add != null)
                add.Invoke(parent, [text]);
            else
            {
                TraceToFile("[selterel-panel-pp] no Insert/Add on starRating parent " + parent.GetType().FullName);
                return null;
            }

            // Registered only after attaching succeeds, so a failed attach is retried on the next
            // update.
            panelPpTexts.Add(panel, text!);
            return text;
        }
        catch (Exception ex)
        {
            TraceToFile("[selterel-panel-pp] ensure text failed: " + ex.Message);
            return null;
        }
    }

    private static void EnsureSongSelectPoller(object display)
    {
        // Re-run the song select update every 150 ms, up to 800 times, once per display.
        var id = RuntimeHelpers.GetHashCode(display);
        // After the 800th tick (about 120 seconds) the entry is removed, and the next
        // UpdateSongSelectPp call starts a fresh poller for the display.
        selectPollers.GetOrAdd(id, _ => Task.Run(async () =>
        {
            try
            {
                for (var i = 0; i < 800; i++)
                {
                    await Task.Delay(150);
                    // The update runs on the game's update thread. This recursive call is
                    // protected by GetOrAdd: while the poller exists, EnsureSongSelectPoller does
                    // not start another.
                    ScheduleOnUpdateThread(display, () => UpdateSongSelectPp(display));
                }
            }
            catch
            {
            }
            finally
            {
                selectPollers.TryRemove(id, out var _);
            }
        }));
    }

    /// <summary>
    /// Sources are tried in the given order; for each one, a Ruleset or RulesetInfo object is read
    /// first, then a name string. The first hit wins, and 0 is returned when nothing matches.
    /// </summary>
    private static int ReadRulesetId(params object?[] sources)
    {
        foreach (var source in sources)
        {
            if (source is null)
                continue;

            var ruleset =
                ReadMember(source, "Ruleset") ??
                ReadMember(source, "RulesetInfo");
            if (ReadRulesetIdFromObject(ruleset) is { } fromRuleset)
                return fromRuleset;

            // Name properties are tried as Mode, RulesetName, then ShortName.
            if (RulesetIdFromName(ReadString(source, "Mode") ?? ReadString(source, "RulesetName") ?? ReadString(source, "ShortName")) is { } namedRuleset)
                return namedRuleset;
        }

        return 0;
    }

    /// <summary>
    /// Checks the score itself, then its ScoreInfo and Score members, preferring an explicit id in
    /// 0..3; out-of-range ids are ignored.
    /// </summary>
    private static int? ReadRulesetIdFromScore(object score)
    {
        foreach (var source in new[] { score, ReadMember(score, "ScoreInfo"), ReadMember(score, "Score") })
        {
            if (source is null)
                continue;

            var explicitId = ReadInt(source, "RulesetID") ?? ReadInt(source, "RulesetId");
            if (explicitId is >= 0 and <= 3)
                return explicitId;

            var fromRuleset = ReadRulesetIdFromObject(ReadMember(source, "Ruleset") ?? ReadMember(source, "RulesetInfo"));
            if (fromRuleset is not null)
                return fromRuleset;
        }

        return null;
    }

    private static int? ReadRulesetIdFromObject(object? ruleset)
    {
        if (ruleset is null) return null;

        // Six id spellings are tried in order; only 0..3 is accepted, and otherwise the ruleset's
        // names are parsed.
        var id = ReadInt(ruleset, "OnlineID") ??
                 ReadInt(ruleset, "OnlineId") ??
                 ReadInt(ruleset, "RulesetID") ??
                 ReadInt(ruleset, "RulesetId") ??
                 ReadInt(ruleset, "ID") ??
                 ReadInt(ruleset, "Id");
        if (id is >= 0 and <= 3)
            return id;

        return RulesetIdFromName(ReadString(ruleset, "ShortName") ?? ReadString(ruleset, "Name") ?? ReadString(ruleset, "Description"));
    }

    /// <summary>
    /// Rules are checked in order on the trimmed lower-case name. For example, "osu!catch" is
    /// neither "osu" nor "osu!" and contains no "standard", so it reaches the catch rule and gives
    /// 2, while "Taiko" gives 1. An unrecognized name gives null.
    /// </summary>
    private static int? RulesetIdFromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var normalized = name.Trim().ToLowerInvariant();
        if (normalized == "osu" || normalized == "osu!" || normalized == "standard" || normalized.Contains("standard")) return 0;
        if (normalized == "taiko" || normalized.Contains("taiko")) return 1;
        if (normalized == "fruits" || normalized == "catch" || normalized == "osu!catch" || normalized.Contains("catch")) return 2;
        if (normalized == "mania" || normalized == "osu!mania" || normalized.Contains("mania")) return 3;
        return null;
    }

    private static async Task<string> CalculateSelectPpLine(
        int id,
        string hash,
        int rulesetId,
        int mods,
        double rate,
        int maxCombo,
        bool difficultyAdjustPenalty)
    {
        // The four accuracies are requested concurrently, and results come back in the same order.
        var accuracies = new[] { 100d, 99d, 98d, 95d };
        var values = await Task.WhenAll(
                accuracies.Select(acc =>
                    CalculateSelectPp(id, hash, rulesetId, mods, rate, maxCombo, acc, difficultyAdjustPenalty)));

        // If all four values are null or non-positive the line is empty, and the callers store
        // UnavailablePp.
        if (values.All(value => value is null or <= 0))
            return string.Empty;

        var parts = new List<string>(accuracies.Length);
        for (var i = 0; i < accuracies.Length; i++)
        {
            // Format "0.##" drops trailing zeros, e.g. "PP: 100% 312.45pp | 99% 298pp | 98% -- |
            // 95% 250.1pp".
            parts.Add(values[i] is > 0
                ? $"{accuracies[i]:0}% {values[i]:0.##}pp"
                : $"{accuracies[i]:0}% --");
        }

        return "PP: " + string.Join(" | ", parts);
    }

    private static async Task<double?> CalculateSelectPp(
        int id,
        string hash,
        int rulesetId,
        int mods,
        double rate,
        int maxCombo,
        double acc,
        bool difficultyAdjustPenalty)
    {
        // The 0.92 penalty is applied after the raw lookup, so the raw cache serves both penalized
        // and plain requests, e.g. raw 300 becomes 276.
        var raw = await CalculateRawSelectPp(id, hash, rulesetId, mods, rate, acc);
        return raw is not null && difficultyAdjustPenalty
            ? Math.Round(raw.Value * 0.92, 2)
            : raw;
    }

    private static async Task<double?> CalculateRawSelectPp(int id, string hash, int rulesetId, int mods, double rate, double acc)
    {
        try
        {
            // The default invariant formatting gives the shortest form, e.g. 1.5 becomes "1.5" and
            // 0.75 becomes "0.75".
            var rateText = rate.ToString(CultureInfo.InvariantCulture);
            var accText = acc.ToString(CultureInfo.InvariantCulture);
            var rawKey = $"raw|{id}|{hash}|{rulesetId}|{mods}|{rateText}|{accText}";
            if (rawSelectPpCache.TryGetValue(rawKey, out var rawCached))
                return rawCached;

            // A null checksum is sent as an empty beatmapHash parameter.
            var url = $"{WebOverlayRedirect.ApiRoot}/beatmap/{id}/pp?mods={mods}&mode={rulesetId}&accuracy={Uri.EscapeDataString(accText)}&rate={Uri.EscapeDataString(rateText)}&clientFamily=lazer&beatmapHash={Uri.EscapeDataString(hash ?? string.Empty)}";
            using var response = await http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            // Only positive values are cached; failures return null uncached, so the next line
            // request for the same key tries again.
            return TryReadPp(doc.RootElement, out var pp) && pp > 0
                ? CacheRawSelectPp(rawKey, Math.Round(pp, 2))
                : null;
        }
        catch
        {
            return null;
        }

        double CacheRawSelectPp(string rawKey, double pp)
        {
            rawSelectPpCache[rawKey] = pp;
            return pp;
        }
    }

    /// <summary>Live PP: the cached API value for the current score state, otherwise the latest accepted API value of this play, otherwise the local fallback.</summary>
    public static double AdjustPerformance(object performance, object difficulty, object score)
    {
        // Unranked mods or a disallowed difficulty adjust give 0 before any live state is touched.
        if (HasUnrankedMods(score) || HasDisallowedDifficultyAdjust(score))
            return 0;

        // The game's own total, used when live values are disabled, before the first server value,
        // or after an exception.
        var fallback = SafeLocalFallback(performance);
        if (!EnableGameplayAndResultCounter)
            return fallback;

        try
        {
            var payload = BuildPayload(score);
            // A null payload gives 0.
            if (payload is null) return 0;
            var p = payload.Value;
            // The map key leaves out combo, accuracy and hit counts, so it stays fixed for one
            // play of one map with one mod set, rate and mode.
            var mapKey =
                $"{p.Hash}|{p.BeatmapId}|{p.Mods}|{p.Rate.ToString("F4", CultureInfo.InvariantCulture)}|{p.Mode}";
            // A new map key resets all per-play state and clears ppCache, so values from a
            // previous map or mod set are never shown.
            if (!string.Equals(stickyMapKey, mapKey, StringComparison.Ordinal))
            {
                stickyMapKey = mapKey;
                stickyExactPp = 0;
                latestMap = mapKey;
                lastPp = 0;
                lastPpKey = string.Empty;
                ppCache.Clear();
                latestAcceptedPassedObjects = 0;
            }

            var passedObjects = CalculatePassedObjects(p.Mode, p.N300, p.N100, p.N50, p.NGeki, p.NKatu, p.Misses);
            // Before the first judgement no objects have passed, so the counter shows 0.
            if (passedObjects <= 0) return 0;

            // The exact state already has a server value; it is shown at once and becomes the
            // sticky value.
            if (ppCache.TryGetValue(p.CacheKey, out var cached))
            {
                lastPp = cached;
                lastPpKey = p.CacheKey;
                stickyExactPp = cached;
                return cached;
            }

            var now = DateTime.UtcNow.Ticks;
            var lastRequest = Interlocked.Read(in lastRequestTicks);
            // Example: calls at 0, 0.05 and 0.12 seconds; the second falls within 0.1 s of the
            // first and sends nothing, while the third takes a new slot.
            var throttled = now - lastRequest < ThrottleTicks;
            var failedRecently = ppFailureUntil.TryGetValue(mapKey, out var nextRetryTicks) &&
                                 nextRetryTicks > now;
            // The slot is taken even when the map is in failure backoff, so backoff and throttling
            // run independently.
            if (!throttled) Interlocked.Exchange(ref lastRequestTicks, now);
            if (!throttled && !failedRecently)
            {
                var captured = p;
                var capturedMapKey = mapKey;
                // The payload and map key are captured so the task works on this call's state even
                // after later frames change the statics.
                inFlight.GetOrAdd(p.CacheKey, _ => Task.Run(async () =>
                {
                    try
                    {
                        var sitePp = await CalculateSitePp(captured);
                        if (sitePp is null or <= 0)
                        {
                            // A failed or empty response pauses requests for the whole map key for
                            // 30 seconds.
                            ppFailureUntil[capturedMapKey] = DateTime.UtcNow.AddSeconds(30).Ticks;
                            return;
                        }

                        ppFailureUntil.TryRemove(capturedMapKey, out var _);
                        // Stored before the map check; keys contain the map identity, so an entry
                        // from a previous map never matches a current state.
                        ppCache[captured.CacheKey] = sitePp.Value;
                        // The play moved to another map while this request ran, so its value must
                        // not reach the counter.
                        if (!string.Equals(stickyMapKey, capturedMapKey, StringComparison.Ordinal))
                            return;

                        var completedPassedObjects = CalculatePassedObjects(
                            captured.Mode,
                            captured.N300,
                            captured.N100,
                            captured.N50,
                            captured.NGeki,
                            captured.NKatu,
                            captured.Misses);

                        // Accept equal or newer checkpoints; refuse an older response that would rewind the counter.
                        if (!ShouldAcceptLiveResult(completedPassedObjects, latestAcceptedPassedObjects))
                            return;

                        // Accepted values update the checkpoint, the sticky value and lastPp
                        // together.
                        latestAcceptedPassedObjects = completedPassedObjects;
                        stickyExactPp = sitePp.Value;
                        lastPp = sitePp.Value;
                        lastPpKey = captured.CacheKey;
                        TraceToFile($"[selterel-live-pp] id={captured.BeatmapId} mods={captured.Mods} rate={captured.Rate:F3} " +
                                    $"combo={captured.Combo} miss={captured.Misses} acc={captured.Accuracy:F2} pp={sitePp.Value:F2}");

                    }
                    catch (Exception ex)
                    {
                        TraceToFile("[selterel-live-pp] error=" + ex.Message);
                    }
                    finally
                    {
                        inFlight.TryRemove(captured.CacheKey, out var _);
                    }
                }));
            }
            // While the request for this state runs, the latest accepted server value of this play
            // is shown; the local fallback only before the first one arrives.
            return ChooseLivePp(stickyExactPp, fallback);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Prefers the exact value, then the current estimate; non-positive values yield 0.
    /// </summary>
    public static double ChooseLivePp(double exactPp, double currentPp)
        => exactPp > 0 ? exactPp : (currentPp > 0 ? currentPp : 0);

    /// <summary>
    /// A newer online checkpoint can arrive late, but older, slower HTTP tasks must not
    /// rewind the counter. Ties are allowed so refreshed responses can replace cache entries.
    /// </summary>
    public static bool ShouldAcceptLiveResult(int completedPassedObjects, int acceptedPassedObjects)
        => completedPassedObjects > 0 && completedPassedObjects >= acceptedPassedObjects;

    /// <summary>
    /// Builds the same key as LivePayload.CacheKey; the "test" rate source has no effect on it, and
    /// the penalty is fixed to false, so the key always ends in "|False".
    /// </summary>
    public static string BuildLiveCacheKey(string? hash, int beatmapId, int mode, int mods, int combo, int misses, double accuracy,
        int n300, int n100, int n50, int nGeki, int nKatu, double rate)
        => new LivePayload(hash ?? string.Empty, beatmapId, mode, mods, combo, misses, accuracy, n300, n100, n50, nGeki, nKatu,
            rate, "test", false).CacheKey;

    private static LivePayload? BuildPayload(object score)
    {
        var acc = ReadDouble(score, "Accuracy") ?? 0;
        // A fraction is turned into a percentage, e.g. 0.9834 becomes 98.34; values above 1 are
        // taken as already in percent.
        if (acc <= 1) acc *= 100;
        var combo = ReadInt(score, "MaxCombo") ?? ReadInt(score, "Combo") ?? 0;
        // An explicit ruleset id on the score wins; the generic reader falls back to 0 when
        // nothing matches.
        var mode = ReadRulesetIdFromScore(score) ?? ReadRulesetId(score);
        var misses = ReadStatistic(score, "Miss", "miss");
        var n300 = ReadStatistic(score, "Great", "great");
        // Hit counts are mapped per mode: mode 2 uses large and small tick hits and small tick
        // misses, mode 3 uses Perfect and Good as geki and katu, and mode 1 sends no 50 count.
        var n100 = mode == 2 ? ReadStatistic(score, "LargeTickHit", "large_tick_hit") : ReadStatistic(score, "Ok", "ok");
        var n50 = mode == 2 ? ReadStatistic(score, "SmallTickHit", "small_tick_hit") : mode == 1 ? 0 : ReadStatistic(score, "Meh", "meh");
        var nGeki = mode == 3 ? ReadStatistic(score, "Perfect", "perfect") : 0;
        var nKatu = mode == 3 ? ReadStatistic(score, "Good", "good") : mode == 2 ? ReadStatistic(score, "SmallTickMiss", "small_tick_miss") : 0;
        // In mode 2, large tick misses are added to misses.
        if (mode == 2) misses += ReadStatistic(score, "LargeTickMiss", "large_tick_miss");
        var mods = ModsBitmask(score);
        if ((mods & 128) != 0) mods &= ~1;
        var beatmap = ReadMember(score, "BeatmapInfo");
        // A BeatmapHash string on the score wins over the beatmap info checksums.
        var hash = ReadString(score, "BeatmapHash") ?? ReadBeatmapChecksum(beatmap);
        var id = ReadNestedInt(score, "BeatmapInfo", "OnlineID") ?? ReadNestedInt(score, "BeatmapInfo", "OnlineId") ?? 0;
        // Calls the object overload, which reads the score's own Mods property.
        var (rate, rateSource) = ExtractSpeedRate(score, mods);
        return new LivePayload(hash, id, mode, mods, combo, misses, acc, n300, n100, n50, nGeki, nKatu, rate, rateSource,
            HasRankedDifficultyAdjust(score));
    }

    /// <summary>Speed multiplier from the score's mods; defaults are 1.5 (DT/NC) and 0.75 (HT).</summary>
    private static (double rate, string source) ExtractSpeedRate(object score, int mods)
    {
        // Bit 64 is DT, and bit 512 appears only through NC's 576 in AcronymToBit; bit 256 is HT.
        var hasDt = (mods & 64) != 0 || (mods & 512) != 0;
        var hasHt = (mods & 256) != 0;
        if (hasDt)
        {
            var scoreMods = score.GetType().GetProperty("Mods", BindingFlags.Instance | BindingFlags.Public)?.GetValue(score) as System.Collections.IEnumerable;
            if (scoreMods is not null)
            {
                foreach (var mod in scoreMods)
                {
                    if (mod is null) continue;
                    var acronym = mod.GetType().GetProperty("Acronym", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod)?.ToString() ?? "";
                    if (acronym is not ("DT" or "NC")) continue;
                    // Rate sources are tried in order: a SpeedChange or speed_change member
                    // (unwrapping Value), then Settings.speed_change, then Settings.SpeedChange;
                    // ResolveSpeedRate checks that the value fits the mod.
                    if (TryReadModSpeedChange(mod, out var directRate)) return ResolveSpeedRate(mods, directRate);
                    var settings = mod.GetType().GetProperty("Settings", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod);
                    if (settings is null) continue;
                    var apiSpeedChange = settings.GetType().GetProperty("speed_change", BindingFlags.Instance | BindingFlags.Public)?.GetValue(settings);
                    if (apiSpeedChange is double apiRate && apiRate > 0) return ResolveSpeedRate(mods, apiRate);
                    var typedSpeedChange = settings.GetType().GetProperty("SpeedChange", BindingFlags.Instance | BindingFlags.Public)?.GetValue(settings);
                    if (typedSpeedChange is double typedRate && typedRate > 0) return ResolveSpeedRate(mods, typedRate);
                }
            }
            // No readable rate on any DT or NC mod gives the 1.5 default.
            return (1.5, "default_dt");
        }
        if (hasHt)
        {
            var scoreMods = score.GetType().GetProperty("Mods", BindingFlags.Instance | BindingFlags.Public)?.GetValue(score) as System.Collections.IEnumerable;
            if (scoreMods is not null)
            {
                foreach (var mod in scoreMods)
                {
                    if (mod is null) continue;
                    var acronym = mod.GetType().GetProperty("Acronym", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod)?.ToString() ?? "";
                    if (acronym != "HT") continue;
                    if (TryReadModSpeedChange(mod, out var directRate)) return ResolveSpeedRate(mods, directRate);
                    var settings = mod.GetType().GetProperty("Settings", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod);
                    if (settings is null) continue;
                    var apiSpeedChange = settings.GetType().GetProperty("speed_change", BindingFlags.Instance | BindingFlags.Public)?.GetValue(settings);
                    if (apiSpeedChange is double apiRate && apiRate > 0) return ResolveSpeedRate(mods, apiRate);
                    var typedSpeedChange = settings.GetType().GetProperty("SpeedChange", BindingFlags.Instance | BindingFlags.Public)?.GetValue(settings);
                    if (typedSpeedChange is double typedRate && typedRate > 0) return ResolveSpeedRate(mods, typedRate);
                }
            }
            return (0.75, "default_ht");
        }
        return (1.0, "none");
    }

    /// <summary>
    /// Same speed extraction as score panels, but for select-screen Mod enumerables.
    /// </summary>
    private static (double rate, string source) ExtractSpeedRate(System.Collections.IEnumerable? modsEnum, int mods)
    {
        var hasDt = (mods & 64) != 0 || (mods & 512) != 0;
        var hasHt = (mods & 256) != 0;
        if (modsEnum is not null)
        {
            foreach (var mod in modsEnum)
            {
                if (mod is null) continue;
                var acronym = mod.GetType().GetProperty("Acronym", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod)?.ToString() ?? "";
                if (acronym is not ("DT" or "NC" or "HT")) continue;
                if (TryReadModSpeedChange(mod, out var directRate)) return ResolveSpeedRate(mods, directRate);
                var settings = mod.GetType().GetProperty("Settings", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod);
                if (settings is null) continue;
                var apiSpeedChange = settings.GetType().GetProperty("speed_change", BindingFlags.Instance | BindingFlags.Public)?.GetValue(settings);
                if (apiSpeedChange is double apiRate && apiRate > 0) return ResolveSpeedRate(mods, apiRate);
                var typedSpeedChange = settings.GetType().GetProperty("SpeedChange", BindingFlags.Instance | BindingFlags.Public)?.GetValue(settings);
                if (typedSpeedChange is double typedRate && typedRate > 0) return ResolveSpeedRate(mods, typedRate);
            }
        }
        if (hasDt) return (1.5, "default_dt");
        if (hasHt) return (0.75, "default_ht");
        return (1.0, "none");
    }

    /// <summary>
    /// Keeps an explicit rate only when it is finite, positive and matches the active speed mods:
    /// 1.01 to 3.0 for DT, 0.5 to 0.99 for HT, either range when both bits are set. For example,
    /// mods 64 with 1.25 gives (1.25, "speed_change"), mods 64 with 0.8 gives (1.5, "default_dt"),
    /// and a rate of 1.0 always falls to the defaults.
    /// </summary>
    public static (double rate, string source) ResolveSpeedRate(int mods, double? explicitRate)
    {
        var hasDt = (mods & 64) != 0 || (mods & 512) != 0;
        var hasHt = (mods & 256) != 0;
        if (explicitRate is { } raw &&
            !double.IsNaN(raw) &&
            !double.IsInfinity(raw) &&
            raw > 0)
        {
            var rawSpeedUp = raw is >= 1.01 and <= 3.0;
            var rawSlowdown = raw is >= 0.5 and <= 0.99;
            if (hasDt && !hasHt && rawSpeedUp) return (raw, "speed_change");
            if (hasHt && !hasDt && rawSlowdown) return (raw, "speed_change");
            if (hasDt && hasHt)
            {
                if (rawSpeedUp) return (raw, "speed_change");
                if (rawSlowdown) return (raw, "speed_change");
            }
            if (hasDt && rawSpeedUp) return (raw, "speed_change");
            if (hasHt && rawSlowdown) return (raw, "speed_change");
        }
        return hasDt ? (1.5, "default_dt") : hasHt ? (0.75, "default_ht") : (1.0, "none");
    }

    /// <summary>
    /// SpeedChange is tried before speed_change; only a positive value counts.
    /// </summary>
    private static bool TryReadModSpeedChange(object mod, out double rate)
    {
        foreach (var name in new[] { "SpeedChange", "speed_change" })
        {
            if (TryReadNumericMemberDeep(mod, name, out var raw) && raw > 0)
            {
                rate = raw;
                return true;
            }
        }

        rate = 0;
        return false;
    }

    public static bool HasDisallowedDifficultyAdjust(object source)
    {
        // The source may itself be the mod list, or carry it as Mods, or as mods.Value.
        var mods = source as System.Collections.IEnumerable
                   ?? ReadMember(source, "Mods") as System.Collections.IEnumerable
                   ?? ReadMember(ReadMember(source, "mods"), "Value") as System.Collections.IEnumerable;
        if (mods is null) return false;

        foreach (var mod in mods)
        {
            if (mod is null) continue;
            // Only DA mods are checked, with the acronym compared case-insensitively.
            if (!string.Equals(ReadMember(mod, "Acronym")?.ToString(), "DA", StringComparison.OrdinalIgnoreCase))
                continue;

            var settings = ReadMember(mod, "Settings") ?? mod;
            if (HasDisallowedDifficultyAdjustDictionary(settings)) return true;

            // A typed setting counts as set when it reads as a number directly or through Value; a
            // holder whose Value is null reads as unset.
            if (TryReadNumericMemberDeep(settings, "CircleSize", out _) ||
                TryReadNumericMemberDeep(settings, "circle_size", out _) ||
                TryReadNumericMemberDeep(settings, "OverallDifficulty", out _) ||
                TryReadNumericMemberDeep(settings, "overall_difficulty", out _) ||
                ReadBooleanSetting(settings, "ExtendedLimits") ||
                ReadBooleanSetting(settings, "extended_limits"))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checked in order: DA is ranked unless its settings are disallowed; WU, WD, MG and AS are
    /// unranked; a mod whose Type reads "Fun" is ranked; anything else is ranked only if its
    /// acronym is in the list below.
    /// </summary>
    public static bool IsRankedMod(object mod)
    {
        var acronym = ReadMember(mod, "Acronym")?.ToString() ?? "";
        if (acronym == "DA")
            return !HasDisallowedDifficultyAdjust(new[] { mod });

        if (acronym is "WU" or "WD" or "MG" or "AS")
            return false;

        if (string.Equals(ReadMember(mod, "Type")?.ToString(), "Fun", StringComparison.OrdinalIgnoreCase))
            return true;

        return acronym is
            "EZ" or "NF" or "NC" or "HD" or "HT" or "HR" or "DC" or "DT" or
            "DA" or "SD" or "SO" or "PF" or "FL" or "FX" or "TD" or
            "RX" or "AP" or "CL" or "MR";
    }

    /// <summary>
    /// Any single non-null mod rejected by IsRankedMod makes the whole set unranked; a null or
    /// missing list counts as ranked.
    /// </summary>
    public static bool HasUnrankedMods(object source)
    {
        var mods = source as System.Collections.IEnumerable
                   ?? ReadMember(source, "Mods") as System.Collections.IEnumerable
                   ?? ReadMember(ReadMember(source, "mods"), "Value") as System.Collections.IEnumerable;
        if (mods is null) return false;
        foreach (var mod in mods)
            if (mod is not null && !IsRankedMod(mod)) return true;
        return false;
    }

    /// <summary>
    /// A DA mod with drain rate or approach rate set is flagged here, and callers then scale PP by
    /// 0.92.
    /// </summary>
    public static bool HasRankedDifficultyAdjust(object source)
    {
        var mods = source as System.Collections.IEnumerable
                   ?? ReadMember(source, "Mods") as System.Collections.IEnumerable
                   ?? ReadMember(ReadMember(source, "mods"), "Value") as System.Collections.IEnumerable;
        if (mods is null) return false;

        foreach (var mod in mods)
        {
            if (mod is null) continue;
            if (!string.Equals(ReadMember(mod, "Acronym")?.ToString(), "DA", StringComparison.OrdinalIgnoreCase))
                continue;

            var settings = ReadMember(mod, "Settings") ?? mod;
            if (TryReadNumericMemberDeep(settings, "DrainRate", out _) ||
                TryReadNumericMemberDeep(settings, "drain_rate", out _) ||
                TryReadNumericMemberDeep(settings, "ApproachRate", out _) ||
                TryReadNumericMemberDeep(settings, "approach_rate", out _))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// DifficultyAdjust can arrive as API-style dictionary keys, not only as typed
    /// properties on osu!'s mod object. Unset OD/CS is valid; explicit OD/CS or
    /// Extended limits is an explicit play setting and must receive PP: 0.
    /// </summary>
    private static bool HasDisallowedDifficultyAdjustDictionary(object? settings)
    {
        // Keys are normalized by dropping underscores and lower-casing, so "circle_size" and
        // "CircleSize" both match; a CS or OD key counts whatever its value, while extended limits
        // counts only as a true bool.
        if (settings is not System.Collections.IDictionary dictionary) return false;

        foreach (System.Collections.DictionaryEntry entry in dictionary)
        {
            var key = entry.Key?.ToString()?.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant() ?? "";
            if (key is "circlesize" or "overalldifficulty")
                return true;

            if (key == "extendedlimits" && entry.Value is bool extendedLimits && extendedLimits)
                return true;
        }

        return false;
    }

    private static bool ReadBooleanSetting(object source, string name)
    {
        // A setting holder is unwrapped through Value, so a holder with Value true reads as true.
        var raw = ReadMember(source, name);
        raw = ReadMember(raw, "Value") ?? raw;
        return raw is bool value && value;
    }

    private static void UpdatePanelStatus(
        object panel,
        object beatmapInfo,
        object authorText,
        string authorLine,
        int beatmapId,
        string hash)
    {
        // With neither id nor checksum there is nothing to look up.
        if (beatmapId <= 0 && string.IsNullOrWhiteSpace(hash))
            return;

        // Statuses are keyed by beatmap id, and a hit is appended to the author line at once.
        if (statusCache.TryGetValue(beatmapId, out var cachedStatus))
        {
            SetSpriteText(authorText, $"{authorLine} · {cachedStatus}");
            return;
        }

        // GetOrAdd keeps one lookup per id; the finally removes it, so failed lookups are retried
        // on later updates.
        statusInFlight.GetOrAdd(beatmapId, key => Task.Run(async () =>
        {
            try
            {
                using var response = await http.GetAsync(BuildStatusLookupUrl(beatmapId, hash));
                if (!response.IsSuccessStatusCode)
                    return;

                await using var stream = await response.Content.ReadAsStreamAsync();
                using var document = await JsonDocument.ParseAsync(stream);
                if (!document.RootElement.TryGetProperty("status", out var statusElement))
                    return;

                var status = statusElement.GetString();
                if (string.IsNullOrWhiteSpace(status))
                    return;

                // Capitalizes the first letter, e.g. "ranked" becomes "Ranked".
                status = char.ToUpperInvariant(status[0]) + status[1..];
                statusCache[beatmapId] = status;

                var currentBeatmap = ReadMember(panel, "beatmap");
                var currentOnlineId = ReadInt(currentBeatmap, "OnlineID") ??
                                      ReadInt(currentBeatmap, "OnlineId") ??
                                      0;
                // The panel may show another beatmap by now, so its current id is re-read before
                // the text is changed.
                if (currentOnlineId == beatmapId)
                    ScheduleOnUpdateThread(authorText, () => SetSpriteText(authorText, $"{authorLine} · {status}"));
            }
            catch
            {
            }
            finally
            {
                statusInFlight.TryRemove(beatmapId, out _);
            }
        }));
    }

    /// <summary>
    /// Plausible ids use the beatmap endpoint directly; all others use the checksum lookup with an
    /// escaped, possibly empty, hash.
    /// </summary>
    public static string BuildStatusLookupUrl(int beatmapId, string? hash)
        => IsPlausibleOnlineBeatmapId(beatmapId)
            ? $"{WebOverlayRedirect.ApiRoot}/api/v2/beatmaps/{beatmapId}"
            : $"{WebOverlayRedirect.ApiRoot}/api/v2/beatmaps/lookup?checksum={Uri.EscapeDataString(hash ?? string.Empty)}";

    /// <summary>Reads scalar numeric mod settings. Wrapped IBindable values are unwrapped when present.</summary>
    private static bool TryReadNumericMemberDeep(object obj, string name, out double value)
    {
        value = 0;
        if (obj is null)
            return false;

        var type = obj.GetType();
        var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var field =
            type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
            type.GetField("<" + name + ">k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // A property value wins; a null property value falls through to the field or backing
        // field.
        var raw = property?.GetValue(obj) ?? field?.GetValue(obj);

        if (TryConvertDouble(raw, out value))
            return true;

        // Unwraps holders, e.g. a holder with Value 5.0 yields 5.0, while a null Value yields
        // false.
        var wrapper = raw?.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(raw)
            ?? raw?.GetType().GetField("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(raw);
        return TryConvertDouble(wrapper, out value);
    }

    private static bool TryConvertDouble(object? raw, out double value)
    {
        try
        {
            switch (raw)
            {
                case null:
                    value = 0;
                    return false;
                case double converted:
                    value = converted;
                    return true;
                case float converted:
                    value = converted;
                    return true;
                case decimal converted:
                    value = (double)converted;
                    return true;
                case int converted:
                    value = converted;
                    return true;
                case long converted:
                    value = converted;
                    return true;
            }

            // Other convertible values go through invariant conversion, e.g. the string "1.5"
            // gives 1.5; non-convertible objects or text like "abc" throw and become false.
            value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            value = 0;
            return false;
        }
    }

    private static async Task<double?> CalculateSitePp(LivePayload p)
    {
        try
        {
            var resolvedBeatmapId = p.BeatmapId;
            if (!IsPlausibleOnlineBeatmapId(resolvedBeatmapId) && !string.IsNullOrWhiteSpace(p.Hash))
            {
                // A cached lookup avoids a second request for the same checksum.
                if (beatmapIdCache.TryGetValue(p.Hash, out var cachedBeatmapId) && cachedBeatmapId > 0)
                    resolvedBeatmapId = cachedBeatmapId;
                else if (await ResolveBeatmapId(p.Hash) is { } lookedUpBeatmapId)
                {
                    resolvedBeatmapId = lookedUpBeatmapId;
                    beatmapIdCache[p.Hash] = lookedUpBeatmapId;
                }
            }

            if (!IsPlausibleOnlineBeatmapId(resolvedBeatmapId) && IsPlausibleOnlineBeatmapId(p.BeatmapId))
                resolvedBeatmapId = p.BeatmapId;

            if (resolvedBeatmapId <= 0 && string.IsNullOrWhiteSpace(p.Hash))
                return null;

            // Only ids from 1 to 10,000,000 reach the endpoint.
            if (!IsPlausibleOnlineBeatmapId(resolvedBeatmapId))
                return null;

            var acc = p.Accuracy.ToString(CultureInfo.InvariantCulture);
            var rate = p.Rate.ToString(CultureInfo.InvariantCulture);
            // The passed-object count is computed from the same hit counts and sent with them.
            var passedObjects = CalculatePassedObjects(p.Mode, p.N300, p.N100, p.N50, p.NGeki, p.NKatu, p.Misses);
            var url = $"{WebOverlayRedirect.ApiRoot}/beatmap/{resolvedBeatmapId}/pp?mods={p.Mods}&mode={p.Mode}&combo={p.Combo}&misses={p.Misses}" +
                      $"&accuracy={Uri.EscapeDataString(acc)}&rate={Uri.EscapeDataString(rate)}" +
                      $"&clientFamily=lazer&beatmapHash={Uri.EscapeDataString(p.Hash ?? string.Empty)}" +
                      $"&n300={p.N300}&n100={p.N100}&n50={p.N50}&nGeki={p.NGeki}&nKatu={p.NKatu}&passedObjects={passedObjects}";

            using var response = await http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            if (!TryReadPp(doc.RootElement, out var pp) || pp <= 0)
                return null;

            // The difficulty-adjust penalty is applied after the request and the result rounded,
            // e.g. 250.0 becomes 230.0.
            var adjusted = p.DifficultyAdjustPenalty ? pp * 0.92 : pp;
            return Math.Round(adjusted, 2);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<int?> ResolveBeatmapId(string hash)
    {
        // A cached positive id skips the request.
        if (beatmapIdCache.TryGetValue(hash, out var cached) && cached > 0)
            return cached;

        try
        {
            var url = $"{WebOverlayRedirect.ApiRoot}/api/v2/beatmaps/lookup?checksum={Uri.EscapeDataString(hash)}";
            // ConfigureAwait(false) lets continuations run without the caller's synchronization
            // context, which matters because BuildBeatmapWebsiteUrl blocks on this task.
            using var response = await http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            // The set id is cached only together with a positive beatmap id; a failed lookup
            // caches nothing, so later calls retry.
            if (doc.RootElement.TryGetProperty("id", out var id) && id.TryGetInt32(out var onlineId) && onlineId > 0)
            {
                beatmapIdCache[hash] = onlineId;
                if (doc.RootElement.TryGetProperty("beatmapset_id", out var setId) && setId.TryGetInt32(out var setIdValue) && setIdValue > 0)
                    beatmapSetIdCache[hash] = setIdValue;
                return onlineId;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Prefers the online checksum, then MD5, then the Hash field; blank checksums are skipped.
    /// </summary>
    public static string SelectBeatmapChecksum(string? onlineMd5Hash, string? md5Hash, string? hash)
        => !string.IsNullOrWhiteSpace(onlineMd5Hash)
            ? onlineMd5Hash
            : !string.IsNullOrWhiteSpace(md5Hash)
                ? md5Hash
                : hash ?? string.Empty;

    public static string BuildBeatmapWebsiteUrl(object? beatmapInfo)
    {
        var hash = ReadBeatmapChecksum(beatmapInfo);
        // Ids cached by earlier lookups win over the beatmap info's own values.
        var beatmapId = beatmapIdCache.TryGetValue(hash, out var cachedBeatmapId)
            ? cachedBeatmapId
            : ReadInt(beatmapInfo, "OnlineID") ?? 0;

        var beatmapSet = ReadMember(beatmapInfo, "BeatmapSet");
        var beatmapSetId = beatmapSetIdCache.TryGetValue(hash, out var cachedBeatmapSetId)
            ? cachedBeatmapSetId
            : ReadInt(beatmapSet, "OnlineID") ?? 0;

        if ((!IsPlausibleOnlineBeatmapId(beatmapId) || !IsPlausibleOnlineBeatmapId(beatmapSetId))
            && !string.IsNullOrWhiteSpace(hash))
        {
            // Blocks the calling thread until the lookup finishes, at most the client's 30 second
            // timeout.
            var resolvedBeatmapId = ResolveBeatmapId(hash).ConfigureAwait(false).GetAwaiter().GetResult();
            if (resolvedBeatmapId is > 0)
                beatmapId = resolvedBeatmapId.Value;
            if (beatmapSetIdCache.TryGetValue(hash, out var resolvedBeatmapSetId))
                beatmapSetId = resolvedBeatmapSetId;
        }

        // Without both ids a fixed search page address is returned.
        if (!IsPlausibleOnlineBeatmapId(beatmapId) || !IsPlausibleOnlineBeatmapId(beatmapSetId))
            return "https://rhythm-server.example/beatmaps/search";

        // Builds the site address from the set id and beatmap id.
        return $"{WebOverlayRedirect.WebsiteRoot}/beatmapsets/{beatmapSetId}/{beatmapId}";
    }

    /// <summary>
    /// Tries OnlineMD5Hash, then MD5Hash, then Hash.
    /// </summary>
    private static string ReadBeatmapChecksum(object? beatmapInfo)
        => SelectBeatmapChecksum(
            ReadString(beatmapInfo, "OnlineMD5Hash"),
            ReadString(beatmapInfo, "MD5Hash"),
            ReadString(beatmapInfo, "Hash"));

    /// <summary>
    /// Zero and negative ids are false, 10,000,000 is true and 10,000,001 is false.
    /// </summary>
    public static bool IsPlausibleOnlineBeatmapId(int id)
        => id > 0 && id <= MaxPlausibleOnlineBeatmapId;

    /// <summary>
    /// The leading dot makes the match exact on the last segment, so a type ending in
    /// ".MySongSelect" does not count; a null name gives false.
    /// </summary>
    public static bool IsSongSelectTypeName(string? typeName)
        => typeName?.EndsWith(".SoloSongSelect", StringComparison.Ordinal) == true ||
           typeName?.EndsWith(".SongSelect", StringComparison.Ordinal) == true ||
           typeName?.EndsWith(".BeatmapCarousel", StringComparison.Ordinal) == true;

    /// <summary>
    /// Walks at most 32 Parent links, so a drawable nested deeper than that under song select is
    /// not recognized.
    /// </summary>
    private static bool IsSongSelectContext(object drawable)
    {
        var current = drawable;
        for (var i = 0; current is not null && i < 32; i++)
        {
            if (IsSongSelectTypeName(current.GetType().FullName))
                return true;
            current = ReadMember(current, "Parent");
        }

        return false;
    }

    private static bool TryReadPp(JsonElement e, out double pp)
    {
        // The first listed property that exists and holds a number wins.
        foreach (var n in new[] { "pp", "performance_points", "performancePoints", "PerformancePoints" })
        {
            if (e.TryGetProperty(n, out var v) && v.TryGetDouble(out pp)) return true;
        }

        pp = 0;
        return false;
    }

    private static int ModsBitmask(object score)
        => ModsBitmask(score.GetType().GetProperty("Mods", BindingFlags.Instance | BindingFlags.Public)?.GetValue(score)
                       as System.Collections.IEnumerable);

    /// <summary>
    /// ORs the acronym bit and the type-name bit of each mod, e.g. DT with HD gives 64 | 8 = 72,
    /// and NC gives 576 from either source.
    /// </summary>
    private static int ModsBitmask(System.Collections.IEnumerable? mods)
    {
        var bits = 0;
        if (mods is null) return 0;
        foreach (var mod in mods)
        {
            if (mod is null) continue;
            var acronym = mod.GetType().GetProperty("Acronym", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mod)?.ToString() ?? string.Empty;
            var typeName = mod.GetType().Name;
            bits |= AcronymToBit(acronym) | TypeNameToBit(typeName);
        }
        return bits;
    }

    /// <summary>
    /// Like GetPropertyValue but without the interface step; a property that returns null falls
    /// through to the field checks.
    /// </summary>
    private static object? ReadMember(object? o, string name)
    {
        if (o is null) return null;
        var type = o.GetType();
        var p = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var value = p?.GetValue(o);
        if (value is not null) return value;
        var f = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        value = f?.GetValue(o);
        if (value is not null) return value;
        var backing = type.GetField("<" + name + ">k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return backing?.GetValue(o);
    }

    /// <summary>
    /// Background tasks hand drawable changes to the game's update thread through the drawable's
    /// Schedule, since drawing and layout read the drawables there. Errors are traced and never
    /// reach the game's update loop.
    /// </summary>
    private static void ScheduleOnUpdateThread(object drawable, Action action)
    {
        void run()
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                TraceToFile("[selterel-update-thread] error=" + ex.Message);
            }
        }

        // Looks up exactly Schedule(Action); without one, the action runs on the calling
        // background thread.
        var schedule = drawable.GetType().GetMethod("Schedule", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(Action)]);
        if (schedule is null)
            run();
        else
            schedule.Invoke(drawable, [(Action)run]);
    }

    /// <summary>
    /// Only a public Text property is used; without one, nothing happens.
    /// </summary>
    private static void SetSpriteText(object? text, string value)
    {
        if (text is null)
            return;

        var type = text.GetType();
        var property = type.GetProperty("Text", BindingFlags.Instance | BindingFlags.Public);
        if (property is null)
            return;

        object boxed = value;
        if (property.PropertyType != typeof(string))
        {
            // Non-string Text properties are set through their implicit conversion from string.
            var implicitConvert = property.PropertyType.GetMethods(BindingFlags.Static | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == "op_Implicit"
                                     && m.GetParameters().Length == 1
                                     && m.GetParameters()[0].ParameterType == typeof(string));
            // Without a string conversion the raw string is passed and SetValue alone decides.
            if (implicitConvert is not null)
                boxed = implicitConvert.Invoke(null, [value])!;
        }

        property.SetValue(text, boxed);
    }

    /// <summary>
    /// Case-insensitive; NC's 576 is 512 | 64 and PF's 16416 is 16384 | 32, so NC also carries the
    /// DT bit and PF the SD bit. Unknown acronyms give 0.
    /// </summary>
    private static int AcronymToBit(string a) => a.ToUpperInvariant() switch
    {
        "NF" => 1,
        "EZ" => 2,
        "TD" => 4,
        "HD" => 8,
        "HR" => 16,
        "SD" => 32,
        "DT" => 64,
        "RX" => 128,
        "HT" => 256,
        "NC" => 576,
        "FL" => 1024,
        "AT" => 2048,
        "SO" => 4096,
        "AP" => 8192,
        "PF" => 16416,
        _ => 0,
    };

    /// <summary>
    /// Substring match on the runtime type name, with the first hit winning in the order listed; it
    /// covers mods whose Acronym cannot be read. TD, AT and SO have no type-name match.
    /// </summary>
    private static int TypeNameToBit(string t)
    {
        if (t.Contains("NoFail", StringComparison.OrdinalIgnoreCase)) return 1;
        if (t.Contains("Easy", StringComparison.OrdinalIgnoreCase)) return 2;
        if (t.Contains("Hidden", StringComparison.OrdinalIgnoreCase)) return 8;
        if (t.Contains("HardRock", StringComparison.OrdinalIgnoreCase)) return 16;
        if (t.Contains("SuddenDeath", StringComparison.OrdinalIgnoreCase)) return 32;
        if (t.Contains("DoubleTime", StringComparison.OrdinalIgnoreCase)) return 64;
        if (t.Contains("Relax", StringComparison.OrdinalIgnoreCase)) return 128;
        if (t.Contains("HalfTime", StringComparison.OrdinalIgnoreCase)) return 256;
        if (t.Contains("Nightcore", StringComparison.OrdinalIgnoreCase)) return 576;
        if (t.Contains("Flashlight", StringComparison.OrdinalIgnoreCase)) return 1024;
        if (t.Contains("Autopilot", StringComparison.OrdinalIgnoreCase)) return 8192;
        return 0;
    }

    /// <summary>
    /// Passed objects: osu! counts 300/100/50 and misses; the other modes also count geki and katu.
    /// </summary>
    public static int CalculatePassedObjects(int mode, int n300, int n100, int n50, int nGeki, int nKatu, int misses)
        => mode == 0
            ? n300 + n100 + n50 + misses
            : n300 + n100 + n50 + nGeki + nKatu + misses;

    /// <summary>
    /// Reads the public Total; NaN, infinity or a non-positive value gives 0.
    /// </summary>
    public static double SafeLocalFallback(object performance)
    {
        var local = ReadDouble(performance, "Total") ?? 0;
        return double.IsFinite(local) && local > 0 ? local : 0;
    }

    /// <summary>
    /// Aim-to-speed strain count ratio rounded to two decimals, e.g. 150 over 100 gives 1.5; a
    /// speed count of 0 gives double.MaxValue.
    /// </summary>
    private static double StreamsNerf(object d)
    {
        var aim = ReadDouble(d, "AimDifficultStrainCount") ?? 0;
        var speed = ReadDouble(d, "SpeedDifficultStrainCount") ?? 0;
        return speed > 0 ? Math.Round(aim / speed * 100d) / 100d : double.MaxValue;
    }

    /// <summary>
    /// Miss count via the same alias matching as the other statistics.
    /// </summary>
    private static int ReadMisses(object score) => ReadStatistic(score, "Miss", "miss");

    private static int ReadStatistic(object score, params string[] aliases)
    {
        try
        {
            // Statistics is read as a sequence of key/value pairs; any exception yields 0.
            var stats = score.GetType().GetProperty("Statistics", BindingFlags.Instance | BindingFlags.Public)?.GetValue(score) as System.Collections.IEnumerable;
            if (stats is not null)
                foreach (var item in stats)
                {
                    // Keys go through ToString, so enum keys compare by their names.
                    var key = item.GetType().GetProperty("Key")?.GetValue(item)?.ToString() ?? string.Empty;
                    var value = item.GetType().GetProperty("Value")?.GetValue(item);
                    // The first entry whose normalized key equals any normalized alias wins.
                    foreach (var alias in aliases)
                        if (NormalizeStat(key) == NormalizeStat(alias))
                            return Convert.ToInt32(value);
                }
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// "large_tick_hit" and "LargeTickHit" both become "largetickhit".
    /// </summary>
    private static string NormalizeStat(string value)
        => value.Replace("_", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();

    private static double? ReadDouble(object? o, string n)
    {
        var v = o?.GetType().GetProperty(n, BindingFlags.Instance | BindingFlags.Public)?.GetValue(o);
        return v is null ? null : Convert.ToDouble(v);
    }

    /// <summary>
    /// Convert.ToInt32 rounds fractional values to the nearest even integer, e.g. 2.5 gives 2, and
    /// turns enums into their underlying value.
    /// </summary>
    private static int? ReadInt(object? o, string n)
    {
        var v = o?.GetType().GetProperty(n, BindingFlags.Instance | BindingFlags.Public)?.GetValue(o);
        return v is null ? null : Convert.ToInt32(v);
    }

    /// <summary>
    /// Public properties only; unconvertible values throw to the caller.
    /// </summary>
    private static bool? ReadBool(object? o, string n)
    {
        var v = o?.GetType().GetProperty(n, BindingFlags.Instance | BindingFlags.Public)?.GetValue(o);
        return v is null ? null : Convert.ToBoolean(v);
    }

    /// <summary>
    /// Getter exceptions become null, unlike the numeric readers.
    /// </summary>
    private static string? ReadString(object? o, string n)
    {
        try
        {
            return o?.GetType().GetProperty(n, BindingFlags.Instance | BindingFlags.Public)?.GetValue(o)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a child property of a public property, with a null parent giving null.
    /// </summary>
    private static string? ReadNestedString(object o, string p, string c) =>
        ReadString(o.GetType().GetProperty(p, BindingFlags.Instance | BindingFlags.Public)?.GetValue(o), c);

    /// <summary>
    /// Numeric counterpart of ReadNestedString.
    /// </summary>
    private static int? ReadNestedInt(object o, string p, string c) =>
        ReadInt(o.GetType().GetProperty(p, BindingFlags.Instance | BindingFlags.Public)?.GetValue(o), c);

    /// <summary>
    /// Rebuilds a total from a JSON performance result's aim, speed, accuracy and flashlight parts
    /// using the scale factors below, and keeps the result's own pp when the arithmetic gives NaN
    /// or infinity.
    /// </summary>
    private static double RecalculateToRelaxStdPerformance(JsonElement performance, double accuracy, int mods)
    {
        // Each value accepts several spellings, and a missing value counts as 0.
        var pp = ReadDouble(performance, "pp", "performance_points", "performancePoints", "PerformancePoints") ?? 0;
        var aim = ReadDouble(performance, "ppAim", "PerformancePointsAim", "performancePointsAim") ?? 0;
        var speed = ReadDouble(performance, "ppSpeed", "PerformancePointsSpeed", "performancePointsSpeed") ?? 0;
        var acc = ReadDouble(performance, "ppAccuracy", "PerformancePointsAccuracy", "performancePointsAccuracy") ?? 0;
        var flashlight = ReadDouble(performance, "ppFlashlight", "PerformancePointsFlashlight", "performancePointsFlashlight") ?? 0;
        // The ratio of the reported pp to the components' combined value, reapplied at the end.
        var multiplier = CalculateStdPpMultiplier(pp, aim, speed, acc, flashlight);
        var streamsNerf = CalculateStreamsNerf(performance);

        var rxAccuracyNerf = 1d;
        // Below a ratio of 1.09, aim is scaled by accuracy, e.g. 98% gives 0.88 - 2/140 ≈ 0.866,
        // and the 0.55 floor applies below about 53.8%.
        if (streamsNerf < 1.09)
        {
            rxAccuracyNerf = Math.Max(0.88 - ((100 - accuracy) / 140), 0.55);
            if (rxAccuracyNerf > 0) aim *= rxAccuracyNerf;
        }
        // Speed above 880 is compressed, e.g. 1000 becomes 880 + 120^0.67 ≈ 904.7.
        if (speed > 880) speed = 880 + Math.Pow(speed - 880, 0.67);

        // Bits 64 or 512 select the tiered speed factors, the aim divisor and the 0.76 factor
        // below.
        var relax = (mods & (64 | 512)) != 0;
        var relaxSpeedNerf = 1d;
        if (relax)
        {
            // Tiers test the compressed speed, e.g. 1100 gives 0.74.
            if (speed > 1580) relaxSpeedNerf = 0.49;
            else if (speed > 1380) relaxSpeedNerf = 0.555;
            else if (speed > 1200) relaxSpeedNerf = 0.63;
            else if (speed > 1020) relaxSpeedNerf = 0.74;
            else if (speed > 860) relaxSpeedNerf = 0.87;
        }

        var aimScale = relax
            ? aim / (speed + 1 > 1.8 ? 1.19 : speed + 1 > 1.4 ? 1.125 : 1.107)
            : 1.21;

        // Combines the adjusted parts under a 1/1.1 power, then applies the multiplier, the 0.76
        // factor when selected, and 1.055.
        var value = Math.Pow(
                        Math.Pow(aim * aimScale, 1.15) +
                        Math.Pow(speed * relaxSpeedNerf / 3.15, 0.515 * rxAccuracyNerf) +
                        Math.Pow(acc, 1.1) +
                        Math.Pow(flashlight, 1.13),
                        1.0 / 1.1)
                    * multiplier * (relax ? 0.76 : 1) * 1.055;

        // The miss count comes from an optional "state" object; without one, no miss factor is
        // applied.
        var misses = performance.TryGetProperty("state", out var state)
            ? ReadInt(state, "misses", "Misses") ?? 0
            : 0;
        if (misses > 0) value *= MissComp(misses);

        return double.IsNaN(value) || double.IsInfinity(value) ? pp : value;
    }

    /// <summary>
    /// Example: aim 100 with the other parts at 0 gives a base of 100, so a pp of 110 yields 1.1; a
    /// zero base yields 1.
    /// </summary>
    private static double CalculateStdPpMultiplier(double pp, double aim, double speed, double acc, double fl)
    {
        var baseTotal = Math.Pow(Math.Pow(aim, 1.1) + Math.Pow(speed, 1.1) + Math.Pow(acc, 1.1) + Math.Pow(fl, 1.1), 1.0 / 1.1);
        return baseTotal > 0 ? pp / baseTotal : 1;
    }

    private static double CalculateStreamsNerf(JsonElement performance)
    {
        // Without a "difficulty" object the ratio is double.MaxValue, so the accuracy scaling
        // above is skipped.
        if (!performance.TryGetProperty("difficulty", out var diff)) return double.MaxValue;
        var aim = ReadDouble(diff, "aimDifficultStrainCount", "AimDifficultStrainCount") ?? 0;
        var speed = ReadDouble(diff, "speedDifficultStrainCount", "SpeedDifficultStrainCount") ?? 0;
        return speed > 0 ? Math.Round(aim / speed * 100) / 100 : double.MaxValue;
    }

    /// <summary>
    /// Overload resolution picks this version for JsonElement arguments; the first listed name
    /// holding a number wins.
    /// </summary>
    private static double? ReadDouble(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v) && v.TryGetDouble(out var d)) return d;
        return null;
    }

    /// <summary>
    /// TryGetInt32 rejects fractional or out-of-range numbers, so such values are skipped.
    /// </summary>
    private static int? ReadInt(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i)) return i;
        return null;
    }

    private static double MissComp(int m)
    {
        // Step table, e.g. 11 or 12 misses give 1.146 and anything above 60 gives 1.46; callers
        // pass only positive counts.
        return m switch
        {
            1 => 1.02,
            2 => 1.038,
            3 => 1.054,
            4 => 1.068,
            5 => 1.081,
            6 => 1.093,
            7 => 1.104,
            8 => 1.114,
            9 => 1.123,
            10 => 1.131,
            <= 12 => 1.146,
            <= 14 => 1.16,
            <= 16 => 1.173,
            <= 18 => 1.185,
            <= 20 => 1.196,
            <= 22 => 1.206,
            <= 24 => 1.216,
            <= 26 => 1.225,
            <= 28 => 1.234,
            <= 30 => 1.242,
            <= 35 => 1.29,
            <= 40 => 1.316,
            <= 45 => 1.337,
            <= 50 => 1.356,
            <= 55 => 1.372,
            <= 60 => 1.386,
            _ => 1.46,
        };
    }

    /// <summary>Returns a copy of the mod array without RX and AP.</summary>
    public static Array FilterAutomationMods(Array mods)
    {
        // The element type is kept, so the result has the same array type as the input; null
        // entries are dropped along with RX and AP.
        var elementType = mods.GetType().GetElementType()!;
        var filtered = new System.Collections.ArrayList();
        foreach (var mod in mods)
        {
            if (mod is null) continue;
            var acronym = mod.GetType().GetProperty("Acronym", BindingFlags.Instance | BindingFlags.Public)
                              ?.GetValue(mod)?.ToString() ?? "";
            if (acronym is "RX" or "AP")
                continue;
            filtered.Add(mod);
        }

        var result = Array.CreateInstance(elementType, filtered.Count);
        filtered.CopyTo(result);
        return result;
    }

    private static string ReadOsuTheme()
    {
        try
        {
            // The theme file sits next to the application; content is trimmed and lower-cased, so
            // " Violet\n" selects violet.
            var value = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "selterel-theme.txt")).Trim().ToLowerInvariant();
            return value is "midnight" or "violet" or "ember" ? value : "selterel";
        }
        catch
        {
            return "selterel";
        }
    }

    /// <summary>
    /// Calls the FromHex method found by FindOsuColorFromHex with the given string.
    /// </summary>
    private static object? CreateOsuThemeColor(string hex) => osuColorFromHex.Value!.Invoke(null, [hex]);

    private static MethodInfo FindOsuColorFromHex()
    {
        // First throws when no loaded assembly defines Color4, and that exception surfaces through
        // the Lazy.
        var color4 = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType("osuTK.Graphics.Color4"))
            .First(type => type is not null);
        return AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly =>
            {
                // Assemblies whose types cannot all be loaded are skipped instead of ending the
                // search.
                try { return assembly.GetTypes(); }
                catch { return Array.Empty<Type>(); }
            })
            .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .First(method =>
                method.Name == "FromHex"
                && method.ReturnType == color4
                && method.GetParameters().Length == 1
                && method.GetParameters()[0].ParameterType == typeof(string));
    }
}
