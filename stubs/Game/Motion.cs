// Stand-in for the game: the loads on a flying vehicle and how it turns under them. Each part is a
// point mass (its dry mass and its tanks' propellant) at its position with the inertia of a solid
// ball about it of one square metre times its mass; the vehicle is a rigid body of those parts. A lit engine's rockets
// push through their nozzles (along the way each nozzle's exhaust leaves, at its place on the part)
// or, for a nozzle a gimbal swings, along the gimbal's commanded direction at its thrust point; an
// RCS block pushes for its commanded pulse time along its direction at its position; the air gives
// the force and moment of the flat-panel model (KSA.Aero.Aerodynamics) at the density of the
// isothermal atmosphere and the velocity relative to the air (the stand-in's bodies do not turn).
// Forces and torques are taken about the centre of mass, in the assembly frame.
using Brutal.Numerics;

namespace KSA;

public partial class Vehicle
{
    /// <summary>The longest substep the motion is integrated over while something acts beside gravity (s).</summary>
    private const double MaxSubstepS = 0.02;

    /// <summary>The density of the air around the vehicle (kg/m³): rho = p / (g H), g the surface's, as the
    /// air is isothermal; zero above the air.</summary>
    private double AirDensity()
    {
        double p = AmbientPressure;
        if (p <= 0) return 0;
        return p / (Parent.Mu / (Parent.MeanRadius * Parent.MeanRadius) * Parent.ScaleHeight);
    }

    /// <summary>A part's dry mass and the propellant of its tanks (kg).</summary>
    private double PartMass(Part part)
    {
        double mass = part.DryMass;
        foreach (Tank tank in part.Modules.Get<Tank>()) mass += Parts.PropellantOf(tank);
        return mass;
    }

    /// <summary>The inertia tensor about <paramref name="com"/> (assembly frame, kg m²), row-major.</summary>
    private double[] InertiaAbout(double3 com)
    {
        var inertia = new double[9];
        foreach (Part part in Parts.Parts)
        {
            double m = PartMass(part);
            double3 r = part.PositionVehicleAsmb - com;
            double[] c = [r.X, r.Y, r.Z];
            double own = m; // one square metre times its mass: a solid ball of 1.58 m radius
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    inertia[3 * i + j] += m * ((i == j ? r.LengthSquared() : 0) - c[i] * c[j]) + (i == j ? own : 0);
        }
        return inertia;
    }

    private static double3 Apply(double[] m, double3 v) => new(
        m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[3] * v.X + m[4] * v.Y + m[5] * v.Z, m[6] * v.X + m[7] * v.Y + m[8] * v.Z);

    /// <summary><paramref name="m"/>⁻¹ <paramref name="v"/> by Cramer's rule; zero for a singular <paramref name="m"/>.</summary>
    private static double3 Solve(double[] m, double3 v)
    {
        double3 c0 = new(m[0], m[3], m[6]), c1 = new(m[1], m[4], m[7]), c2 = new(m[2], m[5], m[8]);
        double det = double3.Dot(c0, double3.Cross(c1, c2));
        if (!(Math.Abs(det) > 0)) return double3.Zero;
        return new double3(double3.Dot(v, double3.Cross(c1, c2)), double3.Dot(c0, double3.Cross(v, c2)),
            double3.Dot(c0, double3.Cross(c1, v))) / det;
    }

    /// <summary>Where each lit rocket's nozzles push from and along (assembly frame), with their share of its thrust.</summary>
    private List<(double3 At, double3 Along, Rocket Rocket, double Share)> EngineThrustLines(Rocket[] rockets)
    {
        var gimbals = Parts.Modules.Get<GimbalController>().ToArray();
        var lines = new List<(double3, double3, Rocket, double)>();
        foreach (Rocket rocket in rockets)
        {
            Part? part = rocket.Controller?.Parent;
            double share = 1.0 / rocket.AllNozzles.Length;
            foreach (RocketNozzle nozzle in rocket.AllNozzles)
            {
                if (gimbals.FirstOrDefault(g => g.Data.Nozzles.Contains(nozzle)) is { } g)
                {
                    doubleQuat mount = doubleQuat.Unpack(ref g.Data.Gimbal2VehicleAsmb, true);
                    doubleQuat swing = doubleQuat.Concatenate(Gimbal.ComputeGimbal2Asmb(
                        Math.Clamp(g.Command.X, -1, 1) * g.Gimbal.AxisY.MaxAngle, Math.Clamp(g.Command.Y, -1, 1) * g.Gimbal.AxisZ.MaxAngle), mount);
                    lines.Add((double3.Unpack(g.Data.PivotPosVehicleAsmb) + doubleQuat.Rotate(swing, double3.Unpack(g.Data.ThrustOffsetGimbal)),
                        double3.NormalizeOrZero(doubleQuat.Rotate(swing, double3.Unpack(g.Data.InitialDirGimbal))), rocket, share));
                    continue;
                }
                doubleQuat toVehicle = part?.Asmb2VehicleAsmb ?? doubleQuat.Identity;
                double3 origin = part?.PositionVehicleAsmb ?? double3.Zero;
                lines.Add((origin + doubleQuat.Rotate(toVehicle, double3.Unpack(nozzle.LocationAsmb)),
                    double3.NormalizeOrZero(doubleQuat.Rotate(toVehicle, -double3.Unpack(nozzle.ExhaustDirectionAsmb))), rocket, share));
            }
        }
        return lines;
    }

    /// <summary>Turns the vehicle over <paramref name="dt"/> under <paramref name="torque"/> (assembly frame, about the centre of mass).</summary>
    private void Turn(double[] inertia, double3 torque, double dt)
    {
        double3 w = BodyRates;
        w += Solve(inertia, torque - double3.Cross(w, Apply(inertia, w))) * dt;
        BodyRates = w;
        double angle = w.Length() * dt;
        if (angle > 0) Attitude = Normalized(doubleQuat.Multiply(Attitude, doubleQuat.CreateFromAxisAngle(w, angle)));
    }

    private static doubleQuat Normalized(doubleQuat q)
    {
        double n = Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        return new doubleQuat(q.X / n, q.Y / n, q.Z / n, q.W / n);
    }
}
