using System;
using System.Runtime.CompilerServices;
using Brutal.Logging;
using System.Numerics;
using Brutal.Numerics;
using KSA;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Features.ManeuverTools;

internal static class OrbitToolsPanel
{
    internal static bool Enabled = false;

    // The tool starts unopened until the player picks one. The chooser owns this bit.
    private static bool _toolPicked;

    // START's state when it last resolved the tool. A different state picks again.
    private static AdvancedFlightComputer.Features.Ui.Logic.SeedPhase _startPhase;

    // Whether the plan was made last frame, so the seed is rechecked once it no longer is.
    private static bool _madeLastFrame;

    internal static bool PreviewVisible;
    internal static bool PlanKept;

    private static KSA.Burn? _ourBurn;
    private static KSA.OrbitalTransfers.PorkChopEntry? _lastEntry;
    private static KSA.Vehicle? _lastSource;

    private static OrbitManeuvers.ManeuverResult? _refined;
    private static KSA.Orbit? _refinedOrbit;
    private static OrbitManeuvers.ManeuverResult _refinedImpulsive;
    private static FiniteBurnGoal _refinedGoal;
    private static int _refinedPhaseCount;

    // One plan for the whole page.
    internal readonly record struct Plan(
        // Finite-burn corrected state used for the orbit preview and burn creation.
        OrbitManeuvers.ManeuverResult? Maneuver,
        // The orbit every tool reads.
        PlanningBasis Basis,
        KSA.OrbitalTransfers.PorkChopEntry? Entry,
        CommitState State,
        // The impulsive maneuver before finite-burn refinement. NULL when none solved.
        OrbitManeuvers.ManeuverResult? Impulsive = null)
    {
        // A created node or a running multi-pass means the burn is made.
        public bool Made => State is CommitState.NodeCreated or CommitState.MultiPassRunning;
    }

    // What the one active plan can do. There is no separate staged mode.
    internal enum CommitState
    {
        None,
        // AFC controls the burn. The list shows the pass countdown and its refresh action.
        MultiPassRunning,
        // The stock flight plan has the burn.
        NodeCreated,
        // Multi-pass cannot start on planned trajectory. The action must say that, not CREATE BURN.
        Blocked,
        Ready
    }

    // Which action to offer. A running multi-pass wins over the requested path.
    internal static CommitState ResolveCommitState(KSA.Vehicle source, string typeKey)
    {
        if (MultiPassRegistry.Has(source.Id))
        {
            return CommitState.MultiPassRunning;
        }

        // This burn is still in the plan, flown or not.
        // A burn that lapsed never flew: stock does not run it, so the card comes back.
        if (_ourBurn is not null)
        {
            if (_ourBurn.Time < Universe.GetElapsedTime() && !BurnModeInput.BurnFlies(source))
            {
                _ourBurn = null;
            }
            else
            {
                return CommitState.NodeCreated;
            }
        }

        // A multi-pass that is wanted but cannot start must not show the START button.
        if (MultiPassUI.WantsMultiPassButCannot(typeKey))
        {
            return CommitState.Blocked;
        }

        return CommitState.Ready;
    }

