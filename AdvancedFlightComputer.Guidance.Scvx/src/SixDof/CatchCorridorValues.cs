/*
 * The values a catch corridor hands the trajectory solvers, and the shapes they are made of: the
 * funnel's wall over height, the keep-out boxes with their grown faces, the upright window and the
 * approach envelope, each in a tightened and a loose copy. The funnel's wall grows from R0 at the
 * base with slope S and flares by C·(h − neck)² above the neck, C chosen so that it meets the
 * declared radius at the top. A keep-out box measures clearance from a point on the craft's axis,
 * AxisOffsetM above the centre of mass; its faces are the box's half-lengths as grown, one per
 * side of each axis, even faces on the + side.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// The catch funnel's wall: its radius at a height h above the plan's end is
/// R0 + S·h + C·max(0, h − Neck)².
/// </summary>
/// <param name="R0">Radius at the base (m).</param>
/// <param name="S">Slope of the wall below the neck (m per m).</param>
/// <param name="Neck">Height where the flare starts (m).</param>
/// <param name="Top">Height of the rim (m).</param>
/// <param name="C">Flare coefficient (1/m).</param>
public sealed record FunnelWall(double R0, double S, double Neck, double Top, double C)
{
    /// <summary>
    /// The wall with radius <paramref name="r0"/> at the base, slope <paramref name="s0"/>, flaring from
    /// <paramref name="neck"/> to meet <paramref name="rTop"/> at <paramref name="top"/>. Null when the values
    /// do not make a wall: a radius not above zero, a negative slope, a neck not from 0 to under the top, a
    /// non-finite value, or a wall that narrows above the neck.
    /// </summary>
    public static FunnelWall? From(double r0, double s0, double neck, double top, double rTop)
    {
        if (!(r0 > 0) || !(s0 >= 0) || !(neck >= 0) || !(top > neck) || !double.IsFinite(rTop) || !double.IsFinite(top))
            return null;
        double c = (rTop - r0 - s0 * top) / ((top - neck) * (top - neck));
        return c >= 0 ? new FunnelWall(r0, s0, neck, top, c) : null;
    }

    /// <summary>The wall's radius at height <paramref name="h"/> above the plan's end.</summary>
    public double F(double h)
    {
        double above = Math.Max(0, h - Neck);
        return R0 + S * h + C * above * above;
    }

    /// <summary>The wall with every radius scaled by <paramref name="k"/>.</summary>
    public FunnelWall Scaled(double k) => this with { R0 = R0 * k, S = S * k, C = C * k };
}

/// <summary>
/// A keep-out box as the solvers check it: the site box's frame with each face grown for the craft.
/// </summary>
/// <param name="Faces6">Grown half-lengths: +Along, −Along, +Across, −Across, +Up, −Up (m).</param>
public sealed record KeepOutBox(string Name, double[] Center, double[] Along, double[] Across, double[] Up, double[] Faces6,
    double HalfAlong, double HalfAcross, double HalfUp, double MarginM)
{
    /// <summary>Height on the craft's axis above its centre of mass of the point the box keeps out (m).</summary>
    public double AxisOffsetM { get; init; }

    /// <summary>Height of the grown box's top (m).</summary>
    public double TopZ
    {
        get
        {
            double z = Center[2];
            for (int a = 0; a < 3; ++a)
            {
                double c = Axis(a)[2];
                z += Math.Max(c * Faces6[2 * a], -c * Faces6[2 * a + 1]);
            }
            return z;
        }
    }

    /// <summary>
    /// Signed clearance of the craft whose centre of mass is at (x, y, z): the keep-out point, AxisOffsetM
    /// above it, measured against the grown faces. Negative inside.
    /// </summary>
    public double Clearance(double x, double y, double z)
    {
        double dx = x - Center[0], dy = y - Center[1], dz = z + AxisOffsetM - Center[2];
        double worst = double.NegativeInfinity;
        for (int f = 0; f < 6; ++f)
            worst = Math.Max(worst, Normal(f, 0) * dx + Normal(f, 1) * dy + Normal(f, 2) * dz - Faces6[f]);
        return worst;
    }

    /// <summary>Component <paramref name="comp"/> of face <paramref name="face"/>'s outward normal.</summary>
    public double Normal(int face, int comp) => ((face & 1) == 0 ? 1 : -1) * Axis(face >> 1)[comp];

    private double[] Axis(int a) => a switch { 0 => Along, 1 => Across, _ => Up };
}

/// <summary>
/// The upright window: the craft's tilt, as the sine of its half-angle, stays within
/// <paramref name="SinHalfTilt"/> from <paramref name="EndAboveM"/> above the plan's end down, easing by
/// <paramref name="ExcessPerM"/> per metre above it.
/// </summary>
public sealed record UprightWindow(double SinHalfTilt, double ExcessPerM, double EndAboveM);

/// <summary>The approach envelope: braking at <paramref name="DecelMs2"/> down to <paramref name="EndSpeedMs"/> at the end.</summary>
public sealed record ApproachEnvelope(double DecelMs2, double EndSpeedMs);

/// <summary>The values a catch corridor hands the solvers, each tightened with its loose copy.</summary>
public sealed record CatchCorridorValues
{
    public FunnelWall? Funnel { get; init; }
    public FunnelWall? FunnelLoose { get; init; }
    /// <summary>Height offset of the funnel's base above the plan's end (m).</summary>
    public double EtaOffsetM { get; init; }
    public UprightWindow? Upright { get; init; }
    public UprightWindow? UprightLoose { get; init; }
    public ApproachEnvelope? Envelope { get; init; }
    public ApproachEnvelope? EnvelopeLoose { get; init; }
    public KeepOutBox[] Boxes { get; init; } = [];
    /// <summary>Growth of every keep-out box at the tightening (m).</summary>
    public double KeepOutDeltaM { get; init; }
    /// <summary>The lightest the craft may end (kg).</summary>
    public double MassFloorKg { get; init; }
    /// <summary>The tightening in [0, 1] the values were built at.</summary>
    public double Tighten { get; init; }
    /// <summary>True when the upright window is checked at each interval's lower end.</summary>
    public bool UprightAtIntervalLow { get; init; }
    /// <summary>True when the upright window is priced rather than held.</summary>
    public bool UprightSoft { get; init; }
    /// <summary>Weight on the soft upright window.</summary>
    public double UprightWeight { get; init; } = double.NaN;
}

/// <summary>Which families of catch rows the 6-DoF subproblem carries.</summary>
public sealed record CatchCorridorLayout(bool Funnel, bool Upright, bool Envelope, int KeepOutBoxes)
{
    /// <summary>True when the subproblem carries any catch row.</summary>
    public bool Any => Funnel || Upright || Envelope || KeepOutBoxes > 0;
}
