using System;
using System.Collections.Generic;
using Brutal.Numerics;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Pictures;
using AdvancedFlightComputer.Guidance.Conic;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

/// <summary>
/// Orbit page emit. The tool forms live in ManeuverTools: OrbitToolsPanel picks and plans, OrbitToolForm writes
/// the fields, OrbitPreview sketches the projection. This file shows it and opens the picture.
/// </summary>
internal static class OrbitPage
{
    public const string UnavailableText = "Orbit tools are unavailable. Their game hooks did not load.";

    /// <returns>The commit line target: ascent and plan commands, TRANSFER's executor, or a refused frame.</returns>
    public static CommitSpec Draw(in PageContext ctx)
    {
        if (!OrbitToolsPanel.Enabled)
        {
            ConsoleUi.MutedWrapped(UnavailableText);
            return CommitSpec.StatusOnly("ORBIT TOOLS UNAVAILABLE");
        }

        // the orbit tools are one screen drawn by two emits (inputs view and plan view), so the verdict is this
        // screen's own and is stated once here rather than in whichever view ran last
        ConsoleUi.ClearPageWarning();

        Vehicle subject = ctx.Subject;
        Vehicle source = OrbitToolsPanel.Source;
        if (source is null || source.IsDisposed)
        {
            OrbitToolsPanel.OnSubjectChanged(subject);
            source = subject;
        }
        bool otherSource = !ReferenceEquals(source, subject);
        var sourceFacts = otherSource ? ConsoleFrame.ReadFacts(source) : ctx.Frame.Situation;

        // the start tools distance against the craft they solve for; every other tool keeps the chosen source
        if (OrbitToolsPanel.ApplyStartTool(source, sourceFacts.Where))
            ConsoleUi.ShapeChanged = true;

        // the edit form is the inputs view only: the plan view carries the running line and never the form
        if (!ctx.Flying) ctx.ToInputs();
        string key = ctx.Flying ? OrbitToolsPanel.RunningToolKey(source) : DrawToolChooser(source);

        // preparing does orbit math per tool across the source's children, so it runs once here and the
        // inputs, the picture and the abort row share the result rather than each re-deriving it.
        OrbitToolsPanel.Plan plan = OrbitToolsPanel.Prepare(key, source, sourceFacts.Where);
        OrbitToolsPanel.DrawForm(key, source, plan, sourceFacts.Where);

        if (!ctx.Flying)
            DrawSourceRow(source, subject);

        // picture first, the folds below it: what it shows, then the ways to change that read.
        ctx.ToPicture();
        DrawPicture(ctx, key, source, plan, otherSource, sourceFacts.Where);
        ConsoleUi.Gap();
        CommitSpec commit;
        if (ctx.Flying)
        {
            // the picture keeps the live orbits and the legend explains them; the fold repeats that line
            // with the simulator's own knobs underneath. The node button stays with the running banner.
            (string finalTarget, int multiPassCount) = RunningGoal(source);
            if (ConsoleUi.Fold(FlightView.PlanLabel(PageText.PassesPlan(finalTarget, multiPassCount)), "FlightPlan")
                && ctx.ToPlanForm())
            {
                ctx.PlanHead();
                string goal = PageText.PassesGoal(finalTarget, multiPassCount);
                ConsoleUi.NoteShape("AfcPassGoal", goal.Length > 0 ? 1 : 0);
                if (goal.Length > 0)
                    ConsoleUi.Sentence(goal.AsSpan(), in KSA.ConsoleStyle.TextPrimary);
                ConsoleUi.MutedWrapped("LOCKED: PASSES QUEUED. EDITS APPLY AT NEXT PLAN.");
                using (ConsoleUi.Dim(true))
                {
                    // same controls in running as in setting up: the source row accepts the next craft the
                    // moment this one stops running. Picking a tool is the plan the running one is being
                    // changed into, so the whole row sits under the same lock the fold's parameter lines take.
                    DrawSourceRow(source, subject);
                    DrawToolChooser(source);
                    DrawFolds(ctx, key, source, sourceFacts.Where);
                }
            }
        }
        else
        {
            ctx.ToInputs();
            DrawFolds(ctx, key, source, sourceFacts.Where);
        }
        commit = OrbitToolsPanel.BuildCommit(key, source, plan, Refusal(plan), _budgetMs);
        // honest planning tip mirrors the landing commit: the node carries a cost, AFC plans inside the tank
        if (plan.State == OrbitToolsPanel.CommitState.NodeCreated && commit.Verb.Length > 0)
            commit = commit with { Caution = _fuelFact };

        var activity = ctx.Frame.Activity;
        bool ascentFlies = !otherSource && activity.AscentRunning;
        bool otherFlies = !otherSource && !ascentFlies && activity.AnyGuidanceLive;
        // a craft already on its goal orbit is not odd verbs away from it; the tool's own reaching line says so
        bool holdsGoal = ctx.Frame.GuidanceOn && !otherSource && !OrbitToolsPanel.ToolPicked
            && OrbitToolCatalog.ToolIndex(key) == 0 && GuidanceWindow.GoalOrbitHolds(in sourceFacts);
        return WithWorstFact(commit, key, source, plan, sourceFacts.Where, ascentFlies, otherFlies, holdsGoal);
    }

