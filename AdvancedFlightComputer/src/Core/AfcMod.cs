/*
 * The mod's entry class, found and called by the game's mod loader (StarMap). On load it creates
 * the Harmony instance and applies the patches one class at a time, each through its guarded
 * installer, so a game method that is missing turns off only the feature that needs it; the
 * SharedVehicleHooks flags record which features' hooks loaded. Then it loads the UI settings and
 * subscribes the features to the vehicle and save events. Once all mods are loaded it registers
 * the AFC menu sections. Every frame it hands the frame on and draws the AFC menu in the game's
 * main menu bar. On unload it removes every patch and leaves the game as it found it.
 * Each feature joins its part here: its patches in ApplyPatches, its files in Load, its menu
 * section in RegisterMenu, its handlers in Subscribe, its clean-up in OnUnload.
 */
using AdvancedFlightComputer.Features.AeroControl;
using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Features.RcsTorque;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Features.LandingSites;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Conic;
using Brutal.ImGuiApi;
using Brutal.Logging;
using HarmonyLib;
using KSA;
using StarMap.API;

namespace AdvancedFlightComputer.Core;

[StarMapMod]
internal sealed class AfcMod
{
    internal const string HarmonyId = "AdvancedFlightComputer";

    private Harmony? _harmony;

    /// <summary>Whether the simulation-step hook (FrameClock) loaded.</summary>
    internal static bool FrameHookLoaded { get; private set; }

    [StarMapImmediateLoad]
    public void OnImmediateLoad(Mod mod)
    {
        _harmony = new Harmony(HarmonyId);
        ApplyPatches(_harmony);
        Load();
        Subscribe();
        DefaultCategory.Log.Info($"[AFC] Loaded from {mod.DirectoryPath}.");
    }

    [StarMapAllModsLoaded]
    public void OnAllModsLoaded()
    {
        RegisterMenu();
        AfcConsole.Enabled = true; // console: draws from the next frame on
        // Landing sites: the catch points every enabled mod declares, read once all mods are in.
        CatchPointRegistry.Load();
    }

    [StarMapBeforeGui]
    public void OnBeforeGui(double dt)
    {
        UiConfig.Tick();
        // CLARABEL SOLVER: the focused craft's switch picks the conic backend of every craft's plans.
        if (Program.ControlledVehicle is { } focused && VehicleAutopilotState.TryGet(focused, out var settings))
            ScvxConic.Backend = settings.ScvxClarabel ? ScvxConicBackend.Clarabel : ScvxConicBackend.Scs;
    }

    [StarMapAfterGui]
    public void OnAfterGui(double dt)
    {
        // The AFC menu sits in the game's main menu bar: beginning the bar again appends to it.
        if (ImGui.BeginMainMenuBar())
        {
            AfcMenu.Draw();
            ImGui.EndMainMenuBar();
        }
        AfcConsole.Draw(Program.MainViewport); // console: the window, its strip, failure band and map markers
        TargetsWindow.Draw(); // landing sites: the TARGETS window
    }

    [StarMapUnload]
    public void OnUnload()
    {
        // Settings first, while the features can still write them: the console's unload flushes them.
        AfcConsole.Unload();
        AfcConsole.Reset(); // console: its session state, as when it first opened
        StagingConfig.FlushPendingSaves(); // AutoStage: per-craft delays
        GaugeEnum(typeof(AfcAutoStageToggle), add: false); // AutoStage: the gauge button
        ScreenLog.RestoreOnUnload();
        AfcMenu.Reset();
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
        FrameHookLoaded = false;
        SharedVehicleHooks.Reset();
        SaveLoadObserver.Reset();
        FrameClock.Reset();
        PlannedBurnPhases.Reset();
        StagingDetector.Reset(); // AutoStage
        AscentUpfgController.Reset(); // Ascent
        BoostbackController.Reset(); // Land: BOOSTBACK
        DeorbitLandController.Reset(); // Land: DEORBIT + LAND
        EntryGuidanceController.Reset(); // Entry: RETRO BURN, its log closed
        OrbitalEntryController.Reset(); // Entry: ORBITAL ENTRY, its workers and log closed
        Features.Burns.TurnWarp.Reset(); // Burns: the warp to the turn
        // Landing sites: forget the sites, custom targets and catch points read at start.
        LandingSiteRegistry.Reset();
        CatchPointRegistry.Reset();
        EditorBalanceWindow.Reset(); // Attitude
        HandFlying.Reset(); // Attitude
        HandFlying.RemoveGaugeEnum(); // Attitude: the PILOT buttons
        DefaultCategory.Log.Info("[AFC] Unloaded.");
    }

