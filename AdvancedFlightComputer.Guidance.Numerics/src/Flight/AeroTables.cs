/*
 * Holds body-axis aerodynamic coefficient tables and the geometry that turns an airflow direction
 * into lookup angles. BodyAeroFrame names the three body axes that the angles are measured on.
 * BodyAeroTable checks and copies a grid of coefficient triples over Mach, angle of attack and
 * sideslip, fits one spline to it with the angles in radians, and evaluates it. WorldCoefficients
 * builds axes from any body axis and reference direction, finds the flow's angles on them, looks
 * up the coefficients and rotates them back to world axes, all in Dual so derivatives pass
 * through. The sphere and air-direction helpers convert between unit directions and angle pairs.
 */
using System;
using System.Linq;

namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// The body's own axes the aerodynamic angles are measured around: the lead axis
/// <c>L</c>, the axis of the angle of attack <c>A</c> and the axis of the
/// sideslip <c>B</c>, each as a unit vector in body coordinates.
/// </summary>
public readonly record struct BodyAeroFrame(
    double LX, double LY, double LZ,
    double AX, double AY, double AZ,
    double BX, double BY, double BZ)
{
    /// <summary>Nose forward: the lead axis is +X, the angle of attack is in Z and the sideslip in Y.</summary>
    public static readonly BodyAeroFrame NoseFirst = new(1, 0, 0, 0, 0, 1, 0, 1, 0);

    /// <summary>
    /// Tail forward: the lead axis is <i>minus</i> the centreline, the other two axes
    /// as for <see cref="NoseFirst"/> —
    /// <see cref="BodyAeroTable.AirDirection(double, double, bool)"/>'s default.
    /// </summary>
    public static readonly BodyAeroFrame TailFirst = new(-1, 0, 0, 0, 0, 1, 0, 1, 0);

    /// <summary>
    /// The belly-down convention for a body which does not fly along its
    /// longitudinal axis: the lead axis is body Z or body Y, whichever the given
    /// direction mostly points along, with its sign, and the angle of attack is
    /// measured towards body X.
    /// </summary>
    public static BodyAeroFrame Belly(double by, double bz) => Math.Abs(bz) > 0.5
        ? new BodyAeroFrame(0, 0, Math.Sign(bz), 1, 0, 0, 0, 1, 0)
        : new BodyAeroFrame(0, Math.Sign(by), 0, 1, 0, 0, 0, 0, 1);

    /// <summary>
    /// The lead component of a unit vector. For a belly-down frame this is not
    /// the body X component.
    /// </summary>
    public double LeadOf(double ux, double uy, double uz) => ux * LX + uy * LY + uz * LZ;

    /// <summary>The attack-plane component of a unit vector.</summary>
    public double AlphaOf(double ux, double uy, double uz) => ux * AX + uy * AY + uz * AZ;

    /// <summary>The sideslip-plane component of a unit vector.</summary>
    public double BetaOf(double ux, double uy, double uz) => ux * BX + uy * BY + uz * BZ;

    /// <summary>True where the lead axis lies along body X.</summary>
    public bool AlongX => Math.Abs(LX) > 0.5;
}

/// <summary>
/// A body-axis coefficient table: three coefficients at every point of a grid in
/// Mach, angle of attack and sideslip, fitted once with a cubic B-spline that
/// continues linearly past the grid's edges.
/// </summary>
public sealed partial class BodyAeroTable
{
    /// <summary>
    /// The spline over (Mach, α in radians, β in radians) with three outputs per point; every
    /// coefficient lookup goes through it.
    /// </summary>
    private readonly CubicBSplineNd _c;

    /// <summary>The Mach grid, ascending, as the source wrote it.</summary>
    public double[] MachGrid { get; }

    /// <summary>The angle-of-attack grid in degrees, ascending, as the source wrote it.</summary>
    public double[] AlphaGridDeg { get; }

    /// <summary>The sideslip grid in degrees, ascending, as the source wrote it.</summary>
    public double[] BetaGridDeg { get; }

    /// <summary>The largest <c>|alpha|</c> at the ends of the grid, radians.</summary>
    public double AlphaMaxRad { get; }

    /// <summary>The largest <c>|beta|</c> at the ends of the grid, radians.</summary>
    public double BetaMaxRad { get; }

    /// <summary>The ends of the Mach grid, which Mach is clamped to.</summary>
    public double MachMin => MachGrid[0];

    /// <inheritdoc cref="MachMin"/>
    public double MachMax => MachGrid[^1];

