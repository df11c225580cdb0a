/*
 * The guidance hub: the slice of GuidanceWindow that belongs to no single mode. Each mode's
 * controller registers its GuidanceModeHooks here under the id its GuidanceModes descriptor has;
 * the hub reads what each vehicle is flying from those hooks (ReadMode), dispatches a commit to the
 * mode's controller, stops and releases, and keeps the refusal, the failures and the cues the
 * console's head shows. A stop for a craft other than the controlled one is a request, carried out
 * at the start of the next console frame. A commit the hub cannot carry out (guidance off, the mode
 * not registered or unavailable, no controller loaded, the craft held by another claimant, the
 * controller failing) is refused: the reason becomes the REFUSED line of the head and the answer of
 * that mode's commit button.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Features.Ui;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>The ascent method a vehicle flies; the first is the default.</summary>
    internal enum AscentMethod
    {
        CatsUpfg,
        GravityTurn,
    }

    /// <summary>The guidance pages a controller may ask about (whether the console shows them).</summary>
    internal enum GuidancePage
    {
        Ascent,
        Boostback,
        Deorbit,
        Land,
        Hover,
    }

    private const string RefusedPrefix = "REFUSED: ";

    private static readonly Dictionary<GuidanceModeId, GuidanceModeHooks> _hooks = new();
    private static readonly List<(Vehicle Vehicle, StopTarget Target)> _stopRequests = new();
    private static readonly List<StatusLine> _cues = new();
    private static readonly Dictionary<string, CraftFailure> _failures = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, LiveLanding> _lastLanding = new(StringComparer.Ordinal);
    private static int _failureSerial;
    private static Vehicle? _subject;
    private static string _refusedCraft = "";
    private static GuidanceModeId? _refusedMode;

    /// <summary>The head's REFUSED line of the last refused commit; empty when none stands.</summary>
    internal static string RefusedLine { get; private set; } = "";

    /// <summary>Whether a console page that draws guidance is on screen this frame.</summary>
    internal static bool GuidanceUiVisible { get; set; }

    /// <summary>Asks the console whether one guidance page is shown; null with no craft.</summary>
    internal static Func<GuidancePage, bool>? PageShownProbe { get; set; }

    /// <summary>A page the console is asked to open (a cue key); empty when none.</summary>
    internal static string PendingNavigation { get; set; } = "";

    /// <summary>A note a commit leaves for the head to show once; empty when none.</summary>
    internal static string PendingCommitNote { get; set; } = "";

    /// <summary>
    /// Registers the controller of one guidance mode; a later registration of the same id replaces it.
    /// A mode whose descriptor is registered but whose controller is not cannot be committed.
    /// </summary>
    internal static void RegisterMode(GuidanceModeHooks hooks) => _hooks[hooks.Id] = hooks;

    /// <summary>What the vehicle flies, read with its own autopilot state.</summary>
    internal static ModeReadout ReadMode(Vehicle vehicle)
        => ReadMode(vehicle, VehicleAutopilotState.TryGet(vehicle, out var state) ? state : null);

    /// <summary>
    /// What the vehicle flies: the activity its controllers report, the live mode's name, method,
    /// phase and numbers, with the RCS burn, the split run and the stock auto-burn that fly it. Without
    /// a state nothing of guidance is live, only who holds the craft and those three.
    /// </summary>
    internal static ModeReadout ReadMode(Vehicle vehicle, VehicleAutopilotState? state)
    {
        ControlClaimant holder = VehicleControlOwnership.HolderOf(vehicle);
        GuidanceModeId? registered = null;
        bool ascent = false, planning = false, armed = false, boostback = false, descent = false, machine = false, hover = false, sixDof = false, stockLanding = false;
        GuidanceModeHooks? live = null;
        if (state is not null && ModActive)
        {
            foreach (GuidanceModeHooks hooks in LiveHooks(state))
            {
                switch (hooks.Id)
                {
                    // An ascent that still solves its climb is a launch pending, one that waits for its
                    // window is armed; neither runs yet.
                    case GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn:
                        if (hooks.PhaseLabel(state) == "PLANNING") planning = true;
                        else if (Upfg.AscentUpfgController.ArmedWindow(vehicle) is not null) armed = true;
                        else ascent = true;
                        break;
                    case GuidanceModeId.Boostback: boostback = true; break;
                    case GuidanceModeId.DeorbitLand: descent = true; stockLanding = hooks.PhaseLabel(state) == GuidanceModes.DeorbitBurnStep; break;
                    case GuidanceModeId.GfoldHere: machine = true; break;
                    case GuidanceModeId.Hover: hover = true; break;
                    case GuidanceModeId.SixDofHere: sixDof = true; break;
                    default: registered ??= hooks.Id; break;
                }
            }
        }

        GuidanceModeDescriptor? regDescriptor = registered is { } r ? GuidanceModes.Of(r) : null;
        var activity = new CraftActivity
        {
            AscentRunning = ascent,
            ConvexLaunchPending = planning,
            LaunchArmed = armed,
            BoostbackLive = boostback,
            DescentLive = descent,
            LandingMachineLive = machine,
            HoverLive = hover,
            SixDofEngaged = sixDof,
            RegisteredModeLive = registered,
            RegisteredStopOutcome = regDescriptor?.StopOutcome,
            RegisteredStopDetail = regDescriptor?.StopDetail,
            LandingStockAuto = stockLanding,
            MultiPassActive = MultiPassRegistry.Has(vehicle.Id),
            RcsFlying = RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution rcs) && rcs.IsActive,
            StockAutoOnNode = BurnModeInput.StockAutoOnNode(vehicle),
            ControlAcquired = holder != ControlClaimant.None,
            HoldsNoControl = holder != ControlClaimant.Guidance,
            ReleaseWouldAct = holder == ControlClaimant.Guidance,
        };
        activity = activity with { ReleaseWouldAct = activity.ReleaseWouldAct || activity.AnyGuidanceLive };

        GuidanceModeDescriptor? descriptor = GuidanceModes.Live(in activity);
        if (descriptor is null || state is null || !_hooks.TryGetValue(descriptor.Id, out live))
            return new ModeReadout(activity, "", "", "", ModeTone.Idle, double.NaN, "", Array.Empty<HeadValue>());

        string phase = live.PhaseLabel(state);
        ModeLiveReadout? numbers = live.Readout?.Invoke(vehicle, state);
        ModeTone tone = _failures.ContainsKey(vehicle.Id) ? ModeTone.Error
            : activity.PilotHolds ? ModeTone.Warning
            : numbers is { Waiting: true } ? ModeTone.Waiting
            : ModeTone.AfcAccent;
        string name = descriptor.ModeName.Length > 0 ? descriptor.ModeName : descriptor.MethodLabel;
        return new ModeReadout(activity, name, descriptor.MethodLabel, phase, tone,
            numbers?.Seconds ?? double.NaN, numbers?.SecondsLabel ?? "",
            numbers?.Numbers ?? Array.Empty<HeadValue>(), PhaseList: descriptor.Id == GuidanceModeId.AscentUpfg
                ? GuidanceModes.AscentPhasesFor(phase == "PLANNING" || Upfg.AscentUpfgController.PlanOf(vehicle) is { Usable: true })
                : descriptor.Phases)
        {
            Word = numbers?.Word ?? default,
            HeightShown = numbers?.HeightShown ?? false,
            ImpactShown = numbers?.ImpactShown ?? false,
        };
    }

    /// <summary>Ends every AFC mode on the vehicle and lets go of its controls.</summary>
    internal static void ReleaseGuidance(Vehicle? vehicle)
    {
        if (vehicle is null) return;
        if (VehicleAutopilotState.TryGet(vehicle, out var state))
            foreach (GuidanceModeHooks hooks in LiveHooks(state).ToArray())
                StopMode(vehicle, hooks);
        VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
        _stopRequests.RemoveAll(r => r.Vehicle == vehicle);
        ClearRefusal();
    }

    /// <summary>
    /// Stops what answers for <paramref name="target"/> on the vehicle: the live modes whose
    /// descriptor names that stop. Control is let go once no mode flies.
    /// </summary>
    internal static void StopGuidance(Vehicle vehicle, StopTarget target)
    {
        _stopRequests.RemoveAll(r => r.Vehicle == vehicle && r.Target == target);
        if (!VehicleAutopilotState.TryGet(vehicle, out var state)) return;
        CraftActivity activity = ReadMode(vehicle, state).Activity;
        foreach (GuidanceModeHooks hooks in LiveHooks(state).ToArray())
        {
            if (GuidanceModes.Of(hooks.Id) is { } d && d.Stop(activity) == target)
                StopMode(vehicle, hooks);
        }
        if (!LiveHooks(state).Any())
            VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
        ClearRefusal();
    }

    /// <summary>A stop for a craft other than the controlled one, carried out at the next console frame.</summary>
    internal static void RequestStop(Vehicle vehicle, StopTarget target)
    {
        if (!_stopRequests.Contains((vehicle, target)))
            _stopRequests.Add((vehicle, target));
    }

    /// <summary>
    /// The start of the console's frame with guidance on: the requested stops are carried out, and the
    /// subject's settings follow the body it orbits.
    /// </summary>
    internal static void BeginConsoleFrame(Vehicle subject)
    {
        _subject = subject;
        foreach (var (vehicle, target) in _stopRequests.ToArray())
        {
            if (!vehicle.IsDisposed) StopGuidance(vehicle, target);
        }
        _stopRequests.Clear();
        BodySettings.Follow(VehicleAutopilotState.For(subject), subject);
    }

    /// <summary>
    /// The hub's lines for the head: the REFUSED line of a refused commit of this craft. A change of
    /// the live landing raises its cue (<see cref="LandSolvers.CueFor"/>) for ConsumeCues.
    /// </summary>
    internal static void BuildStatusLines(Vehicle vehicle, List<StatusLine> lines)
    {
        if (RefusedLine.Length > 0 && _refusedCraft == vehicle.Id)
            lines.Add(new StatusLine(Severity.Warning, RefusedLine,
                _refusedMode is { } m && GuidanceModes.Of(m) is { } d ? ConsolePages.Key(d.Page) : ""));

        CraftActivity a = ReadMode(vehicle).Activity;
        LiveLanding live = LandSolvers.Live(a.SixDofEngaged, a.RegisteredModeLive == GuidanceModeId.EntryHere,
            a.HoverLive, a.LandingMachineLive, a.BoostbackLive);
        LiveLanding previous = _lastLanding.GetValueOrDefault(vehicle.Id);
        if (LandSolvers.CueFor(previous, live) is { } cue) _cues.Add(cue);
        _lastLanding[vehicle.Id] = live;
    }

    /// <summary>Hands the cues raised since the last call to <paramref name="cues"/> and forgets them.</summary>
    internal static void ConsumeCues(List<StatusLine> cues)
    {
        cues.AddRange(_cues);
        _cues.Clear();
    }

    /// <summary>The failures of the console's craft: a controller that threw on commit or stop.</summary>
    internal static void ReadFailures(List<CraftFailure> failures)
    {
        if (_subject is not null && _failures.TryGetValue(_subject.Id, out CraftFailure failure))
            failures.Add(failure);
    }

    /// <summary>The console follows another craft: the last one's refusal no longer applies.</summary>
    internal static void OnSubjectChanged()
    {
        ClearRefusal();
        _subject = null;
    }

    /// <summary>The world is left: requests, cues and notes that belong to it are dropped.</summary>
    internal static void ResetWorldRequests()
    {
        _stopRequests.Clear();
        _cues.Clear();
        _failures.Clear();
        _lastLanding.Clear();
        PendingNavigation = "";
        PendingCommitNote = "";
        PickSiteArmed = false; // land: a site pick waits on a click in this world only
        _footerPicksSite = false;
        ClearRefusal();
        _subject = null;
    }

    /// <summary>The console's whole session state, as when it first opened.</summary>
    internal static void ResetConsoleState()
    {
        ResetWorldRequests();
        GuidanceUiVisible = false;
        PageShownProbe = null;
        ResetTuneState();
    }

    /// <summary>The head's MAY-OFF line: which of the craft's AFC MAY switches are off; empty when none.</summary>
    internal static string MayOffLine(Vehicle? vehicle)
        => vehicle is not null && VehicleAutopilotState.TryGet(vehicle, out var state)
            ? PageText.MayOffLine(!state.Engage, !state.AutoStage)
            : "";

    /// <summary>
    /// The commit button's REFUSED answer for <paramref name="mode"/>: the last refusal, while it
    /// was for this mode and its line is among the head's lines; empty otherwise.
    /// </summary>
    internal static string RefusedAnswer(GuidanceModeId mode, IReadOnlyList<StatusLine> lines, string fitText)
    {
        if (RefusedLine.Length == 0 || _refusedMode != mode) return "";
        foreach (StatusLine line in lines)
            if (line.Text == RefusedLine) return PageText.RefusedAnswer(fitText, RefusedLine);
        return "";
    }

    /// <summary>
    /// Flies <paramref name="mode"/> on the vehicle through its registered controller. A running
    /// mode that the press takes over is stopped first; a press that can only end what flies stops
    /// it and commits nothing. Refused, with its reason, when guidance is off, the mode is not
    /// registered or not available, its controller is not loaded, another claimant holds the craft,
    /// or the controller fails. <paramref name="registered"/> names the registered mode a take-over
    /// ends. True when the mode was committed.
    /// </summary>
    internal static bool CommitMode(Vehicle vehicle, GuidanceModeId mode, StopTarget running, bool takeOver,
        bool pressEnds, GuidanceModeId? registered = null)
    {
        ClearRefusal();
        GuidanceModeDescriptor? descriptor = GuidanceModes.Of(mode);
        string label = descriptor is null ? mode.ToString().ToUpperInvariant() : ModeLabel(descriptor);
        if (!ModActive)
            return Refuse(vehicle, mode, "GUIDANCE OFF");
        if (descriptor is null)
            return Refuse(vehicle, mode, label + " IS NOT REGISTERED");
        if (!descriptor.Available)
            return Refuse(vehicle, mode, descriptor.UnavailableReason.Length > 0
                ? descriptor.UnavailableReason : label + " IS UNAVAILABLE");

        if (running != StopTarget.None && (takeOver || pressEnds))
        {
            // A registered mode that is taken over is stopped alone, by its own controller.
            if (running == StopTarget.Registered && registered is { } taken && _hooks.TryGetValue(taken, out var takenHooks))
                StopMode(vehicle, takenHooks);
            else
                StopGuidance(vehicle, running);
        }
        if (pressEnds) return false;

        if (!_hooks.TryGetValue(mode, out GuidanceModeHooks? hooks))
            return Refuse(vehicle, mode, label + " CANNOT FLY: ITS CONTROLLER IS NOT LOADED");
        if (vehicle.Orbit is not { } orbit)
            return Refuse(vehicle, mode, "NO ORBIT TO FLY FROM");
        ControlClaimant holder = VehicleControlOwnership.HolderOf(vehicle);
        if (!VehicleControlOwnership.Claim(vehicle, ControlClaimant.Guidance))
            return Refuse(vehicle, mode, VehicleControlOwnership.Describe(holder).ToUpperInvariant() + " HOLDS THE CRAFT");

        VehicleAutopilotState.For(vehicle);
        if (IsLanding(mode)) LightLandingGroup(vehicle);
        try
        {
            hooks.Commit(vehicle, orbit, orbit.Parent);
        }
        catch (Exception ex)
        {
            if (!LiveHooks(VehicleAutopilotState.For(vehicle)).Any())
                VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
            // A controller's own refusal (its reason in capitals, e.g. NO LIT ENGINE) is shown as the reason, not as an error.
            if (ex is InvalidOperationException && ex.Message == ex.Message.ToUpperInvariant())
                return Refuse(vehicle, mode, label + ": " + ex.Message);
            NoteFailure(vehicle, label, ex);
            return Refuse(vehicle, mode, label + " FAILED TO START");
        }
        _failures.Remove(vehicle.Id);
        return true;
    }

    private static bool Refuse(Vehicle vehicle, GuidanceModeId mode, string reason)
    {
        _refusedCraft = vehicle.Id;
        _refusedMode = mode;
        RefusedLine = RefusedPrefix + reason;
        return false;
    }

    private static void ClearRefusal()
    {
        RefusedLine = "";
        _refusedCraft = "";
        _refusedMode = null;
    }

    // Every mode that flies on any vehicle ends (guidance is switched off).
    private static void StopAllModes()
    {
        foreach (var (vehicle, state) in VehicleAutopilotState.Snapshot())
        {
            if (vehicle.IsDisposed) continue;
            foreach (GuidanceModeHooks hooks in LiveHooks(state).ToArray())
                StopMode(vehicle, hooks);
        }
    }

    // The registered controllers whose mode flies on this state.
    private static IEnumerable<GuidanceModeHooks> LiveHooks(VehicleAutopilotState state)
        => _hooks.Values.Where(h => h.IsLive(state));

    private static void StopMode(Vehicle vehicle, GuidanceModeHooks hooks)
    {
        try
        {
            hooks.Stop(vehicle);
        }
        catch (Exception ex)
        {
            NoteFailure(vehicle, GuidanceModes.Of(hooks.Id) is { } d ? ModeLabel(d) : hooks.Id.ToString().ToUpperInvariant(), ex);
        }
    }

    private static void NoteFailure(Vehicle vehicle, string label, Exception ex)
    {
        LogHelper.WarnOnce("guidance-mode:" + label + ":" + ex.GetType().Name,
            $"[AFC] {label} on '{vehicle.Id}' failed: {ex}");
        string what = label + " STOPPED: ERROR";
        _failures[vehicle.Id] = new CraftFailure(what, "SEE LOG.", what + ". SEE LOG.", ++_failureSerial);
    }

    private static string ModeLabel(GuidanceModeDescriptor d)
        => d.ModeName.Length > 0 ? d.ModeName : d.MethodLabel;
}
