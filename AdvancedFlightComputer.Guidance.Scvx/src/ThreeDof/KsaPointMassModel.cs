/*
 * The 3-DoF point mass over a body: state x = [r; v; m] with r from the body's centre, control
 * u = [b; throttle] with b the thrust direction. The derivative adds inverse-square gravity, the
 * thrust along b (its vacuum value eased to the sea-level one with the air's pressure, scaled by
 * ThrustScale), the drag against the velocity from the Cd table (scaled by DragScale), an optional
 * normal force along the tail's part across the airstream, and a cross bias given as coefficients of
 * q·S/m. The tail points against b, so an engine-first fall has angle of attack zero in the table's
 * tail-first convention. The air is at rest in the frame; without an atmosphere there are no air
 * loads.
 */
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Guidance.Scvx.ThreeDof;

/// <summary>The craft, its engines and its air, as the 3-DoF plan flies them.</summary>
public sealed record KsaPointMassModel : IPointMassModel
{
    /// <summary>Gravitational parameter, m³/s².</summary>
    public required double Mu { get; init; }
    /// <summary>Body radius, metres; altitude counts from it.</summary>
    public required double BodyRadius { get; init; }
    /// <summary>The air, or null in vacuum.</summary>
    public AtmosphereModel? Atmosphere { get; init; }
    /// <summary>Area the coefficients refer to, m².</summary>
    public double ReferenceArea { get; init; }
    /// <summary>Drag coefficient over Mach and angle of attack from tail-first; null for no drag.</summary>
    public AeroTable? Drag { get; init; }
    /// <summary>Normal-force coefficient per unit sine of the angle of attack; null for none.</summary>
    public double? LiftSlope { get; init; }
    /// <summary>Full-throttle thrust in vacuum, newtons.</summary>
    public double ThrustVacuum { get; init; }
    /// <summary>Full-throttle thrust at sea-level pressure, newtons.</summary>
    public double ThrustSeaLevel { get; init; }
    /// <summary>Full-throttle propellant flow, kg/s.</summary>
    public double MassFlow { get; init; }
    /// <summary>Scale on the drag: 1 as tabled.</summary>
    public double DragScale { get; init; } = 1.0;
    /// <summary>Scale on the thrust: 1 as rated.</summary>
    public double ThrustScale { get; init; } = 1.0;
    /// <summary>Cross bias, in coefficients of q·S/m.</summary>
    public double CrossBiasX { get; init; }
    public double CrossBiasY { get; init; }
    public double CrossBiasZ { get; init; }

    /// <summary>Altitude of a state, metres.</summary>
    public double Altitude(ReadOnlySpan<double> x) => Math.Sqrt(x[0] * x[0] + x[1] * x[1] + x[2] * x[2]) - BodyRadius;

    /// <summary>Dynamic pressure of a flown state, pascals; 0 in vacuum.</summary>
    public double DynamicPressure(ReadOnlySpan<double> x) =>
        Atmosphere is null ? 0.0 : 0.5 * Atmosphere.Density(Altitude(x)) * (x[3] * x[3] + x[4] * x[4] + x[5] * x[5]);

    /// <summary>Thrust at a throttle and altitude, newtons, before <see cref="ThrustScale"/>.</summary>
    public double Thrust(double throttle, double altitude)
    {
        double share = Atmosphere is null ? 0.0 : Atmosphere.Pressure(altitude) / Atmosphere.SeaLevelPressure;
        return throttle * (ThrustVacuum - (ThrustVacuum - ThrustSeaLevel) * share);
    }

    public void F(ReadOnlySpan<Dual> x, ReadOnlySpan<Dual> u, Span<Dual> xdot)
    {
        Dual rn = Dual.Sqrt(x[0] * x[0] + x[1] * x[1] + x[2] * x[2]);
        Dual g = -Mu / (rn * rn * rn);
        Dual m = x[6];
        Dual bn = Dual.Sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
        Dual h = rn - BodyRadius;
        Dual thrust = u[3] * ThrustScale * ThrustVacuum;
        if (Atmosphere is not null)
            thrust = thrust - u[3] * ThrustScale * (ThrustVacuum - ThrustSeaLevel) * Atmosphere.Pressure(h) / Atmosphere.SeaLevelPressure;
        // Without a thrust direction there is no thrust to point.
        bool pointed = bn.V > 1e-12;
        Span<Dual> a = stackalloc Dual[3];
        for (int i = 0; i < 3; i++) a[i] = g * x[i] + (pointed ? thrust * u[i] / (bn * m) : 0.0);
        Dual v2 = x[3] * x[3] + x[4] * x[4] + x[5] * x[5];
        if (Atmosphere is not null && v2.V > 1e-12)
        {
            Dual speed = Dual.Sqrt(v2);
            Dual k = 0.5 * Atmosphere.Density(h) * v2 * ReferenceArea / m;
            // Unit velocity and the tail's axis against the thrust.
            Dual vx = x[3] / speed, vy = x[4] / speed, vz = x[5] / speed;
            // Unpointed, the tail is taken along the airstream.
            Dual tx = pointed ? -u[0] / bn : vx, ty = pointed ? -u[1] / bn : vy, tz = pointed ? -u[2] / bn : vz;
            Dual along = tx * vx + ty * vy + tz * vz;
            if (Drag is not null)
            {
                Dual cross = Dual.Sqrt((ty * vz - tz * vy) * (ty * vz - tz * vy) + (tz * vx - tx * vz) * (tz * vx - tx * vz)
                                       + (tx * vy - ty * vx) * (tx * vy - ty * vx) + 1e-30);
                Dual cd = DragScale * Drag.Cd(speed / Atmosphere.SpeedOfSoundAt(h), Dual.Atan2(cross, along));
                a[0] = a[0] - k * cd * vx; a[1] = a[1] - k * cd * vy; a[2] = a[2] - k * cd * vz;
            }
            if (LiftSlope is double cl)
            {
                // The tail's part across the airstream; its length is the sine of the angle of attack.
                a[0] = a[0] + k * cl * (tx - along * vx);
                a[1] = a[1] + k * cl * (ty - along * vy);
                a[2] = a[2] + k * cl * (tz - along * vz);
            }
            a[0] = a[0] + k * CrossBiasX; a[1] = a[1] + k * CrossBiasY; a[2] = a[2] + k * CrossBiasZ;
        }
        for (int i = 0; i < 3; i++) { xdot[i] = x[3 + i]; xdot[3 + i] = a[i]; }
        xdot[6] = -u[3] * MassFlow;
    }
}
