/*
 * The drawing half of GuidanceWindow's land slice: the parts LandPage lays out. The form is read
 * first (ReadLandForm: the descent facts of the craft at its site); then the picture (the craft's
 * path about the body with the site marked, and a status row with the read of the descent), the live
 * rows while the craft flies (height, impact, the site, the hover's aim and its nudges), the PLAN fold
 * and its line, the site rows (the site, LAND AT, PICK SITE), the method table (RETRO BURN, TOUCHDOWN,
 * G-FOLD, with their notes, held lines and the read of the descent) and the page rows of the way (the
 * chain of steps it flies, and its settings). While a deorbit flies, the site and the settings are
 * locked.
 */
using System.Runtime.InteropServices;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.LandingSites;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Pictures;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    private static readonly List<OrbitSketch.Track> _landTracks = new();
    private static readonly Picture.Swatch[] _landLegend = [new("NOW", Palette.Flown)];
    private static readonly List<string> _siteOptions = new();
    private static readonly List<LandingSite> _siteChoices = new();
    private static readonly List<TableMark> _methodMarks = new();
    // ORBITAL ENTRY's rows: its limits, its hand-overs, the legs.
    private static readonly SettingSpec[] _entryRows = [.. GuidanceSettingSpecs.LandOrbitalEntryPlayer,
        .. GuidanceSettingSpecs.LandOrbitalHandOvers, .. GuidanceSettingSpecs.LandLegs];

    // PICK SITE leads the footer this frame, so the site rows leave their own button out.
    private static bool _footerPicksSite;

    /// <summary>Notes whether PICK SITE leads the page's footer.</summary>
    internal static void NoteFooterPicksSite(bool lead) => _footerPicksSite = lead;

    /// <summary>
    /// The facts the page is judged from: the descent of the craft (its thrust, weight, throttle floor,
    /// sink and the height it has to go: over the ground under it for HOVER and LAND NOW, over the site
    /// otherwise) and whether it flies.
    /// </summary>
    internal static LandRead ReadLandForm(Vehicle vehicle, LandWay way)
    {
        bool flying = vehicle.Situation == VehicleSituation.Flying;
        return new LandRead(ReadDescent(vehicle, way, flying), flying);
    }

    /// <summary>
    /// Whether the way cannot fly for the craft now: its method row cannot fly, on the ground a
    /// boostback with no stage to fly home, elsewhere a situation the way does not fit, unless it flies.
    /// </summary>
    internal static bool LandWayCannotFly(Vehicle vehicle, LandWay way, in SituationFacts situation)
    {
        CraftActivity a = ReadMode(vehicle).Activity;
        bool flies = FlightView.PickHolds(way, in a);
        return LandSolvers.ChainCannotFly(way, ShownSolver(vehicle), situation.HasAir, situation.Where,
            NoStageHome, BelowBrakingStart(vehicle), flies);
    }

    /// <summary>
    /// BOOSTBACK's hint: before a stage separates, that none can fly home or that none has yet;
    /// after, where the booster returns.
    /// </summary>
    internal static string BoostbackCommitHintText()
    {
        if (_subject is not { } craft) return "";
        if (NoStageHome) return PageText.BoostbackNoStage;
        if (craft.Situation != VehicleSituation.Flying) return PageText.BoostbackNotYet;
        var state = VehicleAutopilotState.For(craft);
        bool site = !LandSite.NonePicked(state.SiteLatDeg, state.SiteLonDeg, craft.Parent.Id);
        string name = LandingSiteRegistry.Holding(craft.Parent, state.SiteLatDeg, state.SiteLonDeg)?.Name ?? "";
        return PageText.StageReturn(site, false, state.SiteLatDeg, state.SiteLonDeg, name);
    }

    /// <summary>
    /// DEORBIT's ready line: when the craft next passes closest to its site on the present orbit
    /// (the pass the deorbit burn is timed for); the site it flies to when none is picked; empty
    /// without an orbit.
    /// </summary>
    internal static string PressTimingText()
    {
        if (_subject is not { } craft || craft.Orbit is not { IsBound: true } orbit) return "";
        var state = VehicleAutopilotState.For(craft);
        IParentBody body = craft.Parent;
        if (LandSite.NonePicked(state.SiteLatDeg, state.SiteLonDeg, body.Id))
            return PageText.NoSiteAnswer("FLIES", state.SiteLatDeg, state.SiteLonDeg);
        var (km, seconds) = ClosestPass(orbit, body, state.SiteLatDeg, state.SiteLonDeg);
        return double.IsFinite(seconds) ? PageText.PassClosest(km, seconds) : "";
    }

    /// <summary>
    /// The picture: the craft's path about the body, the site marked on it, the way as its head and
    /// the distance to the site as its big number. With <paramref name="statusRow"/>, the read of the
    /// descent under it.
    /// </summary>
    internal static void DrawLandPicture(Vehicle vehicle, float height, LandWay way, bool statusRow)
    {
        bool landed = vehicle.Situation != VehicleSituation.Flying;
        Orbit? orbit = vehicle.Orbit;
        if (Picture.Shows("AfcLandPic", !landed && orbit is not null))
        {
            var state = VehicleAutopilotState.For(vehicle);
            IParentBody body = vehicle.Parent;
            bool site = !LandSite.NonePicked(state.SiteLatDeg, state.SiteLonDeg, body.Id);
            var frame = LandingGuidanceController.FrameAt(body, state.SiteLatDeg, state.SiteLonDeg);
            _landTracks.Clear();
            _landTracks.Add(new OrbitSketch.Track(orbit!, Palette.Flown.A(0.7f), 1.5f));
            string big = site ? Fmt.Distance(SurfaceDistanceM(vehicle, state.SiteLatDeg, state.SiteLonDeg)) : PageText.NoSiteToDraw;
            using var picture = Picture.Open(height);
            OrbitSketch.Draw(in picture.Frame, orbit!, orbit!, _landTracks, site ? frame.Origin : null, big, null,
                LandWays.Label(way), _landLegend, PageText.SiteTick, orbit!.Periapsis < body.MeanRadius);
        }
        else
        {
            Picture.EmptyState(landed ? "ON GROUND" : PageText.NoOrbit);
        }

        if (!statusRow) return;
        LandRead read = ReadLandForm(vehicle, way);
        if (way == LandWay.Hover)
        {
            var d = read.Descent;
            string verdict = d.Known ? PageText.HoverVerdict(d.TwrAtCraftMin, d.TwrMax) : PageText.NoThrustToJudge;
            DrawVerdict(new LandVerdict(verdict, d.Known && !PageText.HoverThrustFails(d.TwrAtCraftMin, d.TwrMax)
                ? Severity.Info : Severity.Warning));
            return;
        }
        DrawVerdict(LandVerdict.ForDescent(ShownSolver(vehicle), read.Descent, read.Flying));
    }

    /// <summary>
    /// The live rows while the craft flies: its height over the ground, when it lands, how far the site
    /// is; on HOVER while the hover flies, its aim and the nudge buttons.
    /// </summary>
    internal static void DrawLandLive(Vehicle vehicle, float width, LandWay way)
    {
        ConsoleUi.Readout(PageText.HeightAboveGround, Fmt.Distance(Math.Max(0, GroundHeightM(vehicle))));
        double impact = ImpactSeconds(vehicle, true);
        if (double.IsFinite(impact))
            ConsoleUi.Readout(PageText.ImpactWord, ConsoleUi.FitEllipsis("T-" + Fmt.Time(impact), width));

        var state = VehicleAutopilotState.For(vehicle);
        if (way != LandWay.Hover && !LandSite.NonePicked(state.SiteLatDeg, state.SiteLonDeg, vehicle.Parent.Id))
            ConsoleUi.Readout(PageText.SiteTick, Fmt.Distance(SurfaceDistanceM(vehicle, state.SiteLatDeg, state.SiteLonDeg)));

        if (way != LandWay.Hover || LandingGuidanceController.FlightOf(vehicle) is not { Phase: LandingGuidanceController.Phase.Hover } hover)
            return;
        double3 aim = hover.HoverAim;
        ConsoleUi.Readout("AIM", string.Create(Fmt.Inv, $"E {aim.X:F1}  N {aim.Y:F1}  UP {aim.Z:F1} m/s"));
        Nudge(vehicle, "N", PageText.NudgeNorth, 0, 1, 0);
        Nudge(vehicle, "S", PageText.NudgeSouth, 0, -1, 0);
        Nudge(vehicle, "E", PageText.NudgeEast, 1, 0, 0);
        Nudge(vehicle, "W", PageText.NudgeWest, -1, 0, 0);
        Nudge(vehicle, "UP", PageText.NudgeUp, 0, 0, 1);
        Nudge(vehicle, "DOWN", PageText.NudgeDown, 0, 0, -1);
        ConsoleUi.MutedWrapped(PageText.NumpadHint);
    }

    /// <summary>
    /// The PLAN fold of the flying page, named by what the page reads (the site, or its lock). True
    /// while it is open.
    /// </summary>
    internal static bool DrawLandPlanRow(LandWay way, in CraftActivity activity)
    {
        double lat = double.NaN, lon = double.NaN;
        if (_subject is { } craft && VehicleAutopilotState.TryGet(craft, out var state))
            (lat, lon) = (state.SiteLatDeg, state.SiteLonDeg);
        string label = FlightView.PlanLabel(FlightView.LandReads(way, activity.DeorbitChainLive, lat, lon));
        return ConsoleUi.Fold(label, FlightView.PlanFoldId, false, PageText.PlanTip);
    }

    /// <summary>The line inside the PLAN fold: what a change to the form does now.</summary>
    internal static void DrawLandPlanLine(LandWay way)
    {
        if (_subject is not { } craft) return;
        CraftActivity a = ReadMode(craft).Activity;
        if (a.DeorbitChainLive)
            ConsoleUi.WarningWrapped(PageText.SiteLockedByDeorbit);
        else if (way != LandWay.Hover)
            ConsoleUi.MutedWrapped(FlightView.ReadsNewSite(way, in a, false)
                ? "A NEW SITE APPLIES NOW." : "A NEW SITE APPLIES AT THE NEXT START.");
    }

    /// <summary>The input rows of the form: the site rows, and with <paramref name="withConfig"/> the method table.</summary>
    internal static void DrawLandInputRows(Vehicle vehicle, LandWay way, in SituationFacts situation, in LandRead read,
        bool withConfig)
    {
        DrawLandSiteRows(vehicle, way, in situation, wide: false);
        if (withConfig) DrawLandMethodRows(vehicle, way, in situation, in read);
    }

    /// <summary>
    /// The page rows of the way: with <paramref name="withConfig"/> the method table first; then the
    /// chain of steps the way flies from here, and the way's settings (its expert values in a fold,
    /// open with <paramref name="foldsOpen"/>).
    /// </summary>
    internal static void DrawLandPage(Vehicle vehicle, float width, LandWay way, bool foldsOpen, in LandRead read,
        bool withConfig)
    {
        SituationFacts situation = ConsoleFrame.ReadFacts(vehicle);
        if (withConfig) DrawLandMethodRows(vehicle, way, in situation, in read);

        var state = VehicleAutopilotState.For(vehicle);
        LandSolver solver = ShownSolver(vehicle);
        ChainStep[] steps = LandChain.For(way, solver, situation.Where, situation.HasAir, state.LandFlip,
            read.Descent.Known, BelowBrakingStart(vehicle), LandSolvers.HoverFlies(read.Descent));
        if (LandChain.Shows(steps))
        {
            string chain = string.Join(" > ", steps.Select(s => s.Stock ? s.Text + " (STOCK)" : s.Text));
            bool warn = steps.Any(s => s.Danger || s.Warn);
            ConsoleUi.Readout("STEPS", ConsoleUi.FitEllipsis(chain, width),
                warn ? ConsoleUi.WarnInk : ConsoleStyle.TextMuted);
        }

        bool locked = ReadMode(vehicle).Activity.DeorbitChainLive;
        if (locked) ConsoleUi.MutedWrapped(PageText.DeorbitLockedSetting);
        using (new ImGuiDisabledScope(locked))
        {
            var (player, playerBools, fold, expert, expertBools) = WaySettings(way, solver);
            foreach (SettingSpec spec in player) DrawSettingRow(state, in spec);
            foreach (BoolSpec spec in playerBools) DrawSwitchRow(state, in spec);
            if (expert.Length + expertBools.Length > 0 && ConsoleUi.Fold(fold, "AfcLandFold" + fold, foldsOpen))
            {
                foreach (SettingSpec spec in expert) DrawSettingRow(state, in spec);
                foreach (BoolSpec spec in expertBools) DrawSwitchRow(state, in spec);
            }
        }
    }

    /// <summary>
    /// The site rows (none on HOVER): the site or its absence, LAND AT (the sites on this body,
    /// nearest first), with <paramref name="wide"/> its latitude and longitude, and PICK SITE unless
    /// the footer leads with it. Locked while a deorbit flies.
    /// </summary>
    internal static void DrawLandSiteRows(Vehicle vehicle, LandWay way, in SituationFacts situation, bool wide)
    {
        if (way == LandWay.Hover) return;
        var state = VehicleAutopilotState.For(vehicle);
        IParentBody body = vehicle.Parent;
        bool none = LandSite.NonePicked(state.SiteLatDeg, state.SiteLonDeg, body.Id);
        if (none)
            ConsoleUi.MutedNote(PageText.SiteNonePicked(body.Id.ToUpperInvariant()), PageText.SiteDefaultTip);
        else
            ConsoleUi.Readout(PageText.SiteTick, Fmt.LatLon(state.SiteLatDeg, state.SiteLonDeg));

        bool locked = ReadMode(vehicle).Activity.DeorbitChainLive;
        if (locked)
        {
            ConsoleUi.WarningWrapped(PageText.SiteLockedByDeorbit);
            return;
        }

        _siteChoices.Clear();
        _siteChoices.AddRange(LandingSiteRegistry.On(body)
            .OrderBy(s => SurfaceDistanceM(vehicle, s.LatDeg, s.LonDeg)));
        if (_siteChoices.Count > 0)
        {
            LandingSite? holding = LandingSiteRegistry.Holding(body, state.SiteLatDeg, state.SiteLonDeg);
            _siteOptions.Clear();
            _siteOptions.Add(none ? PageText.SiteListChoose : holding?.Name ?? PageText.SiteListPickedPoint);
            foreach (LandingSite s in _siteChoices)
                _siteOptions.Add(PageText.SiteChoice(s.Name, SurfaceDistanceM(vehicle, s.LatDeg, s.LonDeg), "", null));
            int picked = ConsoleUi.ComboRow(PageText.LandAt, "##AfcLandAt", 0, _siteOptions);
            if (picked > 0)
            {
                LandingSite s = _siteChoices[picked - 1];
                SetLandSiteFromTargets(vehicle, body, s.LatDeg, s.LonDeg);
            }
        }

        if (wide)
        {
            DrawSettingRow(state, in GuidanceSettingSpecs.SiteLatDeg);
            DrawSettingRow(state, in GuidanceSettingSpecs.SiteLonDeg);
        }

        if (!_footerPicksSite
            && ConsoleUi.ButtonRow(PageText.SiteTick, PickSiteArmed ? PageText.PickArmed : PageText.PickSite,
                "AfcLandPickSite", PickSiteArmed ? PageText.PickArmedTip : PageText.PickSiteTip))
            TogglePickSite();
        if (PickSiteArmed) ConsoleUi.MutedWrapped(PageText.PickSiteCue);
    }

    /// <summary>
    /// The method table of the way (none on HOVER): one row per landing method the way offers (RETRO
    /// BURN first where the glide applies, G-FOLD only without air), the craft's method chosen, each
    /// row's note and marks; a click picks a method that is not held. Under it the held line of the
    /// chosen method and the notes on the descent.
    /// </summary>
    internal static void DrawLandMethodRows(Vehicle vehicle, LandWay way, in SituationFacts situation, in LandRead read)
    {
        if (way == LandWay.Hover) return;
        CraftActivity a = ReadMode(vehicle).Activity;
        var state = VehicleAutopilotState.For(vehicle);
        bool hasAir = situation.HasAir;
        bool gfoldFlies = !hasAir;
        bool entryFirst = LandSolvers.EntryApplies(hasAir, situation.Where, situation.Thrust, situation.ImpactS);
        LandSolver shown = ShownSolver(vehicle);
        LandSolver[] rows = LandSolvers.RowsOf(way, gfoldFlies, entryFirst);
        string[] held = LandSolvers.Held(way, a.DeorbitChainLive, a.LandingMachineLive, hasAir, entryFirst);
        var facts = new LandNowFacts(way, shown, hasAir, a.DeorbitChainLive, a.LandingMachineLive, read.Descent,
            situation.Body);
        bool hoverFlies = LandSolvers.HoverFlies(read.Descent);
        bool handToTouchdown = PickOf(vehicle).UseTouchdown;

        var cells = new string[rows.Length][];
        var cards = new string[rows.Length];
        _methodMarks.Clear();
        int selected = -1;
        for (int i = 0; i < rows.Length; i++)
        {
            LandSolver solver = rows[i];
            bool chosen = solver == shown;
            if (chosen) selected = i;
            RowNote note = LandSolvers.NoteOf(solver, in facts);
            string heldLine = held[(int)solver];
            cells[i] = LandSolvers.TableRow(solver, state.GfoldHoverHandoffAltM, hoverFlies, hasAir, note.Text);
            cards[i] = LandSolvers.Card(solver, state.GfoldHoverHandoffAltM, handToTouchdown, state.ThreeDofSixDofTimeS,
                hoverFlies, hasAir, read.Descent.Known);
            LandSolvers.MarksOf(solver, i, chosen, in note, hasAir, _methodMarks);
            _methodMarks.Add(LandSolvers.MethodMark(i, LandSolvers.RowIsDim(solver, hasAir, false),
                heldLine.Length > 0 && !chosen));
        }

        int clicked = ConsoleUi.ChoiceTable("AfcLandMethod", LandSolvers.TableHeads, cells, selected, cards,
            PageText.SolverTip, CollectionsMarshal.AsSpan(_methodMarks));
        if (clicked >= 0 && clicked != selected && held[(int)rows[clicked]].Length == 0)
            PickLandSolver(vehicle, rows[clicked]);

        string line = selected >= 0 ? held[(int)rows[selected]] : "";
        if (line.Length == 0) line = LandSolvers.HeldLine(in facts);
        if (line.Length > 0) ConsoleUi.MutedWrapped(line);
        foreach (LandVerdict verdict in LandVerdict.Notes(shown, read.Descent, read.Flying))
            DrawVerdict(verdict);
    }

    // The descent facts of the craft at its site (HOVER and LAND NOW: over the ground under it).
    private static DescentFacts ReadDescent(Vehicle vehicle, LandWay way, bool flying)
    {
        var state = VehicleAutopilotState.For(vehicle);
        IParentBody body = vehicle.Parent;
        var perf = vehicle.FlightComputer.ActiveEnginePerformanceMax;
        double g = body.Mu / (body.MeanRadius * body.MeanRadius);
        double weight = vehicle.TotalMass * g;
        double thrust = perf.Thrust;
        double craftFloor = perf.MinThrottle;
        double floor = state.SixDofFloorAuto ? craftFloor : state.SixDofThrottleFloor;
        double twr = weight > 0 ? thrust / weight : 0;
        // The tilt that holds the height at the floor's thrust: its vertical share equals the weight.
        double floorThrust = floor * thrust;
        double needTilt = floorThrust > weight ? Math.Acos(weight / floorThrust) * 180 / Math.PI : 0;

        double sink = double.NaN, height = double.NaN;
        if (flying)
        {
            double3 r = vehicle.PositionCci;
            sink = -double3.Dot(vehicle.VelocityCci, double3.NormalizeOrZero(r));
            if (way is LandWay.Hover or LandWay.FromHere)
                height = GroundHeightM(vehicle);
            else
                height = r.Length() - body.MeanRadius
                         - LandingGuidanceController.FrameAt(body, state.SiteLatDeg, state.SiteLonDeg).Height;
        }
        bool airless = body.GetPhysicalAtmosphere() is null;
        return new DescentFacts(thrust > 0, thrust, thrust, weight, g, airless ? 0 : double.NaN, floor, craftFloor,
            floor * twr, craftFloor * twr, needTilt, state.SixDofTiltDeg,
            flying ? Math.Max(0, sink) : 0, flying ? Math.Max(0, height) : 0,
            SinkMs: sink, HeightM: height);
    }

    // The way's settings: the player's rows, and the fold with the expert ones.
    private static (SettingSpec[] Player, BoolSpec[] PlayerBools, string Fold, SettingSpec[] Expert, BoolSpec[] ExpertBools)
        WaySettings(LandWay way, LandSolver solver) => way switch
    {
        LandWay.FromOrbit => (GuidanceSettingSpecs.LandLegs, GuidanceSettingSpecs.LandLegsBools, FoldNames.Deorbit,
            GuidanceSettingSpecs.LandFromOrbitExpert, GuidanceSettingSpecs.LandFromOrbitExpertBools),
        LandWay.Boostback => (GuidanceSettingSpecs.LandHandOvers, GuidanceSettingSpecs.LandLegsBools, FoldNames.Burn,
            GuidanceSettingSpecs.LandBoostbackExpert, Array.Empty<BoolSpec>()),
        LandWay.Entry => (_entryRows, GuidanceSettingSpecs.LandLegsBools, FoldNames.EntryAim,
            GuidanceSettingSpecs.LandOrbitalEntryExpert, GuidanceSettingSpecs.LandOrbitalEntryExpertBools),
        LandWay.Glide => (GuidanceSettingSpecs.LandHandOvers, GuidanceSettingSpecs.LandLegsBools, FoldNames.Glide,
            GuidanceSettingSpecs.LandEntryExpert, GuidanceSettingSpecs.LandEntryExpertBools),
        LandWay.FromHere => solver switch
        {
            LandSolver.Entry => (GuidanceSettingSpecs.LandHandOvers, GuidanceSettingSpecs.LandLegsBools, FoldNames.Glide,
                GuidanceSettingSpecs.LandEntryExpert, GuidanceSettingSpecs.LandEntryExpertBools),
            LandSolver.Touchdown => (GuidanceSettingSpecs.LandLegs, GuidanceSettingSpecs.LandLegsBools, FoldNames.BurnLimit,
                GuidanceSettingSpecs.LandTouchdownExpert, Array.Empty<BoolSpec>()),
            _ => (GuidanceSettingSpecs.LandGfoldPlayer, GuidanceSettingSpecs.LandLegsBools, FoldNames.BurnLimit,
                GuidanceSettingSpecs.LandGfoldExpert, Array.Empty<BoolSpec>()),
        },
        _ => (Array.Empty<SettingSpec>(), Array.Empty<BoolSpec>(), FoldNames.HoverLimits,
            GuidanceSettingSpecs.HoverExpert, Array.Empty<BoolSpec>()),
    };

    // One line of the descent's read, in its severity's ink.
    private static void DrawVerdict(in LandVerdict verdict)
    {
        if (verdict.Text.Length == 0) return;
        if (verdict.Severity == Severity.Error) ConsoleUi.DangerWrapped(verdict.Text);
        else if (verdict.Severity == Severity.Warning && !verdict.Soft) ConsoleUi.WarningWrapped(verdict.Text);
        else ConsoleUi.MutedWrapped(verdict.Text);
    }

    // One hover nudge button: a press moves the aim one NUDGE STEP.
    private static void Nudge(Vehicle vehicle, string verb, string tip, int east, int north, int up)
    {
        if (ConsoleUi.ButtonRow("NUDGE", verb, "AfcHoverNudge" + verb, tip))
            LandingGuidanceController.Nudge(vehicle, east, north, up);
    }

    // The distance over the surface from the point under the craft to a latitude and longitude (m).
    private static double SurfaceDistanceM(Vehicle vehicle, double latDeg, double lonDeg)
    {
        var (craftLat, craftLon) = CraftLatLon(vehicle);
        return LandingSiteRules.DistanceM(craftLat, craftLon, latDeg, lonDeg, vehicle.Parent.MeanRadius);
    }

    // The craft's closest pass to the site over its next three revolutions: the distance over the
    // ground (km) and the time to it (s); the body turns under the path.
    private static (double Km, double Seconds) ClosestPass(Orbit orbit, IParentBody body, double latDeg, double lonDeg)
    {
        const int Revolutions = 3, StepsPerRevolution = 360;
        double now = Universe.GetElapsedSeconds();
        double span = Revolutions * orbit.Period, step = orbit.Period / StepsPerRevolution;
        double spin = body.GetAngularVelocity();
        doubleQuat cci2ccf = body.GetCci2Ccf();
        double best = double.PositiveInfinity, bestT = double.NaN;
        for (double t = 0; t <= span; t += step)
        {
            double3 r = orbit.GetStateVectorsAt(new UniverseTime(now + t)).PositionCci;
            // The ground under the point t from now: the body has turned by spin t about its pole.
            var (sin, cos) = Math.SinCos(-spin * t);
            var turned = new double3(r.X * cos - r.Y * sin, r.X * sin + r.Y * cos, r.Z);
            double3 lla = body.GetLlaFromCcf(turned.Transform(cci2ccf));
            double distance = LandingSiteRules.DistanceM(lla.X, lla.Y, latDeg, lonDeg, body.MeanRadius);
            if (distance < best) (best, bestT) = (distance, t);
        }
        return (best / 1000, bestT);
    }
}