    /// <summary>True when the nose leads.</summary>
    public bool NoseFirst { get; }

    /// <summary>
    /// The component of the body's forward axis along the lead axis, ±1 for a
    /// vehicle which flies along its longitudinal axis and 0 for one which does
    /// not.
    /// </summary>
    public double Lead => Frame.AlongX ? Frame.LX : 0;

    /// <summary>The axes the angles are measured around.</summary>
    public BodyAeroFrame Frame { get; }

    /// <summary>
    /// The lead component of a unit vector in this table's frame.
    /// </summary>
    public double LeadOf(double ux, double uy, double uz) => Frame.LeadOf(ux, uy, uz);

    /// <summary>True for a sphere-form table; carried along when the table is copied.</summary>
    public bool Sphere { get; }

    /// <summary>The control points exactly as written — what any derived table is a copy of.</summary>
    public double[] Values { get; }

    /// <param name="coefficients">
    /// The values with Mach index outermost, angle of attack next and sideslip
    /// after that, the three coefficients innermost of all.
    /// </param>
    /// <param name="noseFirst">True when the nose is the lead axis; false is the tail.</param>
    public BodyAeroTable(double[] machGrid, double[] alphaGridDeg, double[] betaGridDeg,
        double[] coefficients, bool noseFirst = false)
        : this(machGrid, alphaGridDeg, betaGridDeg, coefficients,
               noseFirst ? BodyAeroFrame.NoseFirst : BodyAeroFrame.TailFirst)
    {
    }

    /// <param name="frame">The body's own axes the angles are measured around.</param>
    /// <param name="sphere">Marks the table as sphere form — <see cref="Sphere"/>.</param>
    public BodyAeroTable(double[] machGrid, double[] alphaGridDeg, double[] betaGridDeg,
        double[] coefficients, BodyAeroFrame frame, bool sphere = false)
    {
        Sphere = sphere;
        // Any missing array is rejected before its length is read.
        if (machGrid == null || alphaGridDeg == null || betaGridDeg == null || coefficients == null)
            throw new ArgumentNullException(nameof(coefficients));
        // Three values are needed per grid point. For example, 4 Mach × 5 α × 3 β gives 60 points
        // and 180 values.
        int n = machGrid.Length * alphaGridDeg.Length * betaGridDeg.Length;
        if (coefficients.Length != 3 * n)
            throw new ArgumentException($"Expected {3 * n} values, got {coefficients.Length}.",
                nameof(coefficients));
        // Every value must be finite, and the first one that is not is reported by its index.
        for (int i = 0; i < coefficients.Length; i++)
            if (!double.IsFinite(coefficients[i]))
                throw new ArgumentException($"Coefficient {i} is not finite ({coefficients[i]}).",
                    nameof(coefficients));
        Frame = frame;
        // NoseFirst is true only when the lead axis is +X, so tail-first and belly frames give
        // false.
        NoseFirst = frame.AlongX && frame.LX > 0;
        // Cloning means later changes to the caller's arrays do not reach the table. Values keeps
        // the coefficients as written so that AeroMomentMove can build moved tables from them.
        Values = (double[])coefficients.Clone();
        MachGrid = (double[])machGrid.Clone();
        AlphaGridDeg = (double[])alphaGridDeg.Clone();
        BetaGridDeg = (double[])betaGridDeg.Clone();

        // The spline's angle axes are in radians, so every lookup must pass radians. The degree
        // grids are kept for copying.
        var a = AlphaGridDeg.Select(v => v * Math.PI / 180).ToArray();
        var b = BetaGridDeg.Select(v => v * Math.PI / 180).ToArray();
        // This relies on ascending grids so the extremes sit at the ends. For example, α from −10°
        // to 20° gives 20° ≈ 0.349 rad.
        AlphaMaxRad = Math.Max(Math.Abs(a[0]), Math.Abs(a[^1]));
        BetaMaxRad = Math.Max(Math.Abs(b[0]), Math.Abs(b[^1]));
        // The fit uses order 3 and continues linearly past the edges, on a copy separate from
        // Values.
        _c = CubicBSplineNd.Fit(new[] { MachGrid, a, b }, (double[])coefficients.Clone(), 3, EdgeMode.Linear);
    }

    /// <summary>The angle of attack and sideslip at a unit airspeed direction, measured on the table's lead axis.</summary>
    public void Angles(double ux, double uy, double uz, out double alphaRad, out double betaRad) =>
        Angles(Frame, ux, uy, uz, out alphaRad, out betaRad);