    // The one commit card for the active plan. The state does not choose the action.
    internal static CommitSpec BuildCommit(string key, KSA.Vehicle source, in Plan plan, string refusal,
        double budgetMs = double.NaN)
    {
        int passes = MultiPassUI.Enabled ? MultiPassUI.PassCount : 1;
        // A burn is created for the vehicle the player is flying and nothing else.
        bool controlled = source == KSA.Program.ControlledVehicle;
        switch (plan.State)
        {
            case CommitState.MultiPassRunning:
                if (!MultiPassRegistry.TryGet(source.Id, out var execution))
                {
                    return CommitSpec.StatusOnly("Passes run", false, "AFC PLANS + STOCK AUTO");
                }

                return PageKit.FlyPass(source, execution);

            case CommitState.NodeCreated:
                var made = _ourBurn;
                if (made is null)
                {
                    return CommitSpec.None;
                }
                double madeMag = made.DeltaVVlf.Length();
                double madeRef = 0;
                var madeIn = made.Time - Universe.GetElapsedTime();
                string summary = PageText.BurnCreated(madeMag, FormatHelper.FormatDuration(Math.Max(madeRef, madeIn.Seconds())));
                if (!controlled)
                {
                    return CommitSpec.StatusOnly(summary, false, "STOCK AUTO");
                }
                // STOCK AUTO flies the node itself.
                if (BurnModeInput.StockAutoOnNode(source))
                {
                    return PageKit.StockAutoFlies(source);
                }
                var flyCard = PageKit.FlyNextNode(source, summary);
                if (flyCard.Verb.Length <= 0)
                {
                    return flyCard;
                }
                // Deleting the node comes from the page, not from stock's changing editor screens.
                return flyCard with
                {
                    Secondary = new("DELETE BURN", "",
                        "Removes the created burn from the stock flight plan.",
                        () =>
                        {
                            BurnModeInput.DeleteNode(source, made);
                        }, true)
                };

            // A multi-pass that cannot start gets no action.
            case CommitState.Blocked:
                return new(PlanVerbs.Create(passes, "CREATE BURN"), PlanVerbs.FlownByFor(passes), "Pass preview failed", "", false, "", false, null,
                    Owner.AfcPlansStockFlies, Outcome(passes, null), Passes: passes);

            default:
                if (plan.Maneuver is not { } maneuver)
                {
                    return new(PlanVerbs.Create(passes, "CREATE BURN"), PlanVerbs.FlownByFor(passes), refusal.Length > 0 ? refusal : "No maneuver", "", false, "", false, null,
                    Owner.AfcPlansStockFlies, Outcome(passes, null));
                }
                if (refusal.Length > 0)
                {
                    return new(PlanVerbs.Create(passes, "CREATE BURN"), PlanVerbs.FlownByFor(passes), refusal, "", false, "", false, null,
                        Owner.AfcPlansStockFlies, Outcome(passes, maneuver));
                }

                bool multi = MultiPassUI.IsArmed(key);
                if (multi)
                {
                    // A multi-pass cannot start on the trajectory after a planned burn.
                    if (plan.Basis.IsChained)
                    {
                        return new(PlanVerbs.Create(passes, "CREATE BURN"), PlanVerbs.FlownByFor(passes), "Passes need a clear plan", "", false,
                            "A multi-pass cannot start on the trajectory after a planned burn. Use one pass or delete the planned burn first.", false, null,
                            Owner.AfcPlansStockFlies, Outcome(passes, plan.Maneuver));
                    }
                }

                var vehicle = source;
                var toolKey = key;
                var maneuverCopy = maneuver;
                var basisCopy = plan.Basis;
                return new(PlanVerbs.Create(multi ? passes : 1, "CREATE BURN"), PlanVerbs.FlownByFor(multi ? passes : 1), "",
                    Answer(multi ? passes : 1, in maneuver, budgetMs, plan.Basis.IsChained), false,
                    PageText.CreateCard("the goal", multi),
                    false,
                    () =>
                    {
                        if (multi)
                        {
                        MultiPassController.Start(vehicle, toolKey);
                        }
                        else
                        {
                            // A single pass is a burn node on the flight plan and nothing else.
                            CreateSingleBurn(vehicle, maneuverCopy, basisCopy);
                        }
                    },
                    Owner.AfcPlansStockFlies,
                    Outcome(multi ? passes : 1, plan.Maneuver),
                    Passes: multi ? passes : 1);
        }
    }

    private static string Outcome(int passes, OrbitManeuvers.ManeuverResult? maneuver)
        => passes <= 1 ? "" : PageText.PassesOutcome(passes);

    // The half the player reads off the button: IN and the time to the burn for one pass, or
    // IN and the pass count for several.
    private static string Answer(int passes, in OrbitManeuvers.ManeuverResult maneuver, double budgetMs, bool chained)
    {
        string timing = passes <= 1
            ? "IN " + FormatHelper.FormatDuration(Math.Max(0.0, (maneuver.BurnTime - Universe.GetElapsedTime()).Seconds()))
            : string.Create(Fmt.Inv, $"IN {passes} PASSES");
        return PageText.BurnAnswer(maneuver.DvCci.Length(), timing, budgetMs, chained);
    }

    internal static void OnManeuverContextChanged() => _ourBurn = null;

    // A single pass into the stock flight plan and nothing else: no multi-pass enrolment, no
    // AFC engine latch.
    private static void CreateSingleBurn(KSA.Vehicle source, OrbitManeuvers.ManeuverResult maneuver, PlanningBasis basis)
    {
        var burn = MultiPassCommitter.QueueAddBurn(source, maneuver.BurnTime, maneuver.DvVlf, basis.Plan);
        if (burn is not null)
        {
            _ourBurn = burn;
        }
    }

