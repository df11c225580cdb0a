/*
 * Sweeps the game's aero model of a vehicle into coefficient tables. Sweep builds the model of the
 * parts, then for every Mach, angle of attack and sideslip of the grid reads the body force and
 * moment (about the centre of mass at the sweep) and divides them by q S and q S L into
 * coefficients. Each control surface is posed at each of its tabulated deflections and its
 * increment over neutral is tabled the same way, in the primary frame and nose forward. Newtonian
 * impact flow does not depend on Mach, so the tables only repeat over the Mach grid; the grid is
 * kept so the lookups clamp and fit as for a measured table. A Job runs a sweep off the stepping
 * thread; BellySweep reads a belly-first sweep into the drag, lift and pitching-moment rows the
 * entry's trim is solved from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AdvancedFlightComputer.Features.AeroControl;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.Numerics;
using KSA;
using KSA.Aero;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The vehicle's aero model swept into body-axis coefficient tables.</summary>
internal static class KsaAeroSweep
{
    /// <summary>The sweep's angle range either way, for the angle of attack and the sideslip (deg).</summary>
    internal const double BodyAngleMaxDeg = 80.0;

    private static readonly double[] MachGrid = { 0.3, 1.5, 5.0 };
    private static readonly double[] AlphaGridDeg = Grid(BodyAngleMaxDeg, 10.0);
    private static readonly double[] BetaGridDeg = Grid(BodyAngleMaxDeg, 20.0);
    private const int DeflectionSamples = 5;

    /// <summary>Which frame a table's angles are measured in.</summary>
    internal enum TableSet
    {
        /// <summary>The frame the sweep was asked for (nose first, tail first or belly).</summary>
        Primary,
        /// <summary>Nose first, whatever the primary frame.</summary>
        NoseForward,
    }

    /// <summary>One control surface's increments over neutral, one table per tabulated deflection.</summary>
    internal sealed class SurfaceTable
    {
        internal Part Part = null!;
        internal double[] DeflectionDeg = Array.Empty<double>();
        internal BodyAeroTable[] PrimaryForce = Array.Empty<BodyAeroTable>(), PrimaryMoment = Array.Empty<BodyAeroTable>();
        internal BodyAeroTable[] NoseForce = Array.Empty<BodyAeroTable>(), NoseMoment = Array.Empty<BodyAeroTable>();

        internal BodyAeroTable[] ForceTables(TableSet set) => set == TableSet.NoseForward ? NoseForce : PrimaryForce;
        internal BodyAeroTable[] MomentTables(TableSet set) => set == TableSet.NoseForward ? NoseMoment : PrimaryMoment;
    }

    /// <summary>A finished sweep.</summary>
    internal sealed class Result
    {
        internal AtmosphereModel Atmosphere = null!;
        internal double ReferenceArea;
        internal double ReferenceLength;
        /// <summary>The point the moments are taken about: the centre of mass at the sweep (assembly frame).</summary>
        internal double3 ReferencePointAsmb;
        internal BodyAeroFrame Frame;
        /// <summary>The body's force and moment coefficients, primary frame, all surfaces at neutral.</summary>
        internal BodyAeroTable BodyForce = null!;
        internal BodyAeroTable BodyMoment = null!;
        internal List<SurfaceTable> Surfaces = new();
        /// <summary>The body's force table when the sweep was taken belly first; null for a sweep along the centreline.</summary>
        internal BodyAeroTable? BellyBodyAero => Frame.AlongX ? null : BodyForce;
    }

    /// <summary>
    /// A sweep run off the stepping thread: the list of parts, the atmosphere, the centre of mass
    /// and the surfaces' posers are taken from the vehicle when the job is made; the aero model of
    /// those parts is built and swept into tables on the thread pool. TryTake hands the finished
    /// sweep over.
    /// </summary>
    internal sealed class Job
    {
        private readonly Task<Result> _task;

        internal Job(Vehicle vehicle, BodyAeroFrame frame)
        {
            List<ControlSurface> surfaces = new();
            ControlSurfaces.Collect(vehicle, surfaces);
            float3 com = vehicle.CenterOfMassAsmbF;
            List<Part> parts = vehicle.Parts.Parts.ToList();
            AtmosphereModel atmosphere = AtmosphereOf(vehicle.Parent);
            var posers = surfaces.Select(s => (s.Part, s.MinDeg, s.MaxDeg, ControlSurfaces.Poser(vehicle, s))).ToList();
            double3 about = new double3(com.X, com.Y, com.Z);
            Frame = frame;
            _task = Task.Run(() => Sweep(parts, atmosphere, about, frame, posers));
        }

        /// <summary>The frame the job sweeps in.</summary>
        internal BodyAeroFrame Frame { get; }

        /// <summary>Whether the sweep has ended, finished or failed.</summary>
        internal bool Done => _task.IsCompleted;

        /// <summary>
        /// The finished sweep, or the reason it failed. False while it runs.
        /// </summary>
        internal bool TryTake(out Result? result, out string error)
        {
            result = null;
            error = "";
            if (!_task.IsCompleted) return false;
            if (_task.IsCompletedSuccessfully) result = _task.Result;
            else error = _task.Exception?.GetBaseException().Message ?? "the sweep was cancelled";
            return true;
        }
    }

    /// <summary>
    /// A belly-first sweep read at zero sideslip over the angle of attack from nose first: the
    /// pitching moment about the span axis and the drag and lift coefficients, one row a Mach of
    /// the table's grid. These are the rows the entry's trim is solved from (EntryTrim.Solve).
    /// </summary>
    internal sealed class BellySweep
    {
        internal double[] Mach = Array.Empty<double>();
        internal double[] AlphaDeg = Array.Empty<double>();
        internal double[,] Cm = new double[0, 0], Cd = new double[0, 0], Cl = new double[0, 0];

        /// <summary>
        /// The rows of <paramref name="result"/> from <paramref name="alphaMinDeg"/> to
        /// <paramref name="alphaMaxDeg"/> of angle of attack from nose first, every
        /// <paramref name="stepDeg"/>. The body moves along cos α · nose + sin α · belly; drag is
        /// against that motion, lift across it away from the belly.
        /// </summary>
        internal static BellySweep From(Result result, double3 bellyBody, double alphaMinDeg, double alphaMaxDeg, double stepDeg = 5.0)
        {
            double3 nose = double3.UnitX;
            double3 belly = double3.Normalize(bellyBody);
            double3 span = double3.Cross(belly, nose);
            double lo = Math.Min(alphaMinDeg, alphaMaxDeg), hi = Math.Max(alphaMinDeg, alphaMaxDeg);
            int na = Math.Max(2, (int)Math.Round((hi - lo) / stepDeg) + 1);
            double[] mach = result.BodyForce.MachGrid;
            var rows = new BellySweep
            {
                Mach = (double[])mach.Clone(),
                AlphaDeg = Enumerable.Range(0, na).Select(j => lo + (hi - lo) * j / (na - 1)).ToArray(),
                Cm = new double[mach.Length, na],
                Cd = new double[mach.Length, na],
                Cl = new double[mach.Length, na],
            };
            for (int i = 0; i < mach.Length; i++)
            {
                for (int j = 0; j < na; j++)
                {
                    double a = rows.AlphaDeg[j] * Math.PI / 180.0;
                    double3 dir = nose * Math.Cos(a) + belly * Math.Sin(a);
                    double3 liftDir = nose * Math.Sin(a) - belly * Math.Cos(a);
                    result.BodyForce.Angles(dir.X, dir.Y, dir.Z, out double ta, out double tb);
                    result.BodyForce.Coefficients(mach[i], ta, tb, out double fx, out double fy, out double fz);
                    result.BodyMoment.Coefficients(mach[i], ta, tb, out double mx, out double my, out double mz);
                    double3 f = new double3(fx, fy, fz), m = new double3(mx, my, mz);
                    rows.Cd[i, j] = -double3.Dot(f, dir);
                    rows.Cl[i, j] = double3.Dot(f, liftDir);
                    rows.Cm[i, j] = double3.Dot(m, span);
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// Sweeps the vehicle's parts in <paramref name="frame"/>; the control surfaces are those the
    /// registered providers list for the vehicle, posed by their providers.
    /// </summary>
    internal static Result Sweep(Vehicle vehicle, BodyAeroFrame frame)
    {
        List<ControlSurface> surfaces = new();
        ControlSurfaces.Collect(vehicle, surfaces);
        float3 com = vehicle.CenterOfMassAsmbF;
        return Sweep(vehicle.Parts.Parts, AtmosphereOf(vehicle.Parent), new double3(com.X, com.Y, com.Z), frame,
            surfaces.Select(s => (s.Part, s.MinDeg, s.MaxDeg, ControlSurfaces.Poser(vehicle, s))).ToList());
    }

    /// <summary>Sweeps <paramref name="parts"/> about <paramref name="aboutAsmb"/>, posing each listed surface through its poser.</summary>
    internal static Result Sweep(IReadOnlyList<Part> parts, AtmosphereModel atmosphere, double3 aboutAsmb, BodyAeroFrame frame,
        IReadOnlyList<(Part Part, double MinDeg, double MaxDeg, Func<Aerodynamics, Action<double>>? Poser)> surfaces)
    {
        Aerodynamics model = new Aerodynamics(parts);
        var panels = model.Panels.ToList();
        double frontal = panels.Where(p => Math.Abs(p.Normal.X) > 0.5).Sum(p => p.Area);
        double area = frontal > 0 ? frontal : Math.Max(panels.Sum(p => p.Area), 1.0);
        double length = panels.Count > 1 ? panels.Max(p => p.Centre.X) - panels.Min(p => p.Centre.X) : 0.0;
        Result result = new Result
        {
            Atmosphere = atmosphere,
            ReferenceArea = area,
            ReferenceLength = length > 0 ? length : 1.0,
            ReferencePointAsmb = aboutAsmb,
            Frame = frame,
        };
        (result.BodyForce, result.BodyMoment) = Tables(model, null, result, frame);
        foreach (var (part, minDeg, maxDeg, poser) in surfaces)
        {
            Action<double>? pose = poser?.Invoke(model);
            if (pose is null || !(maxDeg > minDeg)) continue;
            SurfaceTable table = new SurfaceTable { Part = part, DeflectionDeg = new double[DeflectionSamples] };
            table.PrimaryForce = new BodyAeroTable[DeflectionSamples];
            table.PrimaryMoment = new BodyAeroTable[DeflectionSamples];
            table.NoseForce = new BodyAeroTable[DeflectionSamples];
            table.NoseMoment = new BodyAeroTable[DeflectionSamples];
            for (int i = 0; i < DeflectionSamples; i++)
            {
                double deg = minDeg + (maxDeg - minDeg) * i / (DeflectionSamples - 1);
                table.DeflectionDeg[i] = deg;
                (table.PrimaryForce[i], table.PrimaryMoment[i]) = Tables(model, (pose, deg), result, frame);
                (table.NoseForce[i], table.NoseMoment[i]) = Tables(model, (pose, deg), result, BodyAeroFrame.NoseFirst);
            }
            pose(0.0);
            result.Surfaces.Add(table);
        }
        return result;
    }

    /// <summary>The force and moment coefficients of one table at a reference density of 1 kg/m³.</summary>
    internal static void Coefficients(Aerodynamics model, Result scale, BodyAeroFrame frame, double alphaRad, double betaRad,
        out double3 force, out double3 moment)
    {
        (double x, double y, double z) = BodyAeroTable.AirDirection(alphaRad, betaRad, frame);
        // The table's direction is the way the body moves through the air; the air moves the other way past it.
        const double speed = 1.0, density = 2.0;
        model.Forces(new double3(-x, -y, -z) * speed, density, scale.ReferencePointAsmb, out double3 f, out double3 m);
        // q = 1/2 · 2 · 1² = 1 Pa.
        force = f / scale.ReferenceArea;
        moment = m / (scale.ReferenceArea * scale.ReferenceLength);
    }

    // The angles of attack from engine first the tilted tables are read at, a degree apart (a panel's lift grows as the square of
    // the angle, which a table 10 deg apart overstated fourfold at 2.5 deg).
    private static readonly double[] TiltedDeg = [.. Enumerable.Range(0, 181).Select(k => (double)k)];

    /// <summary>
    /// GLIDE NOMINAL AOA's fall: the craft's drag and lift (N in air at 1 Pa) at each of TiltedDeg from engine first, from its aero
    /// model as its parts stand, the mean of the air tilted toward each of its four sides, the fall holding no roll. TiltedTables makes the tables.
    /// </summary>
    internal static (double[] Drag, double[] Lift) Tilted(IEnumerable<Part> parts)
    {
        double[] drag = new double[TiltedDeg.Length], lift = new double[TiltedDeg.Length];
        var aero = new Aerodynamics(parts);
        for (int k = 0; k < TiltedDeg.Length; k++)
            foreach (var side in new[] { double3.UnitY, -double3.UnitY, double3.UnitZ, -double3.UnitZ })
            {
                double a = TiltedDeg[k] * Math.PI / 180;
                double3 flow = double3.UnitX * Math.Cos(a) + side * Math.Sin(a);
                aero.Forces(flow, 2.0, double3.Zero, out double3 force, out _);
                drag[k] += double3.Dot(force, flow) / 4;
                lift[k] += (force - flow * double3.Dot(force, flow)).Length() / 4;
            }
        return (drag, lift);
    }

    /// <summary>
    /// The tilted drag and lift as coefficients on <paramref name="area"/> over the angle of attack, the drag the one of that area
    /// engine first and what the tilt adds to it.
    /// </summary>
    internal static (AeroTable Drag, AeroTable Lift) TiltedTables((double[] Drag, double[] Lift) tilted, double area, double liftAt = double.NaN, double atDeg = 0)
    {
        var (drag, lift) = tilted;
        // Given the lift the craft has at atDeg (N at 1 Pa, at the roll it holds), the lift at each angle is that share of the mean's.
        int below = (int)Math.Clamp(Math.Floor(atDeg), 0, TiltedDeg.Length - 2);
        double mean = lift[below] + (lift[below + 1] - lift[below]) * Math.Clamp(atDeg - below, 0, 1);
        if (double.IsFinite(liftAt) && mean > 0) lift = [.. lift.Select(l => l * liftAt / mean)];
        // Nothing on no area (a craft with no drag engine first falls through no air).
        AeroTable Table(double[] force, double at0) => new([0, 100], TiltedDeg, force.Concat(force).Select(f => at0 + (area > 0 ? f / area : 0)).ToArray());
        return (Table([.. drag.Select(d => d - drag[0])], 1), Table(lift, 0));
    }

    /// <summary>The standard atmosphere of a body from its surface pressure and scale height.</summary>
    internal static AtmosphereModel AtmosphereOf(Celestial body)
    {
        double g = body.Mu / (body.MeanRadius * body.MeanRadius);
        double pressure = body.SurfacePressure > 0 ? body.SurfacePressure : 101_325.0;
        return new ExponentialAtmosphere(pressure / (g * body.ScaleHeight), pressure, body.ScaleHeight);
    }

    private static (BodyAeroTable Force, BodyAeroTable Moment) Tables(Aerodynamics model,
        (Action<double> Pose, double Deg)? surface, Result scale, BodyAeroFrame frame)
    {
        int n = MachGrid.Length * AlphaGridDeg.Length * BetaGridDeg.Length;
        double[] force = new double[3 * n];
        double[] moment = new double[3 * n];
        int k = 0;
        for (int m = 0; m < MachGrid.Length; m++)
        {
            for (int a = 0; a < AlphaGridDeg.Length; a++)
            {
                for (int b = 0; b < BetaGridDeg.Length; b++, k++)
                {
                    double alpha = AlphaGridDeg[a] * Math.PI / 180.0, beta = BetaGridDeg[b] * Math.PI / 180.0;
                    double3 f, mo;
                    if (surface is { } s)
                    {
                        // The surface's increment: posed minus neutral.
                        s.Pose(s.Deg);
                        Coefficients(model, scale, frame, alpha, beta, out f, out mo);
                        s.Pose(0.0);
                        Coefficients(model, scale, frame, alpha, beta, out double3 f0, out double3 m0);
                        f -= f0;
                        mo -= m0;
                    }
                    else
                    {
                        Coefficients(model, scale, frame, alpha, beta, out f, out mo);
                    }
                    force[3 * k] = f.X; force[3 * k + 1] = f.Y; force[3 * k + 2] = f.Z;
                    moment[3 * k] = mo.X; moment[3 * k + 1] = mo.Y; moment[3 * k + 2] = mo.Z;
                }
            }
        }
        return (new BodyAeroTable(MachGrid, AlphaGridDeg, BetaGridDeg, force, frame),
            new BodyAeroTable(MachGrid, AlphaGridDeg, BetaGridDeg, moment, frame));
    }

    private static double[] Grid(double max, double step)
    {
        int count = (int)Math.Round(2 * max / step) + 1;
        return Enumerable.Range(0, count).Select(i => -max + i * step).ToArray();
    }
}
