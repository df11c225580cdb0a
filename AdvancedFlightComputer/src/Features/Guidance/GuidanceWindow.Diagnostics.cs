/*
 * The DIAG views of GuidanceWindow's TUNE slice, each drawn from what the mod keeps for the craft,
 * with the view's empty note while there is nothing yet. ASCENT: the solved climb (its solve
 * summary and figures) and the climb as flown; BOOSTBACK: the burn its last solve gave and the
 * predicted impact; AERO: the craft's aero model, swept off the stepping thread once the craft is
 * in the air (again when its parts change or the air turns to its other end); ATMOSPHERE: the air
 * measured at the craft against the body's air model; G-FOLD: the committed G-FOLD plan; LOG:
 * TOUCHDOWN's live values and the solves it took. A mode that flies one of these views registers
 * it as its own diagnostics (DiagnosticsOf), which DIAG shows while the mode is live.
 */
using System.Runtime.CompilerServices;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    // Solves of TOUCHDOWN's log shown, the latest last.
    private const int LogLinesShown = 8;

    // The angles of attack the AERO view tables its coefficients at (deg).
    private static readonly double[] AeroRowsDeg = [0, 20, 40, 60, 80];

    // The craft's aero sweep for the AERO view: the job, the parts it swept and whether nose first.
    private sealed record AeroSample(KsaAeroSweep.Job Job, int Parts, bool NoseFirst);

    private static readonly ConditionalWeakTable<Vehicle, AeroSample> AeroSamples = new();

    /// <summary>A mode's own diagnostics: the DIAG view it flies, under that view's label.</summary>
    internal static ModeDiagnostics DiagnosticsOf(GuidanceModeId id, TuneDiagnostics view)
        => new(id, DiagViewLabels[(int)view], (vehicle, _) => DrawDiagView(vehicle, view));

    // One view other than FLIGHT PLAN: its rows, or its empty note while it has none.
    private static void DrawDiagView(Vehicle vehicle, TuneDiagnostics view)
    {
        bool drawn = view switch
        {
            TuneDiagnostics.Ascent => DrawAscentDiag(vehicle),
            TuneDiagnostics.Boostback => DrawBoostbackDiag(vehicle),
            TuneDiagnostics.Aero => DrawAeroDiag(vehicle),
            TuneDiagnostics.Atmosphere => DrawAtmosphereDiag(vehicle),
            TuneDiagnostics.Gfold => DrawGfoldDiag(vehicle),
            _ => DrawTouchdownDiag(vehicle),
        };
        if (!drawn) ConsoleUi.MutedWrapped(PageText.DiagEmpty(view));
    }

    // The solved climb and the climb as flown; nothing before a plan or a climb.
    private static bool DrawAscentDiag(Vehicle vehicle)
    {
        AscentPlan? plan = AscentUpfgController.PlanOf(vehicle);
        AscentCommand? flown = AscentUpfgController.Last(vehicle) is { Phase: not null } c ? c : null;
        if (plan is null && flown is null) return false;
        if (plan is not null)
        {
            var s = plan.Solution;
            string message = plan.Usable ? "usable" : plan.Notes.FirstOrDefault() ?? "not usable";
            ConsoleUi.Readout("SOLVE", PageText.PlanSolve(message, s?.Iterations ?? 0, s?.Accepted ?? 0, plan.WallSeconds));
            if (s is { Nodes: > 0 })
            {
                ConsoleUi.Readout("BURN", PageText.PlanBurn(s.BurnTime.Sum()) + ", " + PageText.Stages(plan.StagesPlanned));
                ConsoleUi.Readout("FINAL MASS", Fmt.Mass(s.FinalMass));
                ConsoleUi.Readout("", PageText.PeakQ(plan.PeakQKpa) + ", " + PageText.QLimits(plan.QMaxKpa, plan.QAlphaMax));
            }
        }
        if (flown is { } f)
        {
            ConsoleUi.Readout("PHASE", f.Phase);
            ConsoleUi.Readout("ALTITUDE", Fmt.KmFine(f.AltitudeKm));
            ConsoleUi.Readout("SPEED", Fmt.Speed(f.SpeedMs));
            ConsoleUi.Readout("PITCH", Fmt.Deg(f.PitchDeg));
            ConsoleUi.Readout("THROTTLE", Fmt.Percent(f.Throttle));
        }
        if (LastFlownAscent is { } last && last.Line(ConsoleFrame.ReadFacts(vehicle)) is { Length: > 0 } line)
            ConsoleUi.Readout("", line);
        return true;
    }

    // The burn the boostback's last solve gave, and where the craft comes down with no further burn.
    private static bool DrawBoostbackDiag(Vehicle vehicle)
    {
        if (BoostbackController.Last(vehicle) is not { } c) return false;
        ConsoleUi.Readout("PHASE", c.Phase ?? "");
        if (BoostbackController.BurnOf(vehicle) is { } burn)
        {
            var p = burn.Parameters;
            ConsoleUi.Readout("BURN", PageText.PlanBurn(p.Duration) + ", " + Fmt.Kg(burn.PropellantKg));
            ConsoleUi.Readout("POINTING", string.Create(Fmt.Inv, $"PITCH {p.PitchDeg:F1}, YAW {p.YawDeg:F1} deg"));
            ConsoleUi.Readout("SOLVE", string.Create(Fmt.Inv, $"{burn.Shots} SHOTS, MISSES BY {Fmt.Distance(burn.MissM)}"));
        }
        ConsoleUi.Readout("", ImpactMarks.Of(c.MissM / 1000, false, false).Word);
        if (ImpactSeconds(vehicle, false) is var impact && double.IsFinite(impact))
            ConsoleUi.Readout("", PageText.ImpactCard(impact));
        return true;
    }

    // The air's velocity past the craft (the craft's through the air) in the craft's axes.
    private static double3 AirVelocityBody(Vehicle vehicle)
    {
        double3 air = vehicle.VelocityCci - double3.Cross(((IParentBody)vehicle.Parent).GetAngularVelocityCci(), vehicle.PositionCci);
        return Double3Ex.Transform(air, doubleQuat.Inverse(KsaFrameBridge.BodyToCci(vehicle)));
    }

    // The craft's aero model, swept in the air around it; nothing out of the air or while the sweep runs.
    private static bool DrawAeroDiag(Vehicle vehicle)
    {
        if (!(vehicle.AmbientPressure > 0)) return false;
        double3 air = AirVelocityBody(vehicle);
        double speed = air.Length();
        bool noseFirst = AeroSamples.TryGetValue(vehicle, out var sample) && speed < 1 ? sample.NoseFirst : air.X >= 0;
        int parts = vehicle.Parts.Parts.Count();
        if (sample is null || sample.Parts != parts || sample.NoseFirst != noseFirst)
            AeroSamples.AddOrUpdate(vehicle, sample = new AeroSample(
                new KsaAeroSweep.Job(vehicle, noseFirst ? BodyAeroFrame.NoseFirst : BodyAeroFrame.TailFirst), parts, noseFirst));
        if (!sample.Job.TryTake(out var aero, out string error)) return false;
        if (aero is null)
        {
            ConsoleUi.WarningWrapped(error.ToUpperInvariant());
            return true;
        }
        double altitude = vehicle.PositionCci.Length() - vehicle.Parent.MeanRadius;
        double mach = aero.Atmosphere.Mach(speed, altitude);
        ConsoleUi.Readout("MODEL", (noseFirst ? "NOSE FIRST" : "TAIL FIRST")
            + string.Create(Fmt.Inv, $", {aero.ReferenceArea:F1} m², {Fmt.Meters(aero.ReferenceLength)}, {aero.Surfaces.Count} SURFACES"));
        if (speed >= 1)
        {
            aero.BodyForce.Angles(air.X / speed, air.Y / speed, air.Z / speed, out double alpha, out double beta);
            ConsoleUi.Readout("NOW", string.Create(Fmt.Inv, $"MACH {mach:F2}, AOA {alpha * 180 / Math.PI:F1}, SIDESLIP {beta * 180 / Math.PI:F1} deg"));
            ConsoleUi.Readout("", AeroCoefficients(aero, mach, alpha, beta));
        }
        foreach (double deg in AeroRowsDeg)
            ConsoleUi.Readout(string.Create(Fmt.Inv, $"AOA {deg:F0} deg"), AeroCoefficients(aero, mach, deg * Math.PI / 180, 0));
        return true;
    }

    // The drag, lift and moment coefficients of the swept model at a Mach number and the table's angles.
    private static string AeroCoefficients(KsaAeroSweep.Result aero, double mach, double alpha, double beta)
    {
        var (ux, uy, uz) = BodyAeroTable.AirDirection(alpha, beta, aero.Frame);
        var u = new double3(ux, uy, uz);
        aero.BodyForce.Coefficients(mach, alpha, beta, out double fx, out double fy, out double fz);
        aero.BodyMoment.Coefficients(mach, alpha, beta, out double mx, out double my, out double mz);
        var force = new double3(fx, fy, fz);
        double drag = -double3.Dot(force, u), lift = (force + drag * u).Length();
        // Rounded first, so that a zero the fit leaves a hair below reads 0.00, not -0.00.
        static double R(double v, int digits) => Math.Round(v, digits) + 0.0;
        return string.Create(Fmt.Inv, $"CD {R(drag, 2):F2}, CL {R(lift, 2):F2}, CM {R(mx, 3):F3} {R(my, 3):F3} {R(mz, 3):F3}");
    }

    // The air measured at the craft against the body's air model; nothing out of the air.
    private static bool DrawAtmosphereDiag(Vehicle vehicle)
    {
        double pressure = vehicle.AmbientPressure;
        if (!(pressure > 0)) return false;
        var model = KsaAeroSweep.AtmosphereOf(vehicle.Parent);
        double altitude = vehicle.PositionCci.Length() - vehicle.Parent.MeanRadius;
        double speed = AirVelocityBody(vehicle).Length();
        ConsoleUi.Readout("ALTITUDE", Fmt.KmFine(altitude / 1000));
        ConsoleUi.Readout("PRESSURE", Measured(pressure / 1000, model.Pressure(altitude) / 1000, "kPa", "F3"));
        if (speed < 1) return true;
        double q = vehicle.ComputeDynamicPressure();
        ConsoleUi.Readout("DENSITY", Measured(2 * q / (speed * speed), model.Density(altitude), "kg/m³", "F4"));
        ConsoleUi.Readout("DYNAMIC PRESSURE", Measured(q / 1000, model.DynamicPressure(altitude, speed) / 1000, "kPa", "F3"));
        ConsoleUi.Readout("MACH", Fmt.Fixed(model.Mach(speed, altitude), 2) + ", " + Fmt.Speed(speed));
        return true;
    }

    // A measured value, the model's and their ratio.
    private static string Measured(double measured, double model, string unit, string format)
        => string.Create(Fmt.Inv, $"{measured.ToString(format, Fmt.Inv)} {unit} MEASURED, {model.ToString(format, Fmt.Inv)} {unit} MODEL, x{measured / model:F2}");

    // The committed G-FOLD plan and how much of it is left, or why its solve gave none; nothing before its solve.
    private static bool DrawGfoldDiag(Vehicle vehicle)
    {
        if (LandingGuidanceController.FlightOf(vehicle) is not { Mode: GuidanceModeId.GfoldHere } flight
            || flight.Plan is null && flight.Note.Length == 0) return false;
        if (flight.Plan is not { } plan)
        {
            ConsoleUi.WarningWrapped(flight.Note);
            return true;
        }
        double left = flight.PlanStart + plan.TimeOfFlight - Universe.GetElapsedSeconds();
        ConsoleUi.Readout("SOLVE", string.Create(Fmt.Inv, $"{plan.Status.ToString().ToUpperInvariant()}, {plan.Nodes} NODES, {plan.SolveMs:F0} ms"));
        ConsoleUi.Readout("FLIGHT", PageText.PlanBurn(plan.TimeOfFlight) + ", " + Fmt.Kg(plan.FuelUsed));
        // G-FOLD's axes are (up, east, north).
        double startSpeed = new double3(plan.Velocity[0], plan.Velocity[1], plan.Velocity[2]).Length();
        ConsoleUi.Readout("FROM", Fmt.Distance(plan.Position[0]) + " UP, " + Fmt.Distance(Math.Sqrt(
            plan.Position[1] * plan.Position[1] + plan.Position[2] * plan.Position[2])) + " OFF, " + Fmt.Speed(startSpeed));
        ConsoleUi.Readout("LEFT", PageText.PlanBurn(Math.Max(left, 0)));
        if (flight.Note.Length > 0) ConsoleUi.WarningWrapped(flight.Note);
        return true;
    }

    // TOUCHDOWN's live values and the solves it took; nothing before it flies.
    private static bool DrawTouchdownDiag(Vehicle vehicle)
    {
        if (SixDofTouchdownController.FlightOf(vehicle) is not { } f) return false;
        double3 r = f.Frame.ToEnu(vehicle.PositionCci), v = f.Frame.VectorToEnu(vehicle.VelocityCci);
        double now = Universe.GetElapsedSeconds();
        ConsoleUi.Readout("PHASE", f.Phase);
        ConsoleUi.Readout("HEIGHT", Fmt.Height(r.Z) + ", " + Fmt.Distance(Math.Sqrt(r.X * r.X + r.Y * r.Y)) + " OFF SITE");
        ConsoleUi.Readout("VELOCITY", string.Create(Fmt.Inv, $"{v.Z:F1} m/s UP, {Math.Sqrt(v.X * v.X + v.Y * v.Y):F1} m/s ACROSS"));
        ConsoleUi.Readout("THRUST", Fmt.Percent(f.Last.Throttle) + string.Create(Fmt.Inv, $", {f.Last.ThrustN / 1000:F1} kN"));
        if (f.Phase == "TOUCHDOWN" && f.Guidance.Plan is { } plan)
            ConsoleUi.Readout("PLAN", PageText.PlanBurn(Math.Max(plan.SolveTime + plan.Duration - now, 0)) + " LEFT OF " + PageText.PlanBurn(plan.Duration));
        if (f.Note.Length > 0) ConsoleUi.WarningWrapped(f.Note);
        if (f.Log.Count == 0 || !ConsoleUi.Fold(FoldNames.TelemetryLog, "AfcDiagLog", true)) return true;
        foreach (var (at, result) in f.Log.Skip(Math.Max(0, f.Log.Count - LogLinesShown)))
            ConsoleUi.Readout(string.Create(Fmt.Inv, $"T+{at:F1}"), result.Job.ToString().ToUpperInvariant() + ": "
                + (result.Produced?.Plan is { } p ? "PLAN " + PageText.PlanBurn(p.Duration) : result.Error ?? "NO PLAN"));
        return true;
    }
}