    /// <summary>Each patch class through its own guarded installer; the flags follow the outcome.</summary>
    private static void ApplyPatches(Harmony harmony)
    {
        FrameHookLoaded = TryPatchClass(harmony, typeof(SimStepHook));
        SharedVehicleHooks.Outcome hooks = SharedVehicleHooks.Install(harmony);
        SaveLoadObserver.Install(harmony);

        SharedVehicleHooks.GuidanceEnabled = hooks.Tick && FrameHookLoaded;
        // RCS translation: the stock burn-mode gate (one copy; RcsBurnCanvasUi.2.cs stays out).
        bool rcsPatched = TryPatchClass(harmony, typeof(RcsSetEnumPatch));
        SharedVehicleHooks.RcsEnabled = hooks.Tick && hooks.Dispose && rcsPatched;
        TryPatchClass(harmony, typeof(RcsBurnCanvasUi)); // RCS translation: the line on the burn gauge's canvas
        TryPatchClass(harmony, typeof(RcsBurnWindowUi)); // Burns: the BURN WITH line and OPEN AFC under the stock burn editor
        // MultiPass: passes advance on the burn end, the next one is queued on the tick.
        SharedVehicleHooks.MultiPassEnabled = hooks.Tick && hooks.BurnEnd && hooks.Dispose;
        // AutoStage: one copy of the gauge patches (AutoStageGaugePatches.2.cs stays out) and the sequence-list patches.
        bool autoStagePatched = TryPatchNested(harmony, typeof(AutoStageGaugePatches)) & TryPatchNested(harmony, typeof(SequenceListPatches));
        SharedVehicleHooks.AutoStageEnabled = hooks.Tick && autoStagePatched;
        if (SharedVehicleHooks.AutoStageEnabled) GaugeEnum(typeof(AfcAutoStageToggle), add: true);
        SharedVehicleHooks.AutoRemoveEnabled = hooks.Tick;
        StageThrottleLimits.ApplyPatch(harmony); // Ascent: the drain simulation records each phase's throttle limits
        EditorBalanceWindow.ApplyPatches(harmony); // Attitude: the editor's belly-flop balance window
        // Transfer: one copy of each planner patch (HyperbolicTargets.cs repeats two of them and stays out).
        TryPatchClass(harmony, typeof(Features.HyperbolicTargets.Patch_PopulateWithPlanets));
        TryPatchClass(harmony, typeof(Features.HyperbolicTargets.Patch_HohmannFlight));
        TryPatchClass(harmony, typeof(Features.HyperbolicTargets.Patch_TryFindIntercept));
        Patch_CelestialSystem_OnPreRender.Applied = TryPatchClass(harmony, typeof(Patch_CelestialSystem_OnPreRender)); // Map: the TRANSFER and MANEUVER previews' lines on the map and in the world
        HandFlying.ApplyPatches(harmony); // Attitude: the PILOT gauge buttons
    }

    private static void Load()
    {
        UiConfig.Load();
        AfcConsole.LoadPreferences(); // console: its saved place, width and the planner key's routing
        Features.ManeuverTools.OrbitToolsPanel.Enabled = true; // maneuver: the MANEUVER page's orbit tools
        ScreenLog.Apply(); // console: the game console's fading follows the log-lines preference; restored at unload
        AutoStageDefaults.Load(); // AutoStage: the defaults in autostage.toml
        BodySettings.LoadFile();
        // Landing sites: every enabled mod's AfcLandingSites.toml and the user's custom targets.
        LandingSiteRegistry.Load();
        RegisterFins(); // Attitude: the game's hinged aero surfaces as control surfaces
    }

