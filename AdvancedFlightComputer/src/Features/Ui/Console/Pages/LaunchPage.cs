using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Scvx.Ascent;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

/// <summary>
/// LAUNCH: the ascent from the pad into orbit. On the pad the page lays out the ascent method, the
/// target orbit (periapsis, apoapsis, inclination and the node the first turn heads for), the SOLVED CLIMB switch, what the
/// site reaches of that inclination and the thrust check of the stack, with the finer settings of the
/// climb in its GNC fold; the commit arms the ascent mode of the chosen method. While the ascent flies
/// the page shows what it commands and what its solved climb planned (its series in the FLIGHT PROFILE picture and its
/// boosters' returns in the SOLVED fold), the plan fold keeping the target rows; after the ascent it shows
/// the orbit flown against the goal.
/// </summary>
internal static class LaunchPage
{
    // The methods in AscentMethod order: their modes, and the cards they carry.
    private static readonly GuidanceModeId[] MethodModes = [GuidanceModeId.AscentUpfg, GuidanceModeId.AscentGravityTurn];
    private static readonly string[] MethodLabels = new string[MethodModes.Length];
    private static readonly string[] MethodCards = new string[MethodModes.Length];
    private static readonly bool[] MethodOff = new bool[MethodModes.Length];

    // The target orbit's rows, and the settings the climb reads, as the GNC fold groups them.
    private static readonly SettingSpec[] TargetRows =
        [GuidanceSettingSpecs.PeKm, GuidanceSettingSpecs.ApKm, GuidanceSettingSpecs.IncDeg];
    private static readonly BoolSpec[] TargetSwitches = [GuidanceSettingSpecs.LaunchDescending, GuidanceSettingSpecs.FlyConvexAscent];
    private static readonly SettingSpec[] ClimbRows = [GuidanceSettingSpecs.TurnStartAltKm];
    private static readonly BoolSpec[] AttitudeSwitches =
        [GuidanceSettingSpecs.AscentOwnAttitude, GuidanceSettingSpecs.AscentAeroControl];

    // The stages the thrust check reads, rebuilt each frame.
    private static readonly List<TwrStage> TwrStages = new();

    public static CommitSpec Draw(in PageContext ctx)
    {
        if (!PageKit.GuidanceReady(in ctx, out CommitSpec refusal)) return refusal;

        Vehicle craft = ctx.Subject;
        VehicleAutopilotState state = VehicleAutopilotState.For(craft);
        if (ctx.Flying)
        {
            DrawFlight(craft);
            // A launch into the target's plane flies that plane's inclination, not the one typed.
            double incDeg = AscentUpfgController.TargetPlane(craft) is { } plane ? Math.Acos(Math.Clamp(plane.Z, -1.0, 1.0)) * 180.0 / Math.PI : state.IncDeg;
            string reads = FlightView.LaunchReads(Math.Min(state.PeKm, state.ApKm), Math.Max(state.ApKm, state.PeKm), incDeg,
                ctx.Frame.Activity.LaunchArmed, state.AutoLaunch);
            if (ConsoleUi.Fold(FlightView.PlanLabel(reads), FlightView.PlanFoldId) && ctx.ToPlanForm())
            {
                ctx.PlanHead();
                // The ascent flies toward the orbit it was armed with: the plan reads it, the rows wait
                // for the next launch.
                ConsoleUi.Readout("METHOD", GuidanceModes.Of(MethodModes[(int)state.AscentMethod])?.MethodLabel ?? "");
                ConsoleUi.Readout("TARGET", PageText.TargetOrbit(Math.Min(state.PeKm, state.ApKm), Math.Max(state.ApKm, state.PeKm), incDeg));
            }
        }
        else
        {
            DrawFlown(in ctx.Frame.Situation);
            DrawMethodRow(state);
            ctx.ToInputs();
            GuidanceWindow.DrawAscentSettings(craft, TargetRows, TargetSwitches);
            DrawReach(craft, state);
            DrawWindow(craft, state, ctx.Frame.Situation.Where);
            DrawTwr(craft, ctx.Frame.Situation.Where, !state.FlyConvexAscent);
            ConsoleUi.Gap();
            PageKit.HowItFlies("launch",
                [
                    new FoldPart("CLIMB", true, () => GuidanceWindow.DrawAscentSettings(craft, ClimbRows, [])),
                    new FoldPart("ATTITUDE", true, () => GuidanceWindow.DrawAscentSettings(craft, [], AttitudeSwitches)),
                ],
                GuidanceWindow.CountAscentChanged(craft, ClimbRows, AttitudeSwitches), ctx.FoldsOpen);
        }

        GuidanceModeId? mode = ConsolePages.ModeIdFor(ConsolePage.Launch, default, default,
            GuidanceWindow.CurrentAscentChoice());
        return PageKit.GuidanceCommit(in ctx, mode, "", PageText.ClimbFliesCard);
    }