    /// <summary>
    /// The craft's pending multi-pass run, as the picture and the fold share it: the end state the tool planned
    /// for and how many passes the run has. Nothing running means the empty pair the dim lines and the hidden
    /// pass choice already read.
    /// </summary>
    internal static (string FinalTarget, int PassCounts) RunningGoal(Vehicle source)
    {
        if (!MultiPassRegistry.TryGet(source.Id, out MultiPassExecution execution))
            return ("", 0);
        double bodyRadius = source.Parent?.MeanRadius ?? 0.0;
        string finalTarget = execution.Intent switch
        {
            ApseIntent apse => (apse.IsSetApoapsis ? "AP " : "PE ")
                + Fmt.Km((apse.TargetRadiusMeters - bodyRadius) / 1000.0),
            SetInclinationIntent inc => "INC " + Fmt.Deg(inc.TargetInclinationRad * 180d / System.Math.PI),
            CircularizeIntent => "CIRCULAR ORBIT",
            MatchInclinationIntent m => "PLANE OF " + m.TargetId,
            HohmannTransferIntent t => "to " + t.TargetId,
            _ => "",
        };
        return (finalTarget, execution.PassCountTotal);
    }

    private static void DrawFolds(in PageContext ctx, string key, Vehicle source, CraftSituation where)
    {
        // a grounded craft has no orbit values, so its detail parts are left out.
        bool grounded = where == CraftSituation.Ground;
        string unit = "orbit";
        PageKit.Numbers(unit,
        [
            .. (grounded ? [] : OrbitToolForm.DetailParts()),
            new FoldPart("FLIGHT PLAN",
                !grounded && OrbitToolsPanel.PlannedFlightPlan != null, DrawFlightPlanLink),
        ], ctx.FoldsOpen);
        bool startTool = key == "AFC Match Inclination";
        bool splitShown = MultiPassUI.SplitRowShown(source, key);
        bool splitOpen = splitShown && MultiPassUI.CurrentSplitMode != MultiPassUI.SplitMode.Off;
        bool targetOpen = startTool && OrbitToolForm.SetsCraftTarget;
        int howItFliesOpenCount = (splitOpen ? 1 : 0) + (targetOpen ? 1 : 0);
        PageKit.HowItFlies(unit,
        [
            new FoldPart("PER PASS", splitShown,
                () => MultiPassUI.DrawSplitRow(source, key), MultiPassUI.SplitSummary),
            new FoldPart("CRAFT TARGET", startTool,
                () => OrbitToolForm.DrawSetTargetRow(source), OrbitToolForm.SetsCraftTarget ? "CRAFT TARGET ON" : "CRAFT TARGET OFF"),
        ], howItFliesOpenCount, ctx.FoldsOpen);
    }

