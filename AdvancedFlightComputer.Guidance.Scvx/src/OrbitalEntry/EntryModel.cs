/*
 * Describes the vehicle and planet, and turns dimensional altitude and speed into density, Mach
 * number, drag, heating, dynamic pressure and load factor. Caller-supplied profile delegates are
 * wrapped by Rho and Ld with the density and lift-to-drag scales. Every other quantity reads
 * density through Rho, so the scale and the zero-above-top rule reach all of them. G0, SpeedUnit
 * and TimeUnit give the normalization that EntryDynamics uses, and RotationTerms returns spin
 * accelerations already in those units. Instances are init-only, and the With methods build
 * modified copies that share the same delegates.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

/// <summary>
/// With R0 = 6.371e6 m and Mu = 3.986e14 m^3/s^2, G0 ≈ 9.82 m/s^2, SpeedUnit ≈ 7910 m/s and
/// TimeUnit ≈ 805.5 s.
/// </summary>
public sealed class EntryModel
{
    /// <summary>
    /// In the code shown, only the load factor reads this, to express it in g, independent of the
    /// body's own G0.
    /// </summary>
    public const double StandardGravity = 9.80665;

    public required double BodyRadius { get; init; }
    public required double Mu { get; init; }
    /// <summary>
    /// Density and SpeedOfSound are called with altitude in metres; DragCoefficient and LiftToDrag
    /// are called with a Mach number.
    /// </summary>
    public required Func<double, double> Density { get; init; }
    public required Func<double, double> SpeedOfSound { get; init; }
    /// <summary>
    /// Altitude in metres at and above which density is zero, so drag, heating and dynamic pressure
    /// vanish.
    /// </summary>
    public required double AtmosphereTop { get; init; }
    public required Func<double, double> DragCoefficient { get; init; }
    public required Func<double, double> LiftToDrag { get; init; }
    /// <summary>
    /// Mass and ReferenceArea enter only the drag acceleration, through the ratio area over mass.
    /// </summary>
    public required double Mass { get; init; }
    public required double ReferenceArea { get; init; }

    /// <summary>Nose radius Rn [m] used in the Sutton-Graves convective heating correlation.</summary>
    public double NoseRadius { get; init; } = 1.0;

    /// <summary>Sutton-Graves correlation constant C_RN [kg^0.5/m].</summary>
    public double SuttonGraves { get; init; } = 1.74150e-4;

    /// <summary>Uniform density scale applied to every density query; 1 = nominal, &gt; 1 = dense, &lt; 1 = thin.</summary>
    public double DensityScale { get; init; } = 1.0;

    /// <summary>Uniform scale on Lift-to-Drag: 1 = nominal, &lt; 1 = worse.</summary>
    public double LiftToDragScale { get; init; } = 1.0;

    /// <summary>Body angular rate [rad/s]. Zero switches the rotational terms off.</summary>
    public double Omega { get; init; }

    /// <summary>Latitude [rad] used in the rotational terms.</summary>
    public double Latitude { get; init; }

    /// <summary>Heading [rad] used in the rotational terms.</summary>
    public double Heading { get; init; }

    /// <summary>Gravity acceleration at the surface [m/s^2].</summary>
    public double G0 => Mu / (BodyRadius * BodyRadius);

    /// <summary>Characteristic speed sqrt(mu/R0) used for normalization [m/s].</summary>
    public double SpeedUnit => Math.Sqrt(Mu / BodyRadius);

    /// <summary>Characteristic time unit sqrt(R0/g0) [s].</summary>
    public double TimeUnit => Math.Sqrt(BodyRadius / G0);

    /// <summary>Atmospheric density with the <see cref="DensityScale"/> applied; zero above the atmosphere top.</summary>
    public double Rho(double altitudeM) => altitudeM >= AtmosphereTop ? 0.0 : DensityScale * Density(Math.Max(altitudeM, 0.0));

    /// <summary>Mach number from speed and the speed-of-sound profile.</summary>
    public double Mach(double altitudeM, double speedMs)
    {
        // Altitude is clamped to the modelled atmosphere.
        var sound = SpeedOfSound(Math.Clamp(altitudeM, 0.0, AtmosphereTop));
        // A sound speed at or below 1e-6 m/s gives Mach 0 instead of dividing by zero, and
        // altitudes above the top use the sound speed at AtmosphereTop.
        return sound > 1.0e-6 ? speedMs / sound : 0.0;
    }

    /// <summary>Lift-to-Drag ratio with the <see cref="LiftToDragScale"/> applied.</summary>
    public double Ld(double mach) => LiftToDragScale * LiftToDrag(mach);

    /// <summary>Aerodynamic drag deceleration [m/s^2]; zero above the atmosphere top.</summary>
    public double DragAccel(double altitudeM, double speedMs)
    {
        var rho = Rho(altitudeM);
        var cd = DragCoefficient(Mach(altitudeM, speedMs));
        // rho·v²·A·Cd/(2m); rho 1e-4 kg/m³, v 7000 m/s, A 10 m², Cd 1.5 and m 5000 kg give
        // 4900·10·1.5/10000 = 7.35 m/s^2.
        return rho * speedMs * speedMs * ReferenceArea * cd / (2.0 * Mass);
    }

    /// <summary>Convective stagnation-point heating rate, Sutton-Graves q̇ = C·sqrt(ρ/Rn)·V³ [W/m²].</summary>
    public double HeatingRate(double altitudeM, double speedMs)
        => SuttonGraves * Math.Sqrt(Rho(altitudeM) / NoseRadius) * speedMs * speedMs * speedMs;

    /// <summary>Dynamic pressure q = 0.5·rho·v² [Pa].</summary>
    public double DynamicPressure(double altitudeM, double speedMs) => 0.5 * Rho(altitudeM) * speedMs * speedMs;

    /// <summary>Aerodynamic load factor n = D·sqrt(1+(L/D)²) / standard gravity [g].</summary>
    public double LoadFactor(double altitudeM, double speedMs)
    {
        var drag = DragAccel(altitudeM, speedMs);
        var ld = Ld(Mach(altitudeM, speedMs));
        // Lift and drag combine as drag·sqrt(1+(L/D)²); drag 19.6 m/s^2 at L/D 0.75 gives
        // 19.6·1.25/9.80665 ≈ 2.50 g.
        return drag * Math.Sqrt(1.0 + ld * ld) / StandardGravity;
    }

    /// <summary>
    /// Replaces both scales outright instead of multiplying the current ones, and carries every
    /// other member over, delegates included.
    /// </summary>
    public EntryModel WithScales(double densityScale, double liftToDragScale)
        => new()
        {
            BodyRadius = BodyRadius, Mu = Mu, Density = Density, SpeedOfSound = SpeedOfSound, AtmosphereTop = AtmosphereTop,
            DragCoefficient = DragCoefficient, LiftToDrag = LiftToDrag, Mass = Mass, ReferenceArea = ReferenceArea,
            NoseRadius = NoseRadius, SuttonGraves = SuttonGraves, DensityScale = densityScale, LiftToDragScale = liftToDragScale,
            Omega = Omega, Latitude = Latitude, Heading = Heading
        };

    /// <summary>Copy of the model with the body rotation and launch geometry replaced.</summary>
    public EntryModel WithRotation(double omega, double latitude, double heading)
        => new()
        {
            BodyRadius = BodyRadius, Mu = Mu, Density = Density, SpeedOfSound = SpeedOfSound, AtmosphereTop = AtmosphereTop,
            DragCoefficient = DragCoefficient, LiftToDrag = LiftToDrag, Mass = Mass, ReferenceArea = ReferenceArea,
            NoseRadius = NoseRadius, SuttonGraves = SuttonGraves, DensityScale = DensityScale, LiftToDragScale = LiftToDragScale,
            Omega = omega, Latitude = latitude, Heading = heading
        };

    /// <summary>Copy of the model carrying a different vehicle mass, leaving everything else as built.</summary>
    public EntryModel WithMass(double massKg)
        => new()
        {
            BodyRadius = BodyRadius, Mu = Mu, Density = Density, SpeedOfSound = SpeedOfSound, AtmosphereTop = AtmosphereTop,
            DragCoefficient = DragCoefficient, LiftToDrag = LiftToDrag, Mass = massKg, ReferenceArea = ReferenceArea,
            NoseRadius = NoseRadius, SuttonGraves = SuttonGraves, DensityScale = DensityScale, LiftToDragScale = LiftToDragScale,
            Omega = Omega, Latitude = Latitude, Heading = Heading
        };

    /// <summary>Rotational accelerations (v_dot, v*gamma_dot) in normalized units from the body spin at radius r, speed v, gamma g.</summary>
    public void RotationTerms(double r, double v, double g, out double vDot, out double vGammaDot)
    {
        // Both outputs are zeroed first, so the early return for Omega == 0 leaves them at zero.
        vDot = vGammaDot = 0.0;
        if (Omega == 0.0) return;
        // Multiplying by TimeUnit converts to radians per normalized time; 7.292e-5 rad/s with
        // TimeUnit 805.5 s gives about 0.0587.
        var omegaNorm = Omega * TimeUnit;
        var cla = Math.Cos(Latitude);
        var sla = Math.Sin(Latitude);
        var cha = Math.Cos(Heading);
        var sha = Math.Sin(Heading);
        var cg = Math.Cos(g);
        var sg = Math.Sin(g);
        vDot = omegaNorm * omegaNorm * r * cla * (sg * cla - cg * sla * cha);
        // At latitude 0 and heading pi/2 with g = 0, vDot is 0 and vGammaDot is 2·omegaNorm·v +
        // omegaNorm²·r.
        vGammaDot = 2.0 * omegaNorm * v * cla * sha + omegaNorm * omegaNorm * r * cla * (cg * cla + sg * cha * sla);
    }
}