    // The ascent methods as one row; a method whose mode cannot run is listed dim, its card saying why.
    private static void DrawMethodRow(VehicleAutopilotState state)
    {
        for (int i = 0; i < MethodModes.Length; i++)
        {
            GuidanceModeDescriptor? d = GuidanceModes.Of(MethodModes[i]);
            MethodLabels[i] = d?.MethodLabel ?? MethodModes[i].ToString().ToUpperInvariant();
            MethodOff[i] = d is not { Available: true };
            MethodCards[i] = MethodOff[i] && d is { UnavailableReason.Length: > 0 }
                ? PageText.AscentCards[i] + "\n\n" + d.UnavailableReason
                : PageText.AscentCards[i];
        }
        int picked = ConsoleUi.ChoiceRow("METHOD", "AfcLaunchMethod", MethodLabels, (int)state.AscentMethod,
            MethodOff, MethodCards);
        if (picked >= 0) state.AscentMethod = (GuidanceWindow.AscentMethod)picked;
    }

    // While the ascent flies: what it commanded on the last tick, from the craft's state.
    private static void DrawFlight(Vehicle craft)
    {
        ConsoleUi.SectionHead("ASCENT");
        if (AscentUpfgController.Last(craft) is not { } c)
        {
            ConsoleUi.MutedWrapped(PageText.PlanStarting);
            return;
        }
        ConsoleUi.Readout("PHASE", c.Phase);
        // An armed launch counts down to its window.
        if (AscentUpfgController.ArmedWindow(craft) is { } window)
        {
            ConsoleUi.Readout("WINDOW", PageText.WindowCountdown(window.WaitS, window.Descending, 0.0, window.PlanShiftS));
            ConsoleUi.MutedWrapped(PageText.ArmedLaunch(Universe.IsAutoWarpActive, VehicleAutopilotState.For(craft).AutoLaunch,
                window.PlanShiftS));
        }
        // The solved climb's answer: what its plan takes to orbit, or that the gravity turn flies instead.
        if (AscentUpfgController.PlanOf(craft) is { } plan)
        {
            if (plan.Usable)
                ConsoleUi.MutedWrapped(PageText.LaunchAnswer("", "", true, true, plan.Solution.FinalMass, plan.StagesPlanned, plan.StagesAvailable));
            else
                ConsoleUi.WarningWrapped(PageText.LaunchAnswer("NO SOLUTION", "", false, true, 0, 0, 0) + ". " + PageText.BannerBackup);
        }
        ConsoleUi.Readout("PITCH", Fmt.Deg(c.PitchDeg));
        ConsoleUi.Readout("HEADING", Fmt.Deg(c.HeadingDeg));
        ConsoleUi.Readout("THROTTLE", Fmt.Percent(c.Throttle));
        if (double.IsFinite(c.TgoS)) ConsoleUi.Readout("TGO", Fmt.Time(c.TgoS));
        ConsoleUi.Readout("ALTITUDE", Fmt.KmFine(c.AltitudeKm));
        ConsoleUi.Readout("SPEED", Fmt.Speed(c.SpeedMs));
        if (AscentUpfgController.PlanOf(craft) is { Usable: true, Series: not null } solved) DrawPlan(VehicleAutopilotState.For(craft), solved);
    }

    // The solved climb's views, in PageText.LaunchViewCards order, and the picture's key.
    private static readonly string[] PlanViews = ["ALTITUDE", "AIRSPEED", "PITCH", "Q", "THROTTLE"];
    private static int _planView;
    private static readonly List<Picture.Swatch> PlanKey = new();
    private static readonly PointBuffer PlanPoints = new();