    /// <summary>
    /// Opens the stock tune page on the craft's FLIGHT PLAN diagnostics. In setup this is the plan the tools
    /// would leave the craft on; in running it is the one the simulator is flying through, refreshed as the
    /// simulator swaps plans, which is what the tune page's own re-read follows.
    /// </summary>
    private static void DrawFlightPlanLink()
    {
        float linkWidth = ConsoleUi.LinkWidth("TUNE");
        ConsoleUi.BeginRow("FLIGHT PLAN", linkWidth);
        ConsoleUi.RowRight(linkWidth);
        if (ConsoleUi.Link("TUNE", "OrbitFlightPlanTune",
                "Opens the stock table of this flight plan on TUNE > DIAG > FLIGHT PLAN. It shows "
                + "the plan as it stands on this page."))
        {
            TunePage.ShowFlightPlan();
        }

        ConsoleUi.EndRow();
    }

    /// <summary>
    /// Orbit gates on mechanics the verb set cannot (anomaly phases, ascent guidance): the committing frame is
    /// the final authority and re-states the refusal a selected row would show. The tool's own reason never
    /// hides the verb line - a craft on a goal rung is not odd verbs from the orbit, and the page says that.
    /// </summary>
    private static CommitSpec WithWorstFact(CommitSpec commit, string key, Vehicle source, in OrbitToolsPanel.Plan plan,
        CraftSituation where, bool ascentFlies, bool otherFlies, bool holdsGoal)
    {
        if (plan.State != OrbitToolsPanel.CommitState.Ready)
            return commit;
        VerbFit fit = SituationVerbs.ForManeuver(where, ascentFlies, otherFlies);
        CommitAction next = PageKit.NextLink(fit);
        if (!commit.Enabled)
        {
            // the refusal owns the line; a verb refusal outranks the tool's reason
            return fit.Fits ? commit : commit with { Refusal = fit.Text, Secondary = next, Calm = fit.Calm };
        }
        if (!fit.Fits)
            return commit with { Caution = fit.Text, Secondary = next, Calm = fit.Calm };
        if (holdsGoal)
            return commit with { Caution = "GOAL ORBIT REACHED. SELECT A TOOL FOR ANOTHER ORBIT.", Calm = true };
        // prepared from the plan the tool solved for, never the craft's own trajectory; the preview
        // paths still refuse atop the plan the tool would actually replace
        string worst = OrbitToolForm.Problem;
        if (plan.Maneuver is { } result)
        {
            if (worst.Length == 0 && BurnAfterImpact(plan.Basis.Plan ?? source.FlightPlan, result.BurnTime))
            {
                VerbFit impact = new("BURN AFTER IMPACT", ConsolePage.Land, LandWay.FromHere, false);
                return commit with { Caution = impact.Text, Secondary = PageKit.NextLink(impact), Calm = impact.Calm };
            }
            // fuel wins over a caution AFC can erase (the attitude plan an armed craft makes)
            if (worst.Length == 0)
                worst = _fuelFact;
            if (worst.Length == 0)
                worst = MultiPassUI.FuelShortFact(key,
                    (plan.Impulsive ?? result).DvCci.Length());
        }
        // the Ready detail already names a refusal; the served tip must not restate it as a caution
        if (worst.Length == 0 && ConsoleUi.PageWarning.Length > 0)
            return commit with { Quiet = true };
        return commit with { Caution = worst };
    }

    /// <summary>True when the burn sits on far side of a ground patch: the engine would never reach it in space.</summary>
    private static bool BurnAfterImpact(KSA.FlightPlan trajectory, UniverseTime burn)
    {
        foreach (PatchedConic patch in trajectory.Patches)
        {
            if (patch.EndTransition == PatchTransition.Impact)
                return burn > patch.EndTime;
        }
        return false;
    }

