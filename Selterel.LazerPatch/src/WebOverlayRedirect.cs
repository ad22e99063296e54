/*
 * Maps game overlay objects (rankings, dashboard, user profile) to site paths and hands them to a
 * separately loaded native UI assembly. It also rewrites website paths and builds URLs for the
 * lobby site. TryOpenWebOverlay reads the overlay's runtime type name and resolves a path, reading
 * the profile user by reflection. It then calls EnsureTryShow, which loads the native assembly
 * once under a lock and caches its static TryShow method. Every outcome is logged through Dbg and
 * reported as false, and the path helpers are pure string functions with no shared state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Selterel.LazerPatch;

/// <summary>
/// RankingsOverlay / DashboardOverlay / UserProfileOverlay:
/// 1) встроенный NativeWebDrawable в дереве (без отдельного окна)
/// 2) обёртка Selterel.NativeUi.TryShow
/// </summary>
public static class WebOverlayRedirect
{
    /// <summary>
    /// Guards the one-time load in EnsureTryShow. _loadAttempted is set inside the lock so a failed
    /// lookup is not retried, while _tryShow caches the method once found.
    /// </summary>
    private static readonly object LoadLock = new();
    private static MethodInfo? _tryShow;
    private static bool _loadAttempted;

    /// <summary>
    /// Полный лобби сайта (рейтинг, друзья).
    /// </summary>
    public const string WebsiteRoot = "https://lobby.example";

    private static readonly bool traceEnabled =
        string.Equals(Environment.GetEnvironmentVariable("SELTEREL_OVERLAY_TRACE"), "1", StringComparison.Ordinal);

    /// <summary>API сервера (v2) — не путать с WebsiteRoot.</summary>
    public static string ApiRoot
    {
        // Not cached: each read rescans the loaded assemblies through ResolveServerRoot, so
        // OverlayApiDataHint pays that cost on every call.
        get
        {
            return ResolveServerRoot();
        }
    }

    /// <returns>true — перехватить stock PopIn и только показать native</returns>
    public static bool TryOpenWebOverlay(object overlay)
    {
        // A null overlay is skipped without logging.
        if (overlay == null)
            return false;

        try
        {
            // The full type name drives path selection; a type without one gives an empty string,
            // which matches no case and is skipped.
            var typeName = overlay.GetType().FullName ?? "";
            var path = ResolveOverlayPath(overlay, typeName);
            if (path == null)
            {
                Dbg($"skip type={typeName}");
                return false;
            }

            // Native success and failure differ only in the log message; both return false, so the
            // stock PopIn runs in every case.
            if (TryShowNative(overlay, path))
            {
                Dbg($"native ok type={typeName} path={path} (stock PopIn continues)");
                return false;
            }

            Dbg($"native failed type={typeName} path={path} -> stock overlay");
            return false;
        }
        catch (Exception ex)
        {
            // Any exception while resolving the path is logged by message only and treated as not
            // handled.
            Dbg("TryOpenWebOverlay: " + ex.Message);
            return false;
        }
    }

    private static bool TryShowNative(object overlay, string path)
    {
        try
        {
            // Null when the native assembly is missing, failed to load or lacks TryShow; after the
            // first attempt that null stays for the process lifetime.
            var tryShow = EnsureTryShow();
            if (tryShow == null)
                return false;

            // TryShow is called as a static method with (overlay, path). A null or non-bool result
            // counts as failure, and exceptions thrown inside it arrive wrapped and are caught
            // below.
            var result = tryShow.Invoke(null, new object[] { overlay, path });
            return result is bool success && success;
        }
        catch (Exception ex)
        {
            Dbg("TryShowNative: " + ex);
            return false;
        }
    }

    private static string ResolveServerRoot()
    {
        try
        {
            // Searches only an already-loaded assembly named osu.Game, taking the first type in
            // osu.Game.Online whose name ends with ServerEnvironment and that has a public static
            // GetServerUrl. If GetTypes throws, the catch below falls back.
            var envType = AppDomain.CurrentDomain.GetAssemblies()
                .Where(static assembly => assembly.GetName().Name == "osu.Game")
                .SelectMany(static assembly => assembly.GetTypes())
                .FirstOrDefault(static type =>
                    type.Namespace == "osu.Game.Online"
                    && type.Name.EndsWith("ServerEnvironment", StringComparison.Ordinal)
                    && type.GetMethod("GetServerUrl", BindingFlags.Public | BindingFlags.Static) != null);

            // The value must be a non-blank absolute URI; trailing slashes are trimmed so callers
            // can append "/api/v2/..." without doubling the slash.
            if (envType?.GetMethod("GetServerUrl", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null) is string resolved
                && !string.IsNullOrWhiteSpace(resolved)
                && Uri.TryCreate(resolved, UriKind.Absolute, out _))
            {
                return resolved.TrimEnd('/');
            }
        }
        catch
        {
            // fall back to the default production root below
        }

        return "https://api.lobby.example";
    }

    private static MethodInfo? EnsureTryShow()
    {
        // Fast path without the lock; once set, _tryShow is never cleared.
        if (_tryShow != null)
            return _tryShow;

        lock (LoadLock)
        {
            if (_tryShow != null)
                return _tryShow;
            // If an earlier attempt left _tryShow null, every later call returns null at once
            // without probing the disk again.
            if (_loadAttempted)
                return null;

            _loadAttempted = true;
            var dllPath = FindNativeUiDll();
            if (dllPath == null)
            {
                Dbg("Selterel.NativeUi.dll not found");
                return null;
            }

            try
            {
                var asm = Assembly.LoadFrom(dllPath);
                // The type is looked up by its full name inside the loaded assembly; a missing
                // type leaves _tryShow null.
                var type = asm.GetType("Selterel.LazerPatch.SelterelNativeOverlay");
                _tryShow = type?.GetMethod("TryShow", BindingFlags.Public | BindingFlags.Static);
                Dbg($"loaded native ui from {dllPath} tryShow={_tryShow != null}");

                // The route probe runs only on the first successful load and only when
                // SELTEREL_NATIVE_PROBE is exactly "1".
                if (string.Equals(Environment.GetEnvironmentVariable("SELTEREL_NATIVE_PROBE"), "1",
                        StringComparison.Ordinal))
                    type?.GetMethod("ProbeApiRoutes", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
            }
            catch (Exception ex)
            {
                Dbg("load native ui failed: " + ex.Message);
            }

            // Null if the type or method was missing or the load threw; _loadAttempted stays true
            // either way.
            return _tryShow;
        }
    }

    private static string? FindNativeUiDll()
    {
        // Probed in order: the app base directory, the executable's directory, then two fixed
        // build output paths; the first existing file wins. When ProcessPath is null the second
        // candidate reduces to a bare file name, which File.Exists resolves against the current
        // directory.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Selterel.NativeUi.dll"),
            Path.Combine(Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "", "Selterel.NativeUi.dll"),
            @"D:\Selterel\Selterel.NativeUi\bin\Release\net8.0\Selterel.NativeUi.dll",
            @"D:\Selterel\Selterel.NativeUi\bin\Debug\net8.0\Selterel.NativeUi.dll",
        };
        foreach (var c in candidates)
        {
            if (!string.IsNullOrWhiteSpace(c) && File.Exists(c))
                return Path.GetFullPath(c);
        }

        return null;
    }

    /// <summary>
    /// Works from a type name alone, unlike ResolveOverlayPath. A profile needs a positive id:
    /// ("osu.Game.Overlays.UserProfileOverlay", 42) gives "/profile/42", while null or 0 gives
    /// null.
    /// </summary>
    public static string? RewriteOverlayPath(string overlayTypeName, int? beatmapOrSetId = null, bool isBeatmapId = false)
    {
        return overlayTypeName switch
        {
            "osu.Game.Overlays.RankingsOverlay" => "/leaderboard",
            "osu.Game.Overlays.DashboardOverlay" => "/friends",
            "osu.Game.Overlays.UserProfileOverlay" when beatmapOrSetId is > 0 and var id => $"/profile/{id}",
            _ => null,
        };
    }

    public static string RewriteWebsitePath(string pathAndQuery)
    {
        // Null, empty or whitespace input maps to the site root.
        if (string.IsNullOrWhiteSpace(pathAndQuery))
            return "/";

        var raw = pathAndQuery.Trim();
        // Absolute http(s) URLs are cut down to path and query, dropping host and fragment. One
        // that does not parse comes back trimmed, without a leading slash added.
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var abs))
                return raw;

            raw = abs.PathAndQuery;
        }

        if (!raw.StartsWith('/'))
            raw = "/" + raw;

        var path = raw;
        var query = "";
        // The query, including its '?', is split off so matching ignores it, then appended
        // unchanged afterwards.
        var qi = raw.IndexOf('?');
        if (qi >= 0)
        {
            path = raw[..qi];
            query = raw[qi..];
        }

        // Trailing slashes go before matching, e.g. "/rankings/" becomes "/rankings"; a bare "/"
        // becomes empty and is restored to "/".
        path = path.TrimEnd('/');
        if (path.Length == 0)
            path = "/";

        // Exact cases match case-sensitively, prefix checks ignore case, and unknown paths pass
        // through unchanged. Example: "/users/123?m=1" splits into "/users/123" and "?m=1" and
        // returns "/profile/123?m=1"; "/rankings/osu/performance" becomes "/leaderboard".
        var mapped = path switch
        {
            "/home" => "/",
            "/home/friends" => "/friends",
            "/friends" => "/friends",
            "/rankings" => "/leaderboard",
            _ when path.StartsWith("/rankings/", StringComparison.OrdinalIgnoreCase) => "/leaderboard",
            "/beatmapsets" => "/beatmaps/search",
            "/beatmapsets/search" => "/beatmaps/search",
            "/beatmaps" => "/beatmaps/search",
            "/beatmaps/search" => "/beatmaps/search",
            _ when path.StartsWith("/users/", StringComparison.OrdinalIgnoreCase) => "/profile/" + path["/users/".Length..],
            _ => path.StartsWith("/u/", StringComparison.OrdinalIgnoreCase) ? "/profile/" + path["/u/".Length..] :
                path.StartsWith("/beatmapsets/", StringComparison.OrdinalIgnoreCase) ? path :
                path.StartsWith("/beatmaps/", StringComparison.OrdinalIgnoreCase) ? path :
                path.StartsWith("/profile/", StringComparison.OrdinalIgnoreCase) ? path :
                path.StartsWith("/leaderboard", StringComparison.OrdinalIgnoreCase) ? (path == "/leaderboard" || path.StartsWith("/leaderboard?", StringComparison.Ordinal) ? path : path) :
                path,
        };

        // The root keeps its query: input "?a=1" gains a leading slash, its path empties to "/"
        // and the result is "/?a=1".
        if (mapped == "/")
            return query.Length > 0 ? "/" + query : "/";

        return mapped + query;
    }

    /// <summary>
    /// An absolute URL that RewriteWebsitePath could not parse comes back unchanged, not appended
    /// to WebsiteRoot.
    /// </summary>
    public static string BuildWebsiteUrl(string pathAndQuery)
    {
        // A rewritten path starting with '/' is prefixed with WebsiteRoot minus any trailing
        // slash, so "home/friends" becomes WebsiteRoot + "/friends".
        var path = RewriteWebsitePath(pathAndQuery);
        return path.StartsWith('/') ? WebsiteRoot.TrimEnd('/') + path : path;
    }

    public static string? OverlayApiDataHint(string overlayTypeName)
    {
        // The {ruleset}, {type} and {id} placeholders stay literal for the caller to fill;
        // unmapped types give null.
        return overlayTypeName switch
        {
            "osu.Game.Overlays.RankingsOverlay" => ApiRoot + "/api/v2/rankings/{ruleset}/{type}",
            "osu.Game.Overlays.BeatmapListingOverlay" => ApiRoot + "/api/v2/beatmapsets/search",
            "osu.Game.Overlays.DashboardOverlay" => ApiRoot + "/api/v2/friends",
            "osu.Game.Overlays.BeatmapSetOverlay" => ApiRoot + "/api/v2/beatmapsets/{id}",
            "osu.Game.Overlays.UserProfileOverlay" => ApiRoot + "/api/v2/users/{id}",
            _ => null,
        };
    }

    /// <summary>WebEngine + WebHost в том же процессе, drawable в PopIn.</summary>
    public static bool UsesInProcessWebHostOnly => true;

    public static bool UsesNativeInTreeDrawable => true;

    /// <summary>
    /// Only three overlay types get a path; the beatmap listing and beatmap set overlays have API
    /// hints but no path here, so TryOpenWebOverlay skips them.
    /// </summary>
    private static string? ResolveOverlayPath(object overlay, string typeName)
    {
        return typeName switch
        {
            "osu.Game.Overlays.RankingsOverlay" => "/leaderboard",
            "osu.Game.Overlays.DashboardOverlay" => "/friends",
            "osu.Game.Overlays.UserProfileOverlay" => ResolveProfilePath(overlay),
            _ => null,
        };
    }

    private static string? ResolveProfilePath(object overlay)
    {
        // A numeric id wins; the username fallback is trimmed and percent-escaped, so "a b" gives
        // "/profile/a%20b".
        var id = ReadUserOnlineId(overlay);
        if (id is > 0)
            return $"/profile/{id}";

        var username = ReadUserUsername(overlay);
        if (!string.IsNullOrWhiteSpace(username))
            return $"/profile/{Uri.EscapeDataString(username.Trim())}";

        return null;
    }

    private static int? ReadUserOnlineId(object overlay)
    {
        try
        {
            // Reads the overlay's "user" field by name, public or not; only a positive int id
            // counts throughout.
            var userField = overlay.GetType().GetField(
                "user",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var user = userField?.GetValue(overlay);
            if (user != null)
            {
                // Interface properties are tried first, which also reaches explicitly implemented
                // OnlineID that GetProperty on the concrete type would not find.
                foreach (var iface in user.GetType().GetInterfaces())
                {
                    var ifaceVal = iface.GetProperty("OnlineID")?.GetValue(user);
                    if (ifaceVal is int ifaceId && ifaceId > 0)
                        return ifaceId;
                }

                // Then six spellings are checked, as property then field, including non-public
                // members; the first positive int wins.
                foreach (var name in new[] { "OnlineID", "OnlineId", "Id", "ID", "UserID", "UserId" })
                {
                    var val = user.GetType().GetProperty(
                            name,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.GetValue(user);
                    if (val is int i && i > 0)
                        return i;

                    val = user.GetType().GetField(
                            name,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.GetValue(user);
                    if (val is int f && f > 0)
                        return f;
                }
            }

            // Fallback through the pending "userReq" request: its Lookup, as field or property, is
            // parsed from its string form, so only digit text like "123" yields an id and anything
            // else leads to null.
            var req = overlay.GetType().GetField(
                "userReq",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(overlay);
            if (req != null)
            {
                var lookup = req.GetType().GetField("Lookup", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(req)
                             ?? req.GetType().GetProperty("Lookup", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(req);
                if (lookup != null && int.TryParse(lookup.ToString() ?? "", out var id) && id > 0)
                    return id;
            }
        }
        catch (Exception ex)
        {
            // Reflection errors, including exceptions from property getters, are logged and give
            // null.
            Dbg("ReadUserOnlineId: " + ex.Message);
        }

        return null;
    }

    private static string? ReadUserUsername(object overlay)
    {
        try
        {
            var userField = overlay.GetType().GetField(
                "user",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var user = userField?.GetValue(overlay);
            if (user == null)
                return null;

            // Username comes only from the "user" field; any failure returns null without logging.
            return user.GetType().GetProperty("Username", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(user)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static void Dbg(string msg)
    {
        // Logging is off unless SELTEREL_OVERLAY_TRACE is exactly "1", read once at type
        // initialisation; changing the variable later has no effect.
        if (!traceEnabled)
            return;

        try
        {
            // Writes to a fixed absolute directory, created if absent, stamping local time to the
            // millisecond. Write failures are swallowed so tracing never breaks the caller.
            Directory.CreateDirectory(@"D:\Selterel\logs");
            File.AppendAllText(@"D:\Selterel\logs\webview-overlay.log", $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        }
        catch
        {
        }
    }
}