    internal static KSA.Vehicle? Source { get; private set; }
    internal static string ToolKey { get; private set; } = "Circularize Apoapsis";
    internal static bool ToolPicked => _toolPicked;

    // Line visibility is a UI choice, off by default. Reset() clears it for a new session.
    internal static bool ShowOrbitPreview { get; set; }

    // Our burn once CREATE BURN made one. PlanNext clears it.
    internal static KSA.Burn? OurBurn => _ourBurn;

    // Switching the craft or the tool must NOT wipe a multi-pass that is still running.
    internal static void Select(string key, KSA.Vehicle source, bool force = false)
    {
        if (!OrbitToolCatalog.IsTool(key))
        {
            return;
        }
        bool toolChanged = key != ToolKey;
        bool subjectChanged = source != Source;
        ToolKey = key;
        Source = source;
        if (force)
        {
            _toolPicked = true;
        }
        if ((toolChanged || force))
        {
            OrbitToolForm.OnTypeChanged();
        }
        if ((subjectChanged || force))
        {
            OrbitToolForm.OnSourceChanged();
        }
        if ((toolChanged || subjectChanged || force))
        {
            OnManeuverContextChanged();
        }
    }

    // A player pick also opens the tool.
    internal static void Pick(string key, KSA.Vehicle source) { _toolPicked = true; Select(key, source); }

    // The craft changed. The chooser may still pick once for the new craft, then START decides again.
    internal static void OnSubjectChanged(KSA.Vehicle subject)
    {
        _toolPicked = false;
        _startPending = true;
        Select(ToolKey, subject);
    }

    // START may choose which tool is offered first from the orbit; a chosen tool is not
    // overwritten. A new phase of the craft picks again.
    internal static bool ApplyStartTool(KSA.Vehicle source, CraftSituation where)
    {
        var phase = ManeuverSeed.PhaseOf(where);
        if (phase != SeedPhase.Unknown && phase != _startPhase)
        {
            _startPhase = phase;
            _toolPicked = false;
            _startPending = true;
        }
        if (_toolPicked || !_startPending || _ourBurn is not null || source.Orbit is null || MultiPassRegistry.Has(source.Id))
        {
            return false;
        }
        _startPending = false;
        string startKey = OrbitToolCatalog.StartKey(PlanningBasis.For(source).Orbit.Eccentricity);
        if (startKey == ToolKey)
        {
            return false;
        }
        Select(startKey, source);
        return true;
    }

    // The tool a running multi-pass on this craft was started with, or the selected tool otherwise.
    internal static string RunningToolKey(KSA.Vehicle source)
    {
        if (!MultiPassRegistry.TryGet(source.Id, out var execution) || !OrbitToolCatalog.IsTool(execution.Intent.TypeKey))
        {
            return ToolKey;
        }

        // The run is per craft, so the card belongs with the run and names the tool that started it.
        if (!_toolPicked)
        {
            Select(execution.Intent.TypeKey, source);
        }

        return execution.Intent.TypeKey;
    }

    // Plan the next burn after keeping one: drop our recorded burn so the preview and the single
    // burn evaluate again from the other plan state.
    internal static void PlanNext() { _ourBurn = null; OrbitToolForm.OnTypeChanged(); }

    // One compute for the whole page. When a burn is made the maneuver is nothing.
    internal static Plan Prepare(string key, KSA.Vehicle source, CraftSituation where)
    {
        // A craft without an orbit has nothing to plan.
        if (source.Orbit is null)
        {
            return default;
        }
        _lastSource = source;
        CleanupStaleBurn(source);

        var basis = PlanningBasis.For(source);
        var state = ResolveCommitState(source, key);
        var plan = new Plan(null, basis, null, state);

        // The first frame after the burn is no longer made rechecks the seed.
        if (_madeLastFrame && !plan.Made)
        {
            OrbitToolForm.RecheckSeed();
        }
        _madeLastFrame = plan.Made;

        if (plan.Made)
        {
            _lastEntry = null;
            ClearRefinement();
            return plan;
        }

        OrbitToolForm.ApplyInputs(key, source, basis, where);
        var maneuverNullable = ComputeManeuver(key, source, basis);
        if (maneuverNullable is null)
        {
            _lastEntry = null;
            ClearRefinement();
            return plan;
        }

        var rawMan = maneuverNullable.Value;
        // Finite-burn refinement of the impulsive maneuver.
        var man = RefineForFiniteBurn(key, source, basis, in rawMan);
        _lastEntry = BuildTransferEntry(source, man, basis);
        return new Plan(man, basis, _lastEntry, state, rawMan);
    }