    /// <summary>Tool picker with the circularize side row. Returns the chosen key.</summary>
    private static string DrawToolChooser(Vehicle source)
    {
        string key = OrbitToolsPanel.ToolKey;
        OrbitToolCatalog.CircularizeSide(key, ref _at);
        int picked = ConsoleUi.PlaceTabs("", "AfcOrbitTool",
            OrbitToolCatalog.ToolLabels, OrbitToolCatalog.ToolIndex(key), OrbitToolCatalog.ToolDescriptions);
        int shown = picked >= 0 ? picked : OrbitToolCatalog.ToolIndex(key);
        if (shown == 0)
        {
            int side = ConsoleUi.ChoiceRow("BURN AT", "AfcOrbitAt", OrbitToolCatalog.AtLabels,
                _at == CircularizeAt.Apoapsis ? 0 : 1);
            if (side >= 0)
            {
                _at = side == 0 ? CircularizeAt.Apoapsis : CircularizeAt.Periapsis;
                picked = shown;
            }
        }
        string next = OrbitToolCatalog.KeyForTool(shown, _at);
        if (next != key || picked >= 0)
        {
            OrbitToolsPanel.Pick(next, source);
            key = next;
        }
        return key;
    }

    private static Burn? MadeBurn(Vehicle source, in OrbitToolsPanel.Plan plan)
    {
        if (plan.State == OrbitToolsPanel.CommitState.NodeCreated)
            return OrbitToolsPanel.OurBurn;
        return plan.State == OrbitToolsPanel.CommitState.MultiPassRunning
            && MultiPassRegistry.TryGet(source.Id, out MultiPassExecution? execution)
            ? execution.CurrentBurn
            : null;
    }

    private static void DrawPicture(in PageContext ctx, string key, Vehicle source, in OrbitToolsPanel.Plan plan,
        bool otherSource, CraftSituation where)
    {
        // the preview the tools answer: the plane tools sketch inclination, every other tool the orbit. The
        // head carries the one own-choice the tool has: SHOW IN WORLD.
        bool plane = OrbitToolCatalog.IsPlaneTool(key);
        bool landed = where == CraftSituation.Ground;
        string no = NoSketch(ctx, source, plan, otherSource);
        bool haveOrbit = plan.Basis.Orbit is not null && !landed && no.Length == 0;
        bool shown = Picture.Shows("AfcOrbitPic", haveOrbit);
        // the page-owned head (SHOW IN WORLD) never depends on the picture contents, so it draws
        // before Open
        ConsoleUi.NoteShape("AfcOrbitPicHead", plan.Made || plan.Maneuver is not null ? 1 : 0);
        if (shown)
        {
            if (plan.Made || plan.Maneuver is not null)
                DrawPictureHead(plane, plan);
            using var picture = Picture.Open(ctx.PictureHeight);
            string head = otherSource ? "FOR " + source.Id : "";
            if (plane)
                DrawPlaneSketch(in picture.Frame, key, source, plan.Basis.Orbit!, plan, head);
            else
                DrawOrbitSketch(in picture.Frame, key, source, plan.Basis.Orbit!, plan, head);
        }
        else if (!landed)
        {
            Picture.EmptyState(no.Length > 0 ? no : "NO ORBIT");
        }

        if (Picture.LegendLine("", default, default, "AfcOrbitLegend", default,
                "PLANNER", TransferPage.PlannerTipFor(where), true, "", default) == 0)
            PlannerRoute.OpenStockPlanner();
        if (!shown)
        {
            _fuelFact = "";
            _budgetMs = double.NaN;
            return;
        }
        CollectBars(source, plan, key);
        bool chained = plan.Basis.IsChained && !plan.Made;
        // the readout speaks the situation's voice: an ascent or a chain has no engine-now burn, so it reads
        // as the maneuver's own cost; a preview run draws every pass
        CraftActivity activity = ctx.Frame.Activity;
        bool burnReachable = otherSource
            || SituationVerbs.ForManeuver(where, activity.AscentRunning, activity.AnyGuidanceLive).Fits
            && (plan.Maneuver is not { } step || !BurnAfterImpact(plan.Basis.Plan ?? source.FlightPlan, step.BurnTime));
        _fuelFact = BurnBars.Draw(source, _bars,
            chained ? RcsPage.PlannedEngineCharges(source) : null,
            burnReachable);
        _budgetMs = BurnBars.LastOnBoardMs;
    }