    // The solved climb's fold: its series in the FLIGHT PROFILE picture, a view a tab, the stagings
    // ticked on it and, on the altitude view, each booster's track from its separation to the ground;
    // then the boosters' rows: where each returns and what its return takes.
    private static void DrawPlan(VehicleAutopilotState state, AscentPlan plan)
    {
        if (!ConsoleUi.Fold(FoldNames.ConvexPlan, "AfcLaunchSolved", true)) return;
        AscentPlanSeries s = plan.Series;
        Picture.Header("FLIGHT PROFILE", PlanViews, ref _planView, "AfcLaunchPlan", viewCards: PageText.LaunchViewCards);
        bool ground = _planView == 0;
        double[] x = ground ? s.DownrangeKm : s.Time;
        double[] y = _planView switch { 0 => s.AltitudeKm, 1 => s.AirSpeed, 2 => s.PitchDeg, 3 => s.QFraction, _ => s.ThrottlePct };
        double[]? also = _planView == 3 ? s.QAlphaFraction : null;
        double x1 = Math.Max(x.DefaultIfEmpty(0).Max(), 1e-3), y0 = Math.Min(y.DefaultIfEmpty(0).Min(), 0);
        double y1 = Math.Max(y.DefaultIfEmpty(0).Max(), also?.DefaultIfEmpty(0).Max() ?? 0);
        if (ground)
            foreach (BoosterTrackView b in plan.BoosterTracks)
            {
                x1 = Math.Max(x1, b.DownrangeKm.DefaultIfEmpty(0).Max());
                y1 = Math.Max(y1, b.AltitudeKm.DefaultIfEmpty(0).Max());
            }
        y1 = Math.Max(_planView == 3 ? Math.Max(y1, 1.0) : y1, y0 + 1e-3);

        using var picture = Picture.Open(Picture.FrameHeight(140f * ImGuiHelper.InterfaceScale));
        PictureFrame f = picture.Frame;
        PictureLanes lanes = Picture.Lanes(in f, Picture.TextLaneHeight(), Picture.TickWidth("0000"), 0f, Picture.TextLaneHeight());
        PicBox box = lanes.Plot;
        float X(double v) => box.X + (float)(v / x1) * box.W;
        float Y(double v) => box.Bottom - (float)((v - y0) / (y1 - y0)) * box.H;
        Picture.AxisX(in f, in lanes, 0, x1, !ground, X, v => ground ? Fmt.Km(v) : Fmt.TimeShort(v));
        Picture.AxisY(in f, in lanes, y0, y1, Y, v => _planView == 3 ? Fmt.Percent(v) : Fmt.Fixed(v, 0));
        PlanKey.Clear();
        PlanKey.Add(new Picture.Swatch(_planView == 3 ? "Q" : PlanViews[_planView], Palette.Plan));
        using (new PlotClip(f.Dl, in box))
        {
            PlanLine(in f, x, y, X, Y, Palette.Plan.Solid);
            if (also is not null)
            {
                PlanLine(in f, x, also, X, Y, Palette.QAlpha.Solid);
                Picture.GuideY(in f, in box, Y(1.0), Palette.Warn.Solid);
                PlanKey.Add(new Picture.Swatch("Q-ALPHA", Palette.QAlpha));
            }
            foreach (int k in s.StagingNodes)
                f.Dl.AddLine(new float2(X(x[k]), box.Y), new float2(X(x[k]), box.Bottom), Palette.Dim.Solid, f.Scale);
            if (s.StagingNodes.Length > 0) PlanKey.Add(new Picture.Swatch("STAGING", Palette.Dim, SwatchKind.Tick));
            if (ground)
                foreach (BoosterTrackView b in plan.BoosterTracks.Where(b => b.Track.Ok))
                {
                    PlanLine(in f, b.DownrangeKm, b.AltitudeKm, X, Y, Palette.Flown.Solid);
                    if (double.IsFinite(b.SiteDownrangeKm) && b.Mode == BoosterReturnMode.Site)
                        Glyphs.Diamond(f.Dl, new float2(X(b.SiteDownrangeKm), box.Bottom), 4f * f.Scale, Palette.Flown.Solid);
                    PlanKey.Add(new Picture.Swatch(b.Name, Palette.Flown));
                }
        }
        Picture.LegendRow(in f, lanes.Head, System.Runtime.InteropServices.CollectionsMarshal.AsSpan(PlanKey));

        int reused = plan.BoosterTracks.Count(b => b.Mode == BoosterReturnMode.Site);
        ConsoleUi.MutedWrapped(plan.BoosterTracks.Length == 0 ? PageText.BoostersNone : PageText.BoostersLabel(plan.BoosterTracks.Length, reused));
        foreach (BoosterTrackView b in plan.BoosterTracks)
        {
            bool site = b.Mode == BoosterReturnMode.Site;
            ConsoleUi.Readout(b.Name, PageText.StageReturn(site, false, state.SiteLatDeg, state.SiteLonDeg, b.SiteLabel));
            if (!b.Track.Ok)
                ConsoleUi.WarningWrapped(b.Track.Note.ToUpperInvariant());
            else if (site)
                ConsoleUi.MutedWrapped(PageText.PlanBooster(b.RequiredKg, b.Track.BoostbackDv, b.LandingDv, b.Track.SeparationTime));
        }
    }