    // The form for the active plan, or the created burn or running multi-pass card once the burn
    // is made.
    internal static void DrawForm(string key, KSA.Vehicle source, in Plan plan, CraftSituation where)
    {
        if (plan.Made)
        {
            OrbitToolForm.ClearFrame();
            if (plan.State == CommitState.NodeCreated)
            {
                DrawCreatedBurn();
            }
            else
            {
                MultiPassUI.DrawRunning(source, key);
            }
            return;
        }
        OrbitToolForm.DrawInline(key, source, plan.Basis, plan.Maneuver);
        // The multi-pass preview starts from the impulsive maneuver where there is one.
        if (plan.Maneuver is { } impulsive)
        {
            MultiPassUI.Draw(source, plan.Impulsive ?? impulsive, key, where != CraftSituation.Ground);
        }
    }

    // The orbit after a burn's flight plan.
    internal static Orbit? OrbitAfter(Burn burn) =>
        PlanningBasis.ConicAfterBurn(burn.FlightPlan)?.Orbit;

    // The card over a burn already in the plan as a node.
    private static void DrawCreatedBurn()
    {
        if (_ourBurn is null)
        {
            return;
        }
        if (ConsoleUi.NextRow("FLY OR PLAN NEXT BURN", "NEXT TOOL", "AfcOrbitNextTool",
            "Keeps the burn and shows the tools. The next burn starts from the orbit after this one."))
        {
            PlanNext();
        }
    }

    // One place for the previewed flight plan, so the world and the preview map are the same pictures.
    internal static KSA.FlightPlan? PreviewFlightPlan =>
        MultiPassUI.HasMultiPassPreview ? MultiPassUI.LastPassFlightPlan : _lastEntry?.FlightPlan;

    // The markers for the previewed orbit, drawn while the player asked for the preview.
    internal static void DrawAfterWindow(IGameViewport viewport)
    {
        if (ShowOrbitPreview && _lastSource is not null)
        {
            if (MultiPassUI.HasMultiPassPreview)
            {
                MultiPassUI.RenderMarkers(viewport, _lastSource);
            }
            else if (_lastEntry is not null)
            {
                DrawOrbitMarkers(viewport);
            }
        }
    }

    internal static void Tick()
    {
        // A visible preview or a kept plan keeps its cache.
        if (PreviewVisible || PlanKept)
        {
            return;
        }
        OrbitToolForm.RecheckSeed();
        _lastEntry = null;
        _lastSource = null;
        ClearRefinement();
    }

    // The impulsive maneuver for the selected tool.
    private static OrbitManeuvers.ManeuverResult? ComputeManeuver(string key, KSA.Vehicle source, PlanningBasis basis)
    {
        var orbit = basis.Orbit;
        double parentRadius = source.Parent?.MeanRadius ?? 0.0;
        var earliest = basis.Earliest;
        switch (key)
        {
            // Targets from the page.
            case "AFC Set Periapsis":
                return OrbitManeuvers.ComputeSetPeriapsis(orbit, OrbitToolForm.TargetAltitude, parentRadius, earliest);
            case "AFC Set Apoapsis":
                return OrbitManeuvers.ComputeSetApoapsis(orbit, OrbitToolForm.TargetAltitude, parentRadius, earliest);
            case "AFC Match Inclination":
                {
                    var target = OrbitToolForm.GetSelectedTargetOrbit();
                    if (target is null)
                    {
                        return null; // no valid target
                    }

                    return OrbitManeuvers.ComputeMatchInclination(orbit, target, OrbitToolForm.UseDescendingNode, earliest);
                }
            case "AFC Set Inclination":
                // Sets this craft's own inclination: no target.
                return OrbitManeuvers.ComputeSetInclination(orbit, OrbitToolForm.TargetInclinationRad,
                    OrbitToolForm.UseDescendingNode, earliest, OrbitToolForm.InclinationRef);
            // The one circularize
            case "Circularize Apoapsis": return OrbitManeuvers.ComputeCircularize(orbit, circularizeAtApoapsis: true, earliest);
            case "Circularize Periapsis": return OrbitManeuvers.ComputeCircularize(orbit, circularizeAtApoapsis: false, earliest);
            default: return null;
        }
    }

