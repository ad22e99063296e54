/*
 * Adjusts toolbar buttons by reflection: it hides the supporter-quests button, gives the user
 * button an Action that opens the local user's profile or the login overlay, and forwards the
 * signed-in user id to a static SetCurrentUserId on a SelterelNativeOverlay type found among
 * loaded assemblies. The id comes from the button's private localUser holder, read through Id or
 * else UserId, and ids of 1 or below count as not signed in. When no real id exists at configure
 * time, a background loop polls for one. Errors are swallowed and at most written to a trace log
 * switched on by an environment variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Selterel.LazerPatch;

public static class ToolbarPatch
{
    /// <summary>
    /// Read once at type initialization, and only the exact string "1" enables tracing, so changing
    /// the variable after start has no effect.
    /// </summary>
    private static readonly bool EnableTraceLog = string.Equals(
        Environment.GetEnvironmentVariable("SELTEREL_TOOLBAR_TRACE"),
        "1",
        StringComparison.Ordinal);

    /// <summary>
    /// Appends a timestamped line to a fixed log file; IO failures are ignored so tracing cannot
    /// break the caller.
    /// </summary>
    private static void Log(string message)
    {
        if (!EnableTraceLog)
            return;

        try
        {
            Directory.CreateDirectory("D:\\Selterel\\logs");
            File.AppendAllText("D:\\Selterel\\logs\\toolbar-profile.log", $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Acts only on the exact user-button type. It pushes the user id to the overlay now if a
    /// signed-in user is known, and otherwise starts the polling task without awaiting it.
    /// </summary>
    public static void ConfigureUserButton(object button)
    {
        if (button.GetType().FullName != "osu.Game.Overlays.Toolbar.ToolbarUserButton")
            return;

        try
        {
            var field = button.GetType().GetField("localUser", BindingFlags.Instance | BindingFlags.NonPublic);
            var localUser = field?.GetValue(button);
            var valueProperty = localUser?.GetType().GetProperty("Value");
            var value = valueProperty?.GetValue(localUser);
            if (value != null)
            {
                // Id is preferred, and UserId is tried if Id is missing or null. Convert.ToInt32
                // of null gives 0, which lands in the polling branch.
                var id = value.GetType().GetProperty("Id")?.GetValue(value) ?? value.GetType().GetProperty("UserId")?.GetValue(value);
                var userId = Convert.ToInt32(id);
                // Example: an id of 0 or 1 starts polling, while 12345 is sent at once.
                if (userId > 1)
                {
                    SetNativeUserId(userId);
                    Log("native user initialized id=" + userId);
                }
                else
                {
                    // The task is discarded, so this call returns immediately while the loop
                    // continues on its own.
                    _ = InitializeNativeUserAsync(button);
                }
            }
            else
            {
                _ = InitializeNativeUserAsync(button);
            }

            Log("profile action installed");
        }
        catch (Exception ex)
        {
            Log("profile action install failed: " + ex);
        }
    }

    /// <summary>
    /// The closure captures the button and game, so each click reads the local user at click time
    /// rather than at setup.
    /// </summary>
    public static void ConfigureUserButtonWithGame(object button, object game)
    {
        try
        {
            var actionProperty = button.GetType().GetProperty("Action", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            actionProperty?.SetValue(button, (Action)(() => OpenProfile(button, game)));
            Log("profile action installed with OsuGame");
        }
        catch (Exception ex)
        {
            Log("profile action install with OsuGame failed: " + ex);
        }
    }

    /// <summary>
    /// Polls every 500 ms up to 20 times, about 10 seconds in all, and stops at the first id above
    /// 1. An exception in one attempt just moves on to the next.
    /// </summary>
    private static async Task InitializeNativeUserAsync(object button)
    {
        for (var attempt = 0; attempt < 20; attempt++)
        {
            // With ConfigureAwait(false), each attempt after the delay runs off the caller's
            // context, on a thread-pool thread.
            await Task.Delay(500).ConfigureAwait(false);
            try
            {
                var field = button.GetType().GetField("localUser", BindingFlags.Instance | BindingFlags.NonPublic);
                var localUser = field?.GetValue(button);
                var valueProperty = localUser?.GetType().GetProperty("Value");
                var value = valueProperty?.GetValue(localUser);
                if (value is null)
                    continue;

                var id = value.GetType().GetProperty("Id")?.GetValue(value) ?? value.GetType().GetProperty("UserId")?.GetValue(value);
                var userId = Convert.ToInt32(id);
                if (userId <= 1)
                    continue;

                SetNativeUserId(userId);
                Log("native user initialized async id=" + userId);
                return;
            }
            catch
            {
            }
        }

        Log("native user initialization timed out");
    }

    /// <summary>
    /// With no user, or an id of 1 or below, it opens the login overlay instead. Otherwise it
    /// records the id and calls a one-argument ShowUser whose parameter accepts the user's type.
    /// </summary>
    private static void OpenProfile(object button, object? game = null)
    {
        try
        {
            var field = button.GetType().GetField("localUser", BindingFlags.Instance | BindingFlags.NonPublic);
            var localUser = field?.GetValue(button);
            var valueProperty = localUser?.GetType().GetProperty("Value");
            var user = valueProperty?.GetValue(localUser);
            if (user is null)
            {
                ShowLogin(button);
                Log("profile click: login opened for null local user");
                return;
            }

            var id = user.GetType().GetProperty("Id")?.GetValue(user) ?? user.GetType().GetProperty("UserId")?.GetValue(user);
            var userId = Convert.ToInt32(id);
            if (userId <= 1)
            {
                ShowLogin(button);
                Log("profile click: login opened for guest user");
                return;
            }

            SetNativeUserId(userId);

            // Searches the game if given, else the button, then climbs Parent links until a
            // ShowUser matches or Parent is null or missing.
            var target = game ?? button;
            MethodInfo? method = null;
            while (target is not null && method is null)
            {
                method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(candidate => candidate.Name == "ShowUser" && candidate.GetParameters().Length == 1 && candidate.GetParameters()[0].ParameterType.IsAssignableFrom(user.GetType()));
                if (method is null)
                    target = target.GetType().GetProperty("Parent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target);
            }

            // When nothing up the chain has ShowUser, the click only logs.
            if (method is null)
            {
                Log("profile click: in-game ShowUser seam not found");
                return;
            }

            method.Invoke(target, new[] { user });
            Log("profile click: in-game profile opened for user=" + userId);
        }
        catch (Exception ex)
        {
            Log("profile click failed: " + ex);
        }
    }

    /// <summary>
    /// Finds StateContainer up the class chain, then calls a parameterless Show, falling back to
    /// ToggleVisibility. If either is missing it throws, and OpenProfile's catch logs the error.
    /// </summary>
    private static void ShowLogin(object button)
    {
        PropertyInfo? stateProperty = null;
        for (var type = button.GetType(); type != null && stateProperty == null; type = type.BaseType)
            stateProperty = type.GetProperty("StateContainer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        var stateContainer = stateProperty?.GetValue(button);
        if (stateContainer is null)
            throw new InvalidOperationException("Login overlay is unavailable");

        var showMethod = stateContainer.GetType().GetMethod("Show", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            ?? stateContainer.GetType().GetMethod("ToggleVisibility", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (showMethod is null)
            throw new MissingMethodException(stateContainer.GetType().FullName, "Show");

        showMethod.Invoke(stateContainer, null);
    }

    /// <summary>
    /// Finds the overlay type by full name across all loaded assemblies, so there is no
    /// compile-time reference to it. If the type or its SetCurrentUserId is absent, nothing
    /// happens.
    /// </summary>
    private static void SetNativeUserId(int userId)
    {
        try
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("Selterel.LazerPatch.SelterelNativeOverlay"))
                .FirstOrDefault(t => t != null);
            type?.GetMethod("SetCurrentUserId", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, new object[] { userId });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hides only the exact supporter-quests type by setting alpha and width to zero and turning
    /// off auto-sizing so the width stays zero. A lifetime end of 0 together with
    /// RemoveWhenNotAlive marks it for removal once it is no longer alive.
    /// </summary>
    public static void ConfigureButton(object button)
    {
        if (button.GetType().FullName != "osu.Game.Overlays.Toolbar.ToolbarSupporterQuestsButton")
            return;

        try
        {
            var type = button.GetType();
            type.GetProperty("Alpha", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(button, 0f);
            type.GetProperty("Width", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(button, 0f);
            // The value 0 is converted to the property's own enum type, giving that enum's zero
            // value.
            type.GetProperty("AutoSizeAxes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(button, Enum.ToObject(type.GetProperty("AutoSizeAxes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.PropertyType ?? typeof(int), 0));
            type.GetProperty("RemoveWhenNotAlive", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(button, true);
            type.GetProperty("LifetimeEnd", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(button, 0d);
        }
        catch
        {
        }
    }
}
