/*
 * Stores the on-screen log preference in UI config and pushes it to the game console through
 * reflection. When the preference is false, console message fading is disabled; when it is true,
 * fading is enabled again. A private flag records whether this code turned fading off, so it only
 * undoes its own change. Set stores the value and then applies it.
 */
using System;
using System.Reflection;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>The persisted and live screen-log preference, owned in one place.</summary>
internal static class ScreenLog
{
    /// <summary>Right-side settings checkbox key; absent remains hidden.</summary>
    internal const string Key = "log_lines_on_screen";

    private static readonly FieldInfo? ConsoleField = typeof(Program).GetField(nameof(Program.ConsoleWindow), BindingFlags.Static | BindingFlags.Public);
    /// <summary>
    /// Each lookup needs a public, parameterless instance method on the field's declared type. If a
    /// method is not found it stays null, and the ?. invocations below skip it.
    /// </summary>
    private static readonly MethodInfo? Disable = ConsoleField?.FieldType.GetMethod("DisableMessageFading", BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes);
    private static readonly MethodInfo? Enable = ConsoleField?.FieldType.GetMethod("EnableMessageFading", BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes);
    private static bool _hiding;

    /// <summary>
    /// Defaults to false when the key has never been stored.
    /// </summary>
    internal static bool Shown => UiConfig.GetBool(Key, false);

    internal static void Set(bool shown)
    {
        UiConfig.Set(Key, shown);
        Apply();
    }

    /// <summary>Idempotent; call it whenever any screen-log subscriber attaches.</summary>
    internal static void Apply()
    {
        object? console = ConsoleField?.GetValue(null); // brutal:missing-nav-case(reason=Console-unavailable-means-no-screen-log-to-toggle:no-host-transition-to-mishandle)
        // With no console yet there is nothing to toggle, so a later Apply call does the work.
        if (console is null) return;
        if (!Shown) // brutal:missing-nav-case(reason=idempotent-external-hide-is-not-an-AFC-restore-case)
        {
            Disable?.Invoke(console, null);
            _hiding = true;
        }
        else if (_hiding)
        {
            Enable?.Invoke(console, null);
            _hiding = false;
        }
    }

    /// <summary>Restores KSA's default fading before AFC leaves the process.</summary>
    internal static void RestoreOnUnload()
    {
        // If Apply never disabled fading, the console is left untouched.
        if (!_hiding) return;
        object? console = ConsoleField?.GetValue(null); // brutal:missing-nav-case(reason=process-unload-has-no-fallback-console-host-to-preserve)
        if (console is not null) Enable?.Invoke(console, null);
        // This is cleared even when the console is gone, so a repeated call does nothing.
        _hiding = false;
    }
}