    // Which finite-burn goal each tool key refines toward.
    internal static FiniteBurnGoal FiniteBurnGoalFor(string key)
    {
        if (key == "Circularize Apoapsis" || key == "Circularize Periapsis")
        {
            return FiniteBurnGoal.Circular;
        }
        if (key == "AFC Match Inclination")
        {
            return FiniteBurnGoal.Plane(OrbitToolForm.GetSelectedTargetOrbit());
        }
        if (key == "AFC Set Inclination")
        {
            return FiniteBurnGoal.Plane(null);
        }
        return FiniteBurnGoal.Apsis;
    }

    private static OrbitManeuvers.ManeuverResult RefineForFiniteBurn(string key, KSA.Vehicle source, PlanningBasis basis, in OrbitManeuvers.ManeuverResult impulsive)
    {
        var phases = FiniteBurns.FullThrottlePhases(source);
        var goal = FiniteBurnGoalFor(key);
        if (_refined is { } cached
            && ReferenceEquals(_refinedOrbit, basis.Orbit)
            && _refinedImpulsive == impulsive
            && _refinedGoal == goal
            && phases.SequenceEqual(_refinedPhases.AsSpan(0, _refinedPhaseCount)))
        {
            return cached;
        }
        var refined = OrbitManeuvers.RefineForFiniteBurn(basis.Orbit, in impulsive, phases, in goal, basis.Earliest);
        _refinedOrbit = basis.Orbit;
        _refinedImpulsive = impulsive;
        _refinedGoal = goal;
        _refinedPhaseCount = Math.Min(phases.Length, _refinedPhases.Length);
        phases.Slice(0, _refinedPhaseCount).CopyTo(_refinedPhases);
        _refined = refined;
        return refined;
    }

    private static void ClearRefinement()
    {
        _refined = null;
        _refinedOrbit = null;
        _refinedGoal = default;
    }

    // A node of ours that something else already flew or deleted must not keep staging
    // the next burn. Identity, not time, proves it came from this vehicle.
    private static void CleanupStaleBurn(KSA.Vehicle source)
    {
        if (_ourBurn is null)
        {
            return;
        }
        if (_ourBurn.Vehicle.Id != source.Id
            || !source.FlightComputer.BurnPlan.TryGetBurn(_ourBurn))
        {
            _ourBurn = null;
        }
    }

    // A new thing for the panel to do: nothing is previewed and nothing is burning.
    private static void DropPlanState()
    {
        _ourBurn = null;
        _lastEntry = null;
        _lastSource = null;
        ClearRefinement();
    }

    // Teardown for a new session.
    internal static void Reset()
    {
        DropPlanState();
        ShowOrbitPreview = false;
        ToolKey = "Circularize Apoapsis";
        Source = null;
        PreviewVisible = false;
        PlanKept = false;
        _toolPicked = false;
        _startPending = true;
        _startPhase = AdvancedFlightComputer.Features.Ui.Logic.SeedPhase.Unknown;
        _madeLastFrame = false;
    }

    // The whole timeline is over, so there is nothing left to draw the orbit from.
    internal static void OnMultiPassCompleted() => ShowOrbitPreview = false;

    // The preview's flight plan, or the created burn's when there is no preview.
    internal static KSA.FlightPlan? PlannedFlightPlan =>
        PreviewFlightPlan ?? _ourBurn?.FlightPlan;

    // The plan still ahead of now: the preview while its burn is in the future, else our burn's.
    // A node this vehicle no longer carries is dropped first.
    internal static KSA.FlightPlan? KeptFlightPlan(KSA.UniverseTime now)
    {
        if (_ourBurn is not null
            && (_ourBurn.Vehicle.IsDisposed || !_ourBurn.Vehicle.FlightComputer.BurnPlan.TryGetBurn(_ourBurn)))
        {
            _ourBurn = null;
        }
        if (PreviewBurnTime is { } burnTime && burnTime > now)
        {
            return PreviewFlightPlan;
        }
        return _ourBurn is { } burn && burn.Time > now ? burn.FlightPlan : null;
    }

    // NULL only when there is no preview burn at all.
    private static KSA.UniverseTime? PreviewBurnTime
        => MultiPassUI.HasMultiPassPreview
            ? MultiPassPreviewCache.PreviewPasses is [var firstPass, ..] ? firstPass.BurnTime : null
            : _lastEntry?.TransferData.Start;