    /// <summary>Why the picture shows no orbit this frame; empty when it should. The plan the craft
    /// is in settles first: the impact verdict names the burn's own choice, not a refusal to plan.</summary>
    private static string NoSketch(in PageContext ctx, Vehicle source, in OrbitToolsPanel.Plan plan, bool otherSource)
    {
        if (otherSource || ctx.Flying)
            return "";
        if (ctx.Frame.Activity.AscentRunning)
            return "NO ORBIT UNTIL CUTOFF.";
        if (plan.Maneuver is { } result
            && BurnAfterImpact(plan.Basis.Plan ?? source.FlightPlan, result.BurnTime))
            return "NO ORBIT: TRAJECTORY ENDS ON GROUND.";
        return "";
    }

    private static void DrawPictureHead(bool plane, in OrbitToolsPanel.Plan plan)
    {
        bool worldPatched = Patch_CelestialSystem_OnPreRender.Applied;
        string hint = !worldPatched
            ? "SHOW IN WORLD unavailable. The world line patch did not apply. The log names the reason."
            : plan.State == OrbitToolsPanel.CommitState.NodeCreated
                ? "Stock draws the created burn."
                : "";
        int tab = 0;
        if (Picture.Header(plane ? "PLANE" : "ORBIT", default, ref tab, "AfcOrbitPic",
                new[] { "SHOW IN WORLD" }, new[] { worldPatched && OrbitToolsPanel.ShowOrbitPreview },
                new[] { "Draws the orbit after the burn and the pass orbits in the world and on the map." },
                new[] { hint }) == 0)
            OrbitToolsPanel.ShowOrbitPreview = !OrbitToolsPanel.ShowOrbitPreview;
    }

    /// <summary>Orbital sketch of the change: the pre-burn orbit, the result after the burn, the burn point.</summary>
    private static void DrawOrbitSketch(in PictureFrame f, string key, Vehicle source, Orbit basis,
        in OrbitToolsPanel.Plan plan, string head)
    {
        Orbit before = ReferenceEquals(source.Orbit.Parent, basis.Parent) ? source.Orbit : basis;
        Burn? made = MadeBurn(source, plan);
        Orbit? after = made is not null ? OrbitToolsPanel.OrbitAfter(made) : null;
        // the pass-index conic is only the last leg: for a chained plan the orbit the burn leaves from is the
        // basis, and a dashed line over that patched line tells the truth about what the single leg is
        bool chained = plan.Basis.IsChained && !plan.Made && !ReferenceEquals(before, basis);
        _tracks.Clear();
        int swatches = 0;
        _tracks.Add(new OrbitSketch.Track(before, Palette.Flown.A(0.7f), 1.5f));
        _legend[swatches++] = new Picture.Swatch("NOW", Palette.Flown);
        if (chained)
        {
            _tracks.Add(new OrbitSketch.Track(basis, Palette.Plan.A(0.55f), 1f, Dashed: true));
            _legend[swatches++] = new Picture.Swatch("AFTER LAST BURN", Palette.Plan, SwatchKind.Dashed);
        }
        Orbit? lastLeg = null;
        if (MultiPassUI.HasMultiPassPreview)
        {
            PassPreview[] previewPasses = MultiPassPreviewCache.PreviewPasses;
            for (int i = 0; i < previewPasses.Length; i++)
            {
                KSA.FlightPlan? conic = previewPasses[i].FlightPlan;
                if (conic is null || conic.Patches.Count == 0)
                    continue;
                bool newest = i == previewPasses.Length - 1;
                _tracks.Add(new OrbitSketch.Track(conic.Patches[0].Orbit,
                    newest ? Palette.Plan.Solid : Palette.Plan.A(0.55f),
                    newest ? 2f : 1f,
                    Dashed: !newest));
                if (newest)
                    lastLeg = conic.Patches[0].Orbit;
            }
            if (previewPasses.Length > 1)
                _legend[swatches++] = new Picture.Swatch("BETWEEN PASSES", Palette.Plan, SwatchKind.Dashed);
            _legend[swatches++] = new Picture.Swatch("AFTER PASSES", Palette.Plan);
        }
        else if (after is not null)
        {
            _tracks.Add(new OrbitSketch.Track(after, Palette.Plan.Solid, 2f));
            _legend[swatches++] = new Picture.Swatch("AFTER BURN", Palette.Plan);
        }
        else if (plan.Entry?.FlightPlan is { } trajectory && trajectory.Patches.Count > 0)
        {
            _tracks.Add(new OrbitSketch.Track(trajectory.Patches[0].Orbit, Palette.Plan.Solid, 2f));
            _legend[swatches++] = new Picture.Swatch("AFTER BURN", Palette.Plan);
        }
        double3? burnPoint = null;
        Orbit? closest = null;
        if (made is not null)
        {
            burnPoint = made.Patch?.Orbit.GetStateVectorsAt(made.Time).PositionCci;
            // the marker is the apsis the plan drove on, not the pre-burn nearest point
            closest = plan.State != OrbitToolsPanel.CommitState.NodeCreated
                && MultiPassUI.LastPassFlightPlan is { Patches.Count: > 0 } finalLeg
                    ? finalLeg.Patches[0].Orbit
                    : after;
        }
        else if (plan.Maneuver is { } result)
        {
            burnPoint = basis.GetStateVectorsAt(result.BurnTime).PositionCci;
            if (plan.Entry?.FlightPlan is { Patches.Count: > 0 } entryLeg)
                closest = entryLeg.Patches[0].Orbit;
        }
        closest = lastLeg ?? closest;
        bool warned = lastLeg is not null
            && MultiPassUI.FuelShortFact(key, plan.Impulsive?.DvCci.Length() ?? 0.0).Length > 0;
        OrbitSketch.Draw(in f, before, chained ? basis : before, _tracks, burnPoint,
            "", closest, head, _legend.AsSpan(0, swatches), "BURN", warned);
    }