    /// <summary>
    /// The angle of attack and sideslip at a unit airspeed direction for an
    /// arbitrary frame.
    /// </summary>
    public static void Angles(in BodyAeroFrame frame, double ux, double uy, double uz,
        out double alphaRad, out double betaRad)
    {
        // Both angles are measured against the same lead component. For nose-first flow u = (0.8,
        // 0, 0.6), α = atan2(0.6, 0.8) ≈ 36.9° and β = 0. Tail-first, the lead is −0.8 and α ≈
        // 143.1°.
        double l = frame.LeadOf(ux, uy, uz);
        alphaRad = Math.Atan2(frame.AlphaOf(ux, uy, uz), l);
        betaRad = Math.Atan2(frame.BetaOf(ux, uy, uz), l);
    }

    /// <summary>
    /// The three body-axis coefficients at a Mach number and the angles, from the
    /// fitted spline.
    /// </summary>
    public void Coefficients(double mach, double alphaRad, double betaRad,
        out double cx, out double cy, out double cz)
    {
        // Stack buffers avoid an allocation per lookup. The input order must match the fit's axes:
        // Mach, α, β.
        Span<double> x = stackalloc double[3] { mach, alphaRad, betaRad };
        Span<double> o = stackalloc double[3];
        // The three outputs come back in the order they were tabled.
        _c.Evaluate(x, o);
        cx = o[0];
        cy = o[1];
        cz = o[2];
    }

    /// <summary>
    /// The world-frame coefficients for a body axis <c>b</c>, a flow direction
    /// <c>h</c> and a reference direction <c>w</c>. The angles are taken around the
    /// body axis against the part of <c>w</c> perpendicular to it, and the
    /// coefficients are rotated back along the same axes. Returns false where the
    /// body axis is degenerate, where <c>h</c> is tilted from the lead by more than
    /// <paramref name="maxTiltRad"/>, or where <c>w</c> is (nearly) parallel to the
    /// body axis. Mach is clamped to the grid.
    /// </summary>
    public bool WorldCoefficients(Dual mach, Dual bx, Dual by, Dual bz,
        Dual hx, Dual hy, Dual hz, Dual wx, Dual wy, Dual wz, double maxTiltRad,
        out Dual cx, out Dual cy, out Dual cz)
    {
        // The outputs are set first so that every false return leaves them defined.
        cz = cy = cx = default;
        // The body axis is normalised to u, and a length near zero cannot define a direction.
        var d = Dual.Sqrt(bx * bx + by * by + bz * bz);
        if (!(d.V > 1e-9)) return false;
        var ux = bx / d;
        var uy = by / d;
        var uz = bz / d;
        // alongU is the flow's component along u, and Lead·alongU must exceed cos(maxTiltRad).
        // Tail-first, Lead = −1, so the flow must point against u. For a belly frame Lead is 0, so
        // the test passes only when cos(maxTiltRad) is negative.
        Dual alongU = hx * ux + hy * uy + hz * uz;
        if (!(Lead * alongU.V > Math.Cos(maxTiltRad))) return false;
        // Removing w's component along u leaves q perpendicular to the body axis.
        var n = ux * wx + uy * wy + uz * wz;
        var qx = wx - n * ux;
        var qy = wy - n * uy;
        var qz = wz - n * uz;
        var m = Dual.Sqrt(qx * qx + qy * qy + qz * qz);
        // When w lies almost along u, too little remains to normalise.
        if (!(m.V > 1e-6)) return false;
        qx /= m;
        qy /= m;
        qz /= m;
        // s = u × q completes the right-handed set (u, q, s).
        var sx = uy * qz - uz * qy;
        var sy = uz * qx - ux * qz;
        var sz = ux * qy - uy * qx;
        // The flow's component on q gives sideslip and its component on s gives angle of attack,
        // both taken against the signed lead component.
        Dual alongQ = hx * qx + hy * qy + hz * qz;
        var alpha = Dual.Atan2(hx * sx + hy * sy + hz * sz, Lead * alongU);
        var beta = Dual.Atan2(alongQ, Lead * alongU);
        // Clamping replaces mach with a constant, which drops its derivative, so outside the grid
        // the coefficients stop varying with Mach.
        if (mach.V < MachMin) mach = new Dual(MachMin, 0.0);
        else if (mach.V > MachMax) mach = new Dual(MachMax, 0.0);
        // The body coefficients come back in (u, q, s) order.
        Coefficients(mach, alpha, beta, out var cxB, out var cyB, out var czB);
        // Rotating back gives world = cx·u + cy·q + cz·s, the inverse of the projection onto these
        // axes.
        cx = cxB * ux + cyB * qx + czB * sx;
        cy = cxB * uy + cyB * qy + czB * sy;
        cz = cxB * uz + cyB * qz + czB * sz;
        return true;
    }