    private static KSA.OrbitalTransfers.PorkChopEntry BuildTransferEntry(KSA.Vehicle source, OrbitManeuvers.ManeuverResult maneuver, PlanningBasis basis)
    {
        var transfer = new KSA.OrbitalTransfers.TransferData
        {
            Start = maneuver.BurnTime, Point = basis.Orbit.GetPointAt(maneuver.BurnTime),
            DeltaVelocityCci = maneuver.DvCci, TransferDvVlf = maneuver.DvVlf,
        };
        // A restored orbit comes with its burn, so the chained patch is what the preview draws from.
        if (basis.IsChained && basis.Patch is { } chained)
        {
            var (chainedPlan, _) = MultiPassForwardChainPlanner.BuildPassFlightPlan(source, chained, maneuver.BurnTime, maneuver.DvVlf);
            return new KSA.OrbitalTransfers.PorkChopEntry(transfer, chainedPlan);
        }

        // On a planned finite-burn vehicle, preview must use the capped hyperbolic-escape
        // step in BuildPassFlightPlan.
        var patch = source.FlightPlan.TryFindPatch(maneuver.BurnTime);
        if (patch is not null && FiniteBurns.HasThrust(FiniteBurns.FullThrottlePhases(source)))
        {
            var (capped, _) = MultiPassForwardChainPlanner.BuildPassFlightPlan(source, patch, maneuver.BurnTime, maneuver.DvVlf);
            return new KSA.OrbitalTransfers.PorkChopEntry(transfer, capped);
        }

        var plan = KSA.FlightPlan.CreateUninitialized(source.Hash);
        plan.ImpactClearanceMargin = source.BoundingSphereRadiusBody;
        var info = new KSA.OrbitalTransfers.TransferInfo(source, source, source) { Target = null };
        KSA.OrbitPointCce finalPoint = default;
        double timeRemaining = 0;
        // Do NOT set transfer.TargetPointAt for a same-body patch-chain preview.
        KSA.OrbitalTransfers.BuildFlightPlan(ref plan, info, transfer.Start, transfer.TransferDvVlf, ref finalPoint, ref timeRemaining);
        // The trajectory is completed only where the impact search is still unresolved.
        if (plan.ImpactSearchUnresolved)
        {
            plan.ComputeCompleteTrajectory(out _, 5, 8, trailing: true);
        }
        return new KSA.OrbitalTransfers.PorkChopEntry(transfer, plan);
    }

    private static void DrawOrbitMarkers(KSA.IViewport inViewport)
    {
        var mapContext = new KSA.Astronomical.UiContext(inViewport, _lastSource, preciseColor: Brutal.Numerics.Color.Green, startTrueAnomaly: KSA.TrueAnomaly.Zero, endTrueAnomaly: new KSA.TrueAnomaly(Math.PI * 2), targetOrbiter: OrbitToolForm.GetSelectedTargetOrbiter());
        // Same stock path as stock's own flight plan: each patch draws itself with DrawUi.
        _lastEntry!.FlightPlan.DrawUi(inViewport, mapContext, physicsTimeDebugOnTop: true);
    }

    // A burn of ours flies in the stock plan and needs no second drawing; the preview is for when
    // there is none yet, so the two can never stack on the same map.
    internal static void RenderOrbitPreview(IViewport inViewport)
    {
        if (!PreviewVisible)
        {
            return;
        }
        if (_ourBurn is not null || _lastSource is null || !ShowOrbitPreview)
        {
            return;
        }
        if (MultiPassUI.HasMultiPassPreview)
        {
            MultiPassUI.Render(inViewport, _lastSource);
            return;
        }
        if (_lastEntry is null || _lastEntry.FlightPlan.Patches.Count == 0)
        {
            return;
        }
        var plan = _lastEntry.FlightPlan;
        if (plan.Patches[0].Orbit.IsMissingPoints())
        {
            foreach (var patch in plan.Patches)
            {
                patch.HidePatch = false;
                patch.Orbit.UpdateCachedPoints(KSA.UpdateTaskUtils.GenerateSpacedPoints(patch));
            }
        }
        plan.AddLineInstances(inViewport, _lastSource, true, false, null, true, true);
    }

    // START picks a tool once per craft or phase until this clears.
    private static bool _startPending = true;
    // The thrust phases the cached refinement was computed for.
    private static readonly KSA.FiniteBurnPhase[] _refinedPhases = new KSA.FiniteBurnPhase[16];
}