    /// <summary>
    /// The running guidance's planning BURN bar alone, for the flight view: simulated craft, the real command
    /// model, the burn's own charges. The bar's map line already names the craft the burn flies to, so the
    /// caption stays the role noun.
    /// </summary>
    public static void DrawBurnSketch(in PageContext ctx, KSA.Vehicle craft, KSA.Burn burn)
    {
        KSA.Orbit before = craft.Orbit;
        KSA.Orbit? after = OrbitToolsPanel.OrbitAfter(burn);
        _tracks.Clear();
        int swatches = 0;
        _tracks.Add(new OrbitSketch.Track(before, Palette.Flown.A(0.7f), 1.5f));
        _legend[swatches++] = new Picture.Swatch("NOW", Palette.Flown);
        if (after is not null)
        {
            _tracks.Add(new OrbitSketch.Track(after, Palette.Plan.Solid, 2f));
            _legend[swatches++] = new Picture.Swatch("AFTER BURN", Palette.Plan);
        }
        double3? burnPoint = burn.Patch?.Orbit.GetStateVectorsAt(burn.Time).PositionCci;
        using var picture = Picture.Open(ctx.PictureHeight);
        OrbitSketch.Draw(in picture.Frame, before, before, _tracks, burnPoint,
            "", after, "", _legend.AsSpan(0, swatches), "BURN", false);
    }

