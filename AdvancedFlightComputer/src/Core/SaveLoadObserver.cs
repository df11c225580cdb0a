/*
 * Follows the game's saves: which save is loaded (its id and folder) and when one is loaded or
 * written. Loading another save than the current one first closes the old world (WorldClosing), so
 * per-save state is dropped before the new save's state is read (Loaded). Writing under a new name
 * moves the current save there (Written, with the old and new ids). The hooks are Harmony
 * postfixes on the game's load and save.
 */
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>The current save and its load/write events.</summary>
internal static class SaveLoadObserver
{
    /// <summary>Id of the loaded save (its folder name); empty before any save is loaded.</summary>
    internal static string CurrentSaveId { get; private set; } = "";

    /// <summary>Folder of the loaded save; null before any save is loaded.</summary>
    internal static DirectoryInfo? CurrentSaveDirectory { get; private set; }

    /// <summary>The world of the current save is being left (another save is loaded).</summary>
    internal static event Action? WorldClosing;

    /// <summary>A save was loaded and is now current.</summary>
    internal static event Action? Loaded;

    /// <summary>The current save was written: old id, new id (the same unless saved under a new name).</summary>
    internal static event Action<string, string>? Written;

    /// <summary>Hooks the game's load and save; false when either could not be hooked.</summary>
    internal static bool Install(Harmony harmony)
    {
        try
        {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Universe), nameof(Universe.LoadFrom)),
                postfix: new HarmonyMethod(typeof(SaveLoadObserver), nameof(LoadPostfix)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Universe), nameof(Universe.SaveTo)),
                postfix: new HarmonyMethod(typeof(SaveLoadObserver), nameof(SavePostfix)));
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("save-load-observer", $"[AFC] Could not hook the game's load and save; per-save settings are not kept: {ex}");
            return false;
        }
    }

    /// <summary>Forgets the current save and every subscriber (on unload).</summary>
    internal static void Reset()
    {
        CurrentSaveId = "";
        CurrentSaveDirectory = null;
        WorldClosing = null;
        Loaded = null;
        Written = null;
    }

    private static void LoadPostfix(DirectoryInfo saveDirectory)
    {
        if (CurrentSaveDirectory is not null)
            Raise(WorldClosing, "world-closing");
        CurrentSaveDirectory = saveDirectory;
        CurrentSaveId = saveDirectory.Name;
        Raise(Loaded, "loaded");
    }

    private static void SavePostfix(DirectoryInfo saveDirectory)
    {
        string oldId = CurrentSaveId;
        CurrentSaveDirectory = saveDirectory;
        CurrentSaveId = saveDirectory.Name;
        if (Written is not { } handlers) return;
        foreach (Action<string, string> handler in handlers.GetInvocationList())
            Run(() => handler(oldId, CurrentSaveId), "written", handler.Method);
    }

    private static void Raise(Action? handlers, string what)
    {
        if (handlers is null) return;
        foreach (Action handler in handlers.GetInvocationList())
            Run(handler, what, handler.Method);
    }

    // each subscriber on its own, so one failing does not keep the others from their save
    private static void Run(Action action, string what, System.Reflection.MethodInfo method)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("save-load-" + what + ":" + method.DeclaringType?.Name + ":" + ex.GetType().Name,
                $"[AFC] Save {what} handler {method.DeclaringType?.Name}.{method.Name} failed: {ex}");
        }
    }
}