    /// <summary>
    /// The elevation <c>λ</c> in the lead–attack plane and the lateral angle
    /// <c>μ</c> out of it of a unit airspeed direction, measured in the given frame.
    /// </summary>
    public static void SphereAngles(in BodyAeroFrame frame, double ux, double uy, double uz,
        out double lambdaRad, out double muRad)
    {
        // For NoseFirst, u = (0, 0, 1) gives λ = π/2 and μ = 0, and u = (0, 1, 0) gives λ = 0 and
        // μ = π/2.
        double lead = frame.LeadOf(ux, uy, uz), alpha = frame.AlphaOf(ux, uy, uz),
            beta = frame.BetaOf(ux, uy, uz);
        // λ in [-π, π], μ in [-π/2, π/2].
        lambdaRad = Math.Atan2(alpha, lead);
        // μ is measured against the in-plane length, which keeps it within ±π/2 while λ covers the
        // full circle.
        muRad = Math.Atan2(beta, Math.Sqrt(lead * lead + alpha * alpha));
    }

    /// <inheritdoc cref="SphereAngles(in BodyAeroFrame, double, double, double, out double, out double)"/>
    public static void SphereAngles(in BodyAeroFrame frame, Dual ux, Dual uy, Dual uz,
        out Dual lambda, out Dual mu)
    {
        // The frame's dot products are written out here so that derivatives pass through them.
        Dual l = ux * frame.LX + uy * frame.LY + uz * frame.LZ;
        Dual a = ux * frame.AX + uy * frame.AY + uz * frame.AZ;
        Dual b = ux * frame.BX + uy * frame.BY + uz * frame.BZ;
        lambda = Dual.Atan2(a, l);
        // The tiny offset keeps the square root's derivative finite when the direction lies on the
        // sideslip axis, where l and a are both zero.
        mu = Dual.Atan2(b, Dual.Sqrt(l * l + a * a + 1e-24));
    }

    /// <summary>The unit vector at an elevation and lateral angle, taken on the body axes named.</summary>
    public static (double x, double y, double z) SphereDirection(double lambdaRad, double muRad,
        in BodyAeroFrame frame)
    {
        // This inverts SphereAngles: l = cos λ cos μ, a = sin λ cos μ and b = sin μ, which are
        // then placed on the frame axes.
        double cl = Math.Cos(lambdaRad), sl = Math.Sin(lambdaRad), cm = Math.Cos(muRad), sm = Math.Sin(muRad);
        // For example, λ = π/2 and μ = 0 give (l, a, b) = (0, 1, 0), which in NoseFirst is body
        // (0, 0, 1).
        double l = cl * cm, a = sl * cm, b = sm;
        return (l * frame.LX + a * frame.AX + b * frame.BX,
                l * frame.LY + a * frame.AY + b * frame.BY,
                l * frame.LZ + a * frame.AZ + b * frame.BZ);
    }

    /// <summary>
    /// The unit airspeed direction at the given angles in the nose-first or
    /// tail-first frame, the tail by default.
    /// </summary>
    public static (double x, double y, double z) AirDirection(double alphaRad, double betaRad,
        bool noseFirst = false) => AirDirection(alphaRad, betaRad, noseFirst ? BodyAeroFrame.NoseFirst : BodyAeroFrame.TailFirst);

    /// <summary>The unit airspeed direction at the given angles, taken on the body axes named.</summary>
    public static (double x, double y, double z) AirDirection(double alphaRad, double betaRad,
        in BodyAeroFrame frame)
    {
        // This inverts Angles for angles inside ±90°, where the lead component is positive. The
        // attack and sideslip components per unit lead are tan α and tan β.
        double ta = Math.Tan(alphaRad), tb = Math.Tan(betaRad);
        double ex = frame.LX + ta * frame.AX + tb * frame.BX;
        double ey = frame.LY + ta * frame.AY + tb * frame.BY;
        double ez = frame.LZ + ta * frame.AZ + tb * frame.BZ;
        // Normalising after scaling keeps both tangent ratios. For example, α = 45° and β = 0
        // nose-first give (1, 0, 1)/√2 ≈ (0.707, 0, 0.707).
        double n = Math.Sqrt(ex * ex + ey * ey + ez * ez);
        return (ex / n, ey / n, ez / n);
    }
}