    // Attitude: the provider that lists each part with hinged aero surfaces (fins) once, as one
    // surface (its fins are read, commanded and posed together), reads and commands its
    // deflection, and poses it in an aero model for the sweep.
    private static void RegisterFins() => ControlSurfaces.Register("fins",
        vehicle => vehicle.Parts.Parts.Select(p => p.Modules.Get<AeroSurface>().ToArray().FirstOrDefault(s => s.IsControl)).OfType<AeroSurface>()
            .Select(s => (s.Parent, s.Parent.Id, s.MinDeg, s.MaxDeg, s.RateDegS)).ToList(),
        part => part.Modules.Get<AeroSurface>().ToArray().FirstOrDefault(s => s.IsControl)?.DeflectionDeg ?? 0.0,
        (part, deg) => { foreach (var s in part.Modules.Get<AeroSurface>()) if (s.IsControl) s.Command(deg); },
        (vehicle, part) => aero => deg => aero.Pose(part, deg));

    private static void RegisterMenu()
    {
        // The sections (the console's at 10, the targets window's at 20) register here with their
        // features; the guidance switch is always drawn at the bottom of the menu.
        ConsoleMenu.Register();
        TargetsWindow.Register();
    }

    private static void Subscribe()
    {
        SharedVehicleHooks.Disposing += PlannedBurnPhases.OnVehicleDisposed;
        // MultiPass: a pass's end moves the run on, the tick queues the next pass, the craft's end ends the run.
        SharedVehicleHooks.BurnCompleted += Features.MultiPass.MultiPassController.OnBurnCompleted;
        SharedVehicleHooks.Tick += Features.MultiPass.MultiPassController.Tick;
        SharedVehicleHooks.Disposing += Features.MultiPass.MultiPassController.OnVehicleDisposed;
        // Transfer: a craft that leaves the game ends its transfer session and its flown plan.
        SharedVehicleHooks.Disposing += Features.Transfer.TransferSession.OnVehicleDisposed;
        SharedVehicleHooks.Disposing += Features.Transfer.TransferFlownPlan.OnVehicleDisposed;
        // Flyby: the moon course follow-up watches its node each tick, checks the course after the burn.
        SharedVehicleHooks.Tick += Features.Flyby.FlybyCourse.TickVehicle;
        SharedVehicleHooks.BurnCompleted += Features.Flyby.FlybyCourse.OnBurnCompleted;
        SharedVehicleHooks.Disposing += Features.Flyby.FlybyCourse.OnVehicleDisposed;
        SaveLoadObserver.WorldClosing += OnWorldClosing;
        SharedVehicleHooks.BurnCompleted += ConsoleHead.OnBurnCompleted; // console: the head's cue after a burn
        if (SharedVehicleHooks.AutoStageEnabled) SharedVehicleHooks.Tick += StagingDetector.Tick; // AutoStage: the stager and the fairing gate
        LandingGuidanceController.Register(); // Land: the LAND NOW G-FOLD and HOVER controllers join the guidance hub
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += LandingGuidanceController.Tick; // Land: they fly on the vehicle tick
        GuidanceWindow.RegisterMode(BoostbackController.Hooks()); // Land: the BOOSTBACK controller joins the guidance hub
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += BoostbackController.Tick; // Land: BOOSTBACK flies on the vehicle tick
        GuidanceWindow.RegisterMode(DeorbitLandController.Hooks()); // Land: the DEORBIT + LAND controller joins the guidance hub
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += DeorbitLandController.Tick; // Land: DEORBIT + LAND flies on the vehicle tick
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += SixDofTouchdownController.Tick; // Land: the 6-DoF TOUCHDOWN (SixDofHere's hooks, with the catch, in LandingGuidanceController.Register)
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += GuidanceWindow.TickLandingLegs; // Land: the legs deploy in every landing (its engine group lights on its commit)
        if (SharedVehicleHooks.RcsEnabled) SharedVehicleHooks.Tick += RcsDriverPatch.TickVehicle; // RCS translation: flies the burn
        if (SharedVehicleHooks.RcsEnabled) SharedVehicleHooks.Tick += KsaRcsTorqueControl.RunPulser; // Attitude: fires the published RCS torque pulses
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += HandFlying.Tick; // Attitude: hand flying's per-frame law and key hand-back
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += KsaIdleEngineParking.Tick; // Attitude: idle engines' exits kept clear of lit ones
        if (SharedVehicleHooks.RcsEnabled) SharedVehicleHooks.Disposing += RcsVehicleDisposePatch.Remove; // RCS translation: drops the record
        SharedVehicleHooks.Tick += _ => Features.Burns.TurnWarp.Guard(); // Burns: the warp to the turn ends once its craft, burn, mode or margin changes (stock burn ends: StockBurnEnd.Capture in SharedVehicleHooks)
        if (SharedVehicleHooks.AutoRemoveEnabled) SharedVehicleHooks.Tick += Features.AutoRemove.AutoRemoveFeature.Tick; // Burns: passed burns leave the plan
        SaveLoadObserver.Loaded += CraftSettings.OnSaveLoaded;
        SaveLoadObserver.Written += CraftSettings.OnSaveWritten;
        // Ascent: the CAT-S / UPFG controller flies the AscentUpfg mode, passing each vehicle tick.
        GuidanceWindow.RegisterMode(AscentUpfgController.Hooks());
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += AscentUpfgController.Tick;
        GuidanceModes.Register(EntryGuidance.Descriptor()); // Entry: the LAND page offers RETRO BURN
        GuidanceWindow.RegisterMode(EntryGuidanceController.Hooks()); // Entry: the RETRO BURN controller joins the guidance hub
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += EntryGuidanceController.Tick; // Entry: RETRO BURN flies on the vehicle tick
        GuidanceModes.Register(OrbitalEntryGuidance.Descriptor()); // Entry: the LAND page offers ORBITAL ENTRY
        GuidanceWindow.RegisterMode(OrbitalEntryController.Hooks()); // Entry: the ORBITAL ENTRY controller joins the guidance hub
        if (SharedVehicleHooks.GuidanceEnabled) SharedVehicleHooks.Tick += OrbitalEntryController.Tick; // Entry: ORBITAL ENTRY flies on the vehicle tick
    }