    // One series of the plan as a line through its points.
    private static void PlanLine(in PictureFrame f, double[] x, double[] y, Func<double, float> toX, Func<double, float> toY, ImColor8 ink)
    {
        int n = Math.Min(x.Length, y.Length);
        float2[] pts = PlanPoints.Get(n);
        for (int i = 0; i < n; i++) pts[i] = new float2(toX(x[i]), toY(y[i]));
        if (n > 1) f.Dl.AddPolyline(pts.AsSpan(0, n), ink, 0, 1.5f * f.Scale);
    }

    // After an ascent: the orbit it flew against the goal, green once the goal is reached.
    private static void DrawFlown(in SituationFacts now)
    {
        FlownAscent? last = GuidanceWindow.LastFlownAscent;
        string line = last is { } f ? f.Line(in now) : "";
        ConsoleUi.NoteShape("AfcLaunchFlown", line.Length > 0 ? 1 : 0);
        if (last is not { } flown || line.Length == 0) return;
        if (PageText.GoalReached(flown.PeKm, flown.ApKm, flown.GoalPeKm, flown.GoalApKm))
            ConsoleUi.Positive(line);
        else
            ConsoleUi.Warning(line);
    }

    // An inclination below the site's latitude is out of direct reach: the ascent flies the lowest
    // plane the site lies in, and USE INC sets the nearest inclination it reaches.
    private static void DrawReach(Vehicle craft, VehicleAutopilotState state)
    {
        double lat = GuidanceWindow.CraftLatLon(craft).Lat;
        double least = LaunchReach.LeastPlaneChangeDeg(lat, state.IncDeg);
        IParentBody body = craft.Parent;
        var facts = new ReachFacts(lat, state.IncDeg, least, least,
            LaunchReach.PlaneChangeMs(body.Mu, body.MeanRadius + Math.Min(state.PeKm, state.ApKm) * 1000.0,
                body.MeanRadius + Math.Max(state.ApKm, state.PeKm) * 1000.0, least),
            HasTarget: false);
        ConsoleUi.NoteShape("AfcLaunchReach", facts.OutOfReach ? 1 : 0);
        if (!facts.OutOfReach) return;
        ConsoleUi.WarningWrapped(PageText.Reach(in facts));
        if (ConsoleUi.ButtonRow(PageText.ReachLabel, PageText.ReachFix(facts.OfferIncDeg), "AfcLaunchReachFix",
                PageText.ReachFixTip))
            state.IncDeg = facts.OfferIncDeg;
    }

    // With a target, the WINDOW row on the pad: the countdown to the site's next pass through the
    // target's plane, which the launch arms for.
    private static void DrawWindow(Vehicle craft, VehicleAutopilotState state, CraftSituation where)
    {
        var window = where == CraftSituation.Ground ? AscentUpfgController.WindowOf(craft) : null;
        LaunchWindowRow row = FormRules.WindowRow(window is not null, window is { WaitS: var w } && double.IsFinite(w),
            window is { WaitS: double.NaN }, !state.FlyConvexAscent);
        ConsoleUi.NoteShape("AfcLaunchWindow", row == LaunchWindowRow.Countdown ? 1 : 0);
        if (row == LaunchWindowRow.Countdown)
            ConsoleUi.Readout("WINDOW", PageText.WindowCountdown(window!.Value.WaitS, window.Value.Descending, 0.0));
    }

    // The thrust check of the stack at the pad's air pressure: said only when a stage falls short of
    // the weight it lifts.
    private static void DrawTwr(Vehicle craft, CraftSituation where, bool gravityTurn)
    {
        if (where != CraftSituation.Ground) return;
        var parts = new Dictionary<UpfgStage, HashSet<Part>>();
        UpfgVehicle stack = StageThrottleLimits.BuildForConvex(craft, (float)craft.AmbientPressure,
            [craft.AmbientPressure], parts);
        TwrStages.Clear();
        HashSet<Part>? liftoff = stack.Stages.Count > 0 ? parts.GetValueOrDefault(stack.Stages[0]) : null;
        foreach (UpfgStage stage in stack.Stages)
            TwrStages.Add(new TwrStage(stage.Thrust, stage.MassTotal,
                liftoff is not null && parts.TryGetValue(stage, out var burning) && burning.Overlaps(liftoff)));
        double r = craft.PositionCci.Length();
        LaunchTwrFacts twr = LaunchTwr.Of(TwrStages, craft.Parent.Mu / (r * r));
        ConsoleUi.NoteShape("AfcLaunchTwr", twr.Shows ? 1 : 0);
        if (!twr.Shows) return;
        ConsoleUi.WarningWrapped(PageText.TwrLabel + " " + PageText.Twr(in twr) + ".");
        if (ImGui.IsItemHovered()) ConsoleUi.Tooltip(PageText.TwrTip(in twr, gravityTurn));
    }
}