    /// <summary>Plane sketch: pre-burn orbit edge-on with the reference plane, burn result alongside.</summary>
    private static void DrawPlaneSketch(in PictureFrame f, string key, Vehicle source, Orbit basis, in OrbitToolsPanel.Plan plan,
        string head)
    {
        double useDeg;
        string goalLabel;
        string label = "NOW";
        string sub = "";
        Burn? made = MadeBurn(source, plan);
        if (made is not null)
        {
            Orbit? after = OrbitToolsPanel.OrbitAfter(made);
            useDeg = after is not null ? source.Orbit.GetRelativeInclination(after).Value() * 180.0 / System.Math.PI : 0.0;
            goalLabel = "AFTER BURN";
            sub = PageText.PlaneChange(useDeg);
        }
        else if (key == "AFC Match Inclination")
        {
            Orbit? targetOrbit = OrbitToolForm.GetSelectedTargetOrbit();
            useDeg = targetOrbit is not null ? basis.GetRelativeInclination(targetOrbit).Value() * 180.0 / System.Math.PI : 0.0;
            goalLabel = OrbitToolForm.GetSelectedTargetOrbiter()?.Id ?? "TARGET PLANE";
        }
        else
        {
            double goal = OrbitToolForm.TargetInclinationRad * 180.0 / System.Math.PI;
            useDeg = goal - OrbitToolForm.CurrentInclinationDeg;
            goalLabel = "GOAL " + Fmt.Deg(goal);
            label = "NOW " + Fmt.Deg(OrbitToolForm.CurrentInclinationDeg);
            sub = PageText.PlaneChange(useDeg);
        }
        OrbitSketch.DrawPlane(in f, useDeg,
            OrbitToolForm.UseDescendingNode, label, goalLabel, "", sub, head);
    }

    /// <summary>The burn bars: one per pass for a preview run (every AFC-managed child on the orbit), else the line's own burn.</summary>
    private static void CollectBars(Vehicle source, in OrbitToolsPanel.Plan plan, string key)
    {
        _bars.Clear();
        int passNumber = 1;
        if (MultiPassRegistry.TryGet(source.Id, out MultiPassExecution? execution))
            passNumber = execution.PassIndex + 1;
        if (MultiPassUI.HasMultiPassPreview)
        {
            PageKit.AddPassBars(_bars, execution is not null ? MultiPassUI.RunningPasses(source, execution) : MultiPassPreviewCache.PreviewPasses, passNumber,
                execution is not null,
                MultiPassUI.FuelShortFact(key, plan.Impulsive?.DvCci.Length() ?? 0.0).Length > 0);
        }
        else if (plan.Maneuver is { } result)
        {
            _bars.Add(new BurnBar("BURN", result.DvCci.Length()));
        }
        else if (MadeBurn(source, plan) is { } burn)
        {
            _bars.Add(new BurnBar("BURN", burn.DeltaVVlf.Length(), double.NaN, BurnModeInput.BurnFlies(source)));
        }
    }

    /// <summary>The page's own refusal: orbit mechanics the tool forms view states, never the vehicle pill.</summary>
    private static string Refusal(in OrbitToolsPanel.Plan plan)
    {
        var before = plan.Basis.Orbit;
        if (before is null || before.Eccentricity >= 1.0)
            return "NEEDS BOUND ORBIT";
        return plan.Maneuver is not null
            ? ""
            : OrbitToolForm.Problem.Length > 0 ? OrbitToolForm.Problem : "NO MANEUVER";
    }

    private static void DrawSourceRow(Vehicle source, Vehicle subject)
    {
        PageKit.CraftRow(source, subject, _sourceBuffer,
            "AfcOrbitPlanFor", "AfcOrbitSource",
            picked => OrbitToolsPanel.Pick(OrbitToolsPanel.ToolKey, picked));
    }

    /// <summary>Keep the choice half in step with whatever picked the tool row (often global search). Called per frame.</summary>
    public static void SyncFromKey(string key) => OrbitToolCatalog.CircularizeSide(key, ref _at);

    public static void Reset()
    {
        _at = CircularizeAt.Apoapsis;
        _fuelFact = "";
        _budgetMs = double.NaN;
    }

    private static readonly List<KSA.TransferObject> _sourceBuffer = [];
    private static readonly List<OrbitSketch.Track> _tracks = [];
    private static readonly List<BurnBar> _bars = [];
    private static CircularizeAt _at = CircularizeAt.Apoapsis;
    private static string _fuelFact = "";
    private static double _budgetMs = double.NaN;
    private static readonly Picture.Swatch[] _legend = new Picture.Swatch[4];
}