    // The per-save state of the world that is being left.
    private static void OnWorldClosing()
    {
        FrameClock.Reset();
        SaveScopedState.ResetAll(); // every feature's per-save state, in its order
        AscentUpfgController.Reset(); // Ascent
        BoostbackController.Reset(); // Land: BOOSTBACK
        DeorbitLandController.Reset(); // Land: DEORBIT + LAND
        EntryGuidanceController.Reset(); // Entry: RETRO BURN belongs to the world being left
        OrbitalEntryController.Reset(); // Entry: ORBITAL ENTRY belongs to the world being left
        Features.Burns.TurnWarp.Reset(); // Burns: the warp to the turn belongs to the world being left
        HandFlying.Reset(); // Attitude
    }

    /// <summary>Applies one [HarmonyPatch] class; false (and a log line) when it cannot be applied.</summary>
    private static bool TryPatchClass(Harmony harmony, Type patchClass)
    {
        try
        {
            harmony.CreateClassProcessor(patchClass).Patch();
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("afc-patch:" + patchClass.Name, $"[AFC] Could not apply {patchClass.Name}; the features that need it stay off: {ex}");
            return false;
        }
    }

    /// <summary>Applies each nested [HarmonyPatch] class of <paramref name="holder"/>; false when any cannot be applied.</summary>
    private static bool TryPatchNested(Harmony harmony, Type holder)
    {
        bool all = true;
        foreach (Type patchClass in holder.GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            if (patchClass.IsDefined(typeof(HarmonyPatch), false))
                all &= TryPatchClass(harmony, patchClass);
        return all;
    }

    /// <summary>Offers (or withdraws) a flight-computer gauge button for each value of <paramref name="enumType"/>.</summary>
    private static void GaugeEnum(Type enumType, bool add)
    {
        if (GameReflection.GaugeButtonFlightComputer_EnumTypes?.GetValue(null) is not List<EnumTypeOption> list) return;
        list.RemoveAll(o => o.Type == enumType);
        if (add) list.Add(new EnumTypeOption(enumType));
    }

    /// <summary>Hands every simulation step to FrameClock before the vehicles move.</summary>
    [HarmonyPatch(typeof(Universe), nameof(Universe.Simulate))]
    private static class SimStepHook
    {
        private static void Prefix(in SimStep step) => FrameClock.Set(in step);
    }
}
