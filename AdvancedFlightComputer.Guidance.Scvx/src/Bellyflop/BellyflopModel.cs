/*
 * The bellyflop's point-mass model in the site frame: x and y horizontal with the site at the
 * origin, z the height above the site, and the frame turning with the body. Derivative adds the
 * inverse-square gravity of the body centre R below the site, the Coriolis and centrifugal terms of
 * the body's spin, and the air loads of the belly table at the commanded attitude. The attitude is
 * given against the airstream: at alpha = beta = psi = 0 the belly faces the airstream and the nose
 * points along the descent bearing, psi turns the body about the airstream, and alpha and beta tilt
 * the airstream towards the nose and the span, so it reads (tan alpha, tan beta, 1) on the nose,
 * span and belly axes, the same convention the coefficient delegate takes.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

/// <summary>The falling body, its air and its aerodynamics, in the landing site's frame.</summary>
public sealed class BellyflopModel
{
    /// <summary>Gravitational parameter, m³/s².</summary>
    public required double Mu { get; init; }

    /// <summary>Radius of the site from the body's centre, metres; heights count from it.</summary>
    public required double BodyRadius { get; init; }

    /// <summary>The body's angular velocity in the site frame, rad/s.</summary>
    public double OmegaX { get; init; }
    public double OmegaY { get; init; }
    public double OmegaZ { get; init; }

    /// <summary>Air density at a height above the site, kg/m³.</summary>
    public required Func<double, double> Density { get; init; }

    /// <summary>The speed of sound used where no profile is given, m/s.</summary>
    public double SpeedOfSound { get; init; } = 340.0;

    /// <summary>The speed of sound at a height above the site, m/s; null to use <see cref="SpeedOfSound"/>.</summary>
    public Func<double, double>? SpeedOfSoundAt { get; init; }

    /// <summary>Vehicle mass, kilograms.</summary>
    public required double Mass { get; init; }

    /// <summary>The area the coefficients refer to, square metres.</summary>
    public required double ReferenceArea { get; init; }

    /// <summary>The body-axis force coefficients at a Mach number and the flow angles.</summary>
    public required BellyCoefficients Coefficients { get; init; }

    /// <summary>The horizontal unit bearing the descent heads along, in the site frame.</summary>
    public double BearingX { get; init; } = 1.0;
    public double BearingY { get; init; }

    /// <summary>Scale on the air loads: 1 as tabled.</summary>
    public double ForceScale { get; init; } = 1.0;

    /// <summary>Height above the site's radius of a state (x, y, z, vx, vy, vz).</summary>
    public double Altitude(ReadOnlySpan<double> x)
    {
        double h = x[2] + BodyRadius;
        return Math.Sqrt(x[0] * x[0] + x[1] * x[1] + h * h) - BodyRadius;
    }

    /// <summary>ẋ of a state flown at the flow angles <paramref name="alpha"/>, <paramref name="beta"/> and the yaw <paramref name="psi"/>.</summary>
    public void Derivative(ReadOnlySpan<double> x, double alpha, double beta, double psi, Span<double> dx)
    {
        // Gravity of the centre, which sits BodyRadius below the site.
        double px = x[0], py = x[1], pz = x[2] + BodyRadius;
        double r = Math.Sqrt(px * px + py * py + pz * pz);
        double g = -Mu / (r * r * r);
        var w = new V3(OmegaX, OmegaY, OmegaZ);
        var p = new V3(px, py, pz);
        var v = new V3(x[3], x[4], x[5]);
        // Coriolis and centrifugal accelerations of the turning frame.
        V3 spin = V3.Cross(w, v) * -2.0 - V3.Cross(w, V3.Cross(w, p));
        V3 aero = default;
        if (Body(x, alpha, beta, psi, out V3 nose, out V3 span, out V3 belly, out double speed))
        {
            double h = Altitude(x);
            double sound = SpeedOfSoundAt?.Invoke(h) ?? SpeedOfSound;
            double mach = sound > 1e-6 ? speed / sound : 0.0;
            Coefficients(mach, alpha, beta, out double cn, out double cs, out double cb);
            double k = ForceScale * 0.5 * Density(h) * speed * speed * ReferenceArea / Mass;
            aero = (nose * cn + span * cs + belly * cb) * k;
        }
        dx[0] = x[3]; dx[1] = x[4]; dx[2] = x[5];
        dx[3] = g * px + spin.X + aero.X;
        dx[4] = g * py + spin.Y + aero.Y;
        dx[5] = g * pz + spin.Z + aero.Z;
    }

    /// <summary>
    /// The wind axes of the attitude: <paramref name="lift"/> across the airstream towards the nose's
    /// reference (the bearing tilted up by 45 degrees, so that a level airstream along the bearing has the nose
    /// up, turned by <paramref name="psi"/> about the airstream), <paramref name="side"/> completing them and
    /// <paramref name="drag"/> against the airstream. False when the state does not move through the air or the
    /// airstream runs along that reference.
    /// </summary>
    public bool Axes(ReadOnlySpan<double> x, double alpha, double beta, double psi, out V3 lift, out V3 side, out V3 drag, out double speed)
    {
        lift = side = drag = default;
        var v = new V3(x[3], x[4], x[5]);
        speed = v.Length;
        if (!(speed > 1e-6)) return false;
        V3 e3 = v / speed;
        var bearing = new V3(BearingX, BearingY, 1);
        V3 across = bearing - e3 * V3.Dot(bearing, e3);
        double n = across.Length;
        if (!(n > 1e-9)) return false;
        V3 e1 = across / n;
        V3 e2 = V3.Cross(e3, e1);
        double c = Math.Cos(psi), s = Math.Sin(psi);
        lift = e1 * c + e2 * s;
        side = V3.Cross(e3, lift);
        drag = e3 * -1.0;
        return true;
    }

    /// <summary>The flow angles of a velocity on the body's nose, span and belly axes.</summary>
    public static (double Alpha, double Beta) AnglesOf(V3 vel, V3 nose, V3 span, V3 belly)
    {
        double b = V3.Dot(vel, belly);
        return (Math.Atan2(V3.Dot(vel, nose), b), Math.Atan2(V3.Dot(vel, span), b));
    }

    /// <summary>
    /// The body's axes at the attitude: the wind axes (lift, side, airstream) turned so that the airstream
    /// reads (tan α, tan β, 1) on nose, span and belly.
    /// </summary>
    private bool Body(ReadOnlySpan<double> x, double alpha, double beta, double psi, out V3 nose, out V3 span, out V3 belly, out double speed)
    {
        nose = span = belly = default;
        if (!Axes(x, alpha, beta, psi, out V3 e1, out V3 e2, out V3 drag, out speed)) return false;
        V3 e3 = drag * -1.0;
        // The airstream in body coordinates, and the least rotation that carries it onto the
        // belly axis: the body axes are that rotation's images of the wind axes.
        double ta = Math.Tan(alpha), tb = Math.Tan(beta), m = Math.Sqrt(ta * ta + tb * tb + 1.0);
        var wv = new V3(ta / m, tb / m, 1.0 / m);
        var k = V3.Cross(wv, new V3(0, 0, 1));
        double sin = k.Length, cos = wv.Z;
        V3 Rot(V3 a)
        {
            if (sin < 1e-12) return a;
            V3 u = k / sin;
            return a * cos + V3.Cross(u, a) * sin + u * (V3.Dot(u, a) * (1 - cos));
        }
        V3 bn = Rot(new V3(1, 0, 0)), bs = Rot(new V3(0, 1, 0)), bb = Rot(new V3(0, 0, 1));
        nose = e1 * bn.X + e2 * bn.Y + e3 * bn.Z;
        span = e1 * bs.X + e2 * bs.Y + e3 * bs.Z;
        belly = e1 * bb.X + e2 * bb.Y + e3 * bb.Z;
        return true;
    }
}
