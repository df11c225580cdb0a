/*
 * Holds the settings for a 6-DOF landing trajectory solve and turns them into the per-node bounds,
 * weights and scales the solver reads. PlanStateInterpolation samples position and velocity
 * between two plan nodes with a cubic Hermite curve. Scvx6DofConfig mixes plain inputs with
 * derived members that are recomputed on every access, so changing an input changes every value
 * built from it. The funnel radius and slope both come from one shared slope table. The per-node
 * price shares split each node's weight across its neighbouring intervals, with coast intervals
 * and burn intervals sized separately.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// Shared interpolation rule for the 6-DOF physical-state plan.
/// </summary>
public static class PlanStateInterpolation
{
    /// <summary>
    /// Same as the full overload with useNodeVelocities false, so velocity is the exact time
    /// derivative of the Hermite position curve.
    /// </summary>
    public static void SamplePositionVelocity(
        ReadOnlySpan<double> states,
        int left, int right, double fraction, double intervalSeconds,
        Span<double> position, Span<double> velocity) =>
        SamplePositionVelocity(states, left, right, fraction, intervalSeconds,
            position, velocity, false);

    public static void SamplePositionVelocity(
        ReadOnlySpan<double> states,
        int left, int right, double fraction, double intervalSeconds,
        Span<double> position, Span<double> velocity,
        bool useNodeVelocities)
    {
        // Each node takes 14 doubles in states, the same length as the default XScale. Position
        // sits at offsets 0–2 and velocity at offsets 3–5 of a node's block.
        int l = left * 14, r = right * 14;
        // When both indices are the same node, its stored position and velocity are copied as they
        // are and no basis is evaluated, so fraction and intervalSeconds are ignored.
        if (left == right)
        {
            states.Slice(l, 3).CopyTo(position);
            states.Slice(l + 3, 3).CopyTo(velocity);
            return;
        }
        // Cubic Hermite basis over the interval; velocities are its time derivative
        // unless node velocities are interpolated linearly.
        double u = fraction;
        // The fraction is the normalised position in the interval, from 0 at the left node to 1 at
        // the right node. At u = 0.5: h00 = h01 = 0.5, h10 = 0.125·dt and h11 = −0.125·dt, giving
        // the midpoint plus a tangent correction.
        double u2 = u * u, u3 = u2 * u;
        double h00 = 2 * u3 - 3 * u2 + 1;
        // Velocities are tangents per second while u has no unit, so both tangent weights are
        // multiplied by the interval length in seconds.
        double h10Dt = (u3 - 2 * u2 + u) * intervalSeconds;
        double h01 = -2 * u3 + 3 * u2;
        double h11Dt = (u3 - u2) * intervalSeconds;
        // These derivatives are taken with respect to u and then divided by the interval to give
        // rates per second. In dh10 and dh11 the interval factor cancels. At u = 0.5: dh00Dt =
        // −1.5/dt, dh01Dt = 1.5/dt, and dh10 = dh11 = −0.25.
        double dh00Dt = (6 * u2 - 6 * u) / intervalSeconds;
        double dh10 = 3 * u2 - 4 * u + 1;
        double dh01Dt = (-6 * u2 + 6 * u) / intervalSeconds;
        double dh11 = 3 * u2 - 2 * u;
        for (int i = 0; i < 3; i++)
        {
            double p0 = states[l + i], p1 = states[r + i], v0 = states[l + 3 + i], v1 = states[r + 3 + i];
            position[i] = h00 * p0 + h10Dt * v0 + h01 * p1 + h11Dt * v1;
            // The linear blend of node velocities can differ from the derivative of the sampled
            // position. Only the derivative branch gives a velocity that matches the position
            // curve.
            velocity[i] = useNodeVelocities
                ? v0 + u * (v1 - v0)
                : dh00Dt * p0 + dh10 * v0 + dh01Dt * p1 + dh11 * v1;
        }
    }
}

/// <summary>
/// Most members are init-only. Sigma bounds, growth caps, tip and terminal prices, virtual-control
/// scales and funnel side terms are settable, so they can be changed after construction.
/// </summary>
public sealed class Scvx6DofConfig
{
    /// <summary>Upper clamp of <see cref="VirtualControlIntervalWeight"/>.</summary>
    public const double VirtualControlShortCap = 50.0;
    /// <summary>1 deg/s in rad/s, the terminal body-rate price scale.</summary>
    public const double TerminalRatePriceRadS = Math.PI / 180.0;
    /// <summary>1 deg/s in rad/s, the phase rate scale.</summary>
    public const double PhaseRateScaleRadS = Math.PI / 180.0;
    /// <summary>Catch-mass share of the virtual-control price.</summary>
    public const double CatchMassVirtualControlShare = 0.005;
    /// <summary>Glide-funnel price scale, in metres.</summary>
    public const double GlideFunnelPriceScaleM = 250.0;
    /// <summary>Side-speed price scale, in m/s.</summary>
    public const double SideSpeedPriceScaleMs = 20.0;

    /// <summary>
    /// The two gimbal trim components are combined into one magnitude by GimbalTrim. ResolvedUScale
    /// adds that magnitude to the gimbal tangent.
    /// </summary>
    public double GimbalTrimX { get; init; } = 0.0;
    public double GimbalTrimY { get; init; } = 0.0;

    public double GimbalTrim => Math.Sqrt(GimbalTrimX * GimbalTrimX + GimbalTrimY * GimbalTrimY);
    /// <summary>Gimbal slew-rate cap, rad/s.</summary>
    public double GimbalSlewPerS { get; init; } = 0.0;
    /// <summary>Roll torque follows thrust.</summary>
    public bool RollTorqueFollowsThrust { get; init; } = false;
    /// <summary>Leaves the terminal roll free.</summary>
    public bool TerminalRollFree { get; init; } = false;

    /// <summary>Ground floor (m) for a leg ending at <paramref name="endHeightM"/>: one metre
    /// below it, at most -1.</summary>
    public static double GroundFloorFor(double endHeightM) =>
        double.IsFinite(endHeightM) ? Math.Min(-1.0, endHeightM - 1.0) : -1.0;

    /// <summary>Weight of one solve interval's control: <c>VirtualControlRefIntervalS / dt</c>
    /// clamped into <c>[1, <see cref="VirtualControlShortCap"/>]</c>. 1 for long intervals
    /// and at the default config; above 1 only for a short one, which therefore gets a
    /// transverse budget of <c>1/weight</c>.</summary>
    public double VirtualControlIntervalWeight(double dt) =>
        VirtualControlRefIntervalS > 0.0 && dt > 1e-9
            ? Math.Clamp(VirtualControlRefIntervalS / dt, 1.0, VirtualControlShortCap)
            : 1.0;

    /// <summary>
    /// Per-index override of XScale. A missing, too-short or non-positive entry falls back to
    /// XScale at the same index.
    /// </summary>
    public double[]? VirtualControlScale { get; set; } = null;

    /// <summary>Price of a unit of virtual control at interval <paramref name="i"/>.</summary>
    public double VirtualControlScaleOf(int i) =>
        VirtualControlScale is { } s && i < s.Length && s[i] > 0.0 ? s[i] : XScale[i];

    /// <summary>Finer <see cref="VirtualControlScale"/> magnitudes for the first
    /// <see cref="VirtualControlNearIntervals"/> intervals, or <c>null</c>.</summary>
    public double[]? VirtualControlNearScale { get; set; } = null;

    /// <summary>How many near-term intervals <see cref="VirtualControlNearScale"/> replaces.</summary>
    public int VirtualControlNearIntervals { get; set; } = 0;

    /// <summary>Price of a unit of virtual control at interval <paramref name="i"/>,
    /// by position in the solved horizon.</summary>
    public double VirtualControlScaleOf(int i, int k) =>
        k < VirtualControlNearIntervals
        && VirtualControlNearScale is { } n && i < n.Length && n[i] > 0.0
            ? n[i]
            : VirtualControlScaleOf(i);

    public double RcsWeight { get; init; }

    /// <summary>
    /// The three fin arrays may have different lengths. A fin that is missing from an array gets a
    /// zero bound or rate.
    /// </summary>
    public double[]? FinMinDeg { get; init; }
    public double[]? FinMaxDeg { get; init; }
    public double[]? FinRateDegS { get; init; }

    /// <summary>
    /// The fin count is the longest of the three arrays. For example, bound arrays of length 2 and
    /// a rate array of length 4 give 4 fins and NU = 11.
    /// </summary>
    public int FinCount =>
        Math.Max(FinMinDeg?.Length ?? 0, Math.Max(FinMaxDeg?.Length ?? 0, FinRateDegS?.Length ?? 0));

    /// <summary>Control count: thrust, torques and one entry per fin.</summary>
    public int NU => 7 + FinCount;

    /// <summary>Deflection bounds of fin <paramref name="i"/>, degrees; the lower is at most 0,
    /// the upper at least 0.</summary>
    public (double, double) FinBounds(int i)
    {
        // Bounds are clamped so that zero deflection is always inside them. A minimum of +5°
        // becomes 0, and a NaN or missing entry also gives 0.
        double lower = FinMinDeg is { } min && i < min.Length && double.IsFinite(min[i]) ? Math.Min(min[i], 0.0) : 0.0;
        double upper = FinMaxDeg is { } max && i < max.Length && double.IsFinite(max[i]) ? Math.Max(max[i], 0.0) : 0.0;
        return (lower, upper);
    }

    /// <summary>Rate limit of fin <paramref name="i"/>, deg/s; 0 when absent or invalid.</summary>
    public double FinRate(int i) =>
        FinRateDegS is { } r && i < r.Length && double.IsFinite(r[i]) && r[i] > 0.0 ? r[i] : 0.0;

    public double CoastRateWeight { get; init; }
    public double ProximalWeight { get; init; }
    /// <summary>
    /// Coast intervals come first in the horizon: interval m is a coast interval when m &lt;
    /// CoastIntervals.
    /// </summary>
    public int CoastIntervals { get; init; }
    public bool HasCoast => CoastIntervals > 0;
    public double CoastSigmaMin { get; set; }
    public double? CoastSigmaFixed { get; set; }

    public double WDu { get; init; } = 0.2;
    public double FinWeight { get; init; } = 0.001;
    public double WW { get; init; } = 1.0;
    public double SigmaMin { get; set; } = 5.0;
    public double SigmaMax { get; set; } = 25.0;
    public double SigmaScale { get; init; } = 12.0;

    /// <summary>Upper edge for the coast time.</summary>
    public double CoastSigmaMax { get; set; } = 30.0;

    /// <summary>Soft cap on coast time growth, in seconds; -1 models no soft cap.</summary>
    public double CoastGrowthCapS { get; set; } = -1.0;

    /// <summary>The same cap for the final step length; -1 models no soft cap.</summary>
    public double EndGrowthCapS { get; set; } = -1.0;

    /// <summary>State scale used for virtual-control normalization.</summary>
    public double[] XScale { get; init; } = [100, 100, 300, 50, 50, 50, 1, 1, 1, 1, 1, 1, 1, 250000];

    /// <summary>Final vertical-speed magnitude bound (m/s); negative disables.</summary>
    public double VzMax { get; init; } = -1.0;
    /// <summary>
    /// Recomputed from the degree limits on each read. The default 10° gimbal gives tan ≈ 0.1763.
    /// </summary>
    public double TanGimbal => Math.Tan(GimbalMaxDeg * Math.PI / 180.0);
    public double CosTilt => Math.Cos(TiltMaxDeg * Math.PI / 180.0);
    public double SinHalfTilt => Math.Sin(0.5 * TiltMaxDeg * Math.PI / 180.0);
    public double TauRollMax { get; init; } = 100000.0;

    /// <summary>Ground floor h(t) (metres).</summary>
    public double GroundFloor { get; set; } = -1.0;

    /// <summary>Glide slope (deg above horizontal); <=0 disables.</summary>
    public double GlideSlopeDeg { get; init; }
    /// <summary>Penalty per metre of min(0,vz + Cot(theta)*h).</summary>
    public double GlideSlopeWeight { get; init; } = 1e4;
    /// <summary>Penalty per (m/s) of max(0,vz-VzMax).</summary>
    public double VzWeight { get; init; } = 1e4;
    /// <summary>Soft-terminal miss weight; <=0 disables.</summary>
    public double TerminalMissWeight { get; init; }
    /// <summary>Terminal miss price scale (m); <=0 uses XScale[0].</summary>
    public double TerminalMissScaleM { get; init; }
    /// <summary>Terminal speed price scale (m/s); <=0 uses XScale[3].</summary>
    public double TerminalSpeedScaleMs { get; init; }
    /// <summary>Terminal tolerance factors.</summary>
    public double TerminalHeightMissFactor { get; set; } = 1.0;
    public double TerminalSideSpeedFactor { get; set; } = 1.0;

    /// <summary>
    /// Falls back to XScale[0], the first position scale (default 100 m). The speed scale falls
    /// back to XScale[3], the first velocity scale (default 50 m/s).
    /// </summary>
    public double TerminalMissPriceScale => TerminalMissScaleM > 0 ? TerminalMissScaleM : XScale[0];
    public double TerminalSpeedPriceScale => TerminalSpeedScaleMs > 0 ? TerminalSpeedScaleMs : XScale[3];
    public double TerminalSpeedWeight { get; set; }

    /// <summary>Tip-over limit parameters.</summary>
    public double TipGravity { get; set; } = 9.81;
    /// <summary>
    /// TipShare, TipWeight and TipGravity feed the tip-over coefficient in TipLine. A negative
    /// share is treated as 0.
    /// </summary>
    public double TipShare { get; set; } = 0.8;
    public double TipWeight { get; set; } = 2e4;

    /// <summary>Soft terminal attitude/rate prices: per angle unit and per rad/s.</summary>
    public double TerminalAttitudeWeight { get; set; }
    public double TerminalRateWeight { get; set; }

    /// <summary>True when any soft terminal price is active.</summary>
    public bool SoftTerminal =>
        TerminalMissWeight > 0.0 || TerminalSpeedWeight > 0.0
        || TerminalAttitudeWeight > 0.0 || TerminalRateWeight > 0.0;

    /// <summary>Share of a coast interval's duration in the twist price.</summary>
    public double CatchTwistCoastShare { get; init; } = 0.25;
    public double CatchTwistWeight { get; init; }
    public bool CatchTwistEnabled => CatchTwistWeight > 0.0;
    /// <summary>Signed cross term `qCatch_x·qp_z − qCatch_z·qp_x`; it equals `sin(Δψ/2)`.</summary>
    public static double CatchTwist(ReadOnlySpan<double> qf, ReadOnlySpan<double> q) =>
        qf[0] * q[3] - qf[3] * q[0];
    /// <summary>Signed twist between the state and the catcher, degrees; NaN for a zero quaternion.</summary>
    public static double CatchTwistDeg(ReadOnlySpan<double> qf, ReadOnlySpan<double> q)
    {
        // n is the full four-component norm of the state quaternion. fn uses only components 0 and
        // 3 of the catcher quaternion, the same pair that CatchTwist reads.
        double n = Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
        double fn = Math.Sqrt(qf[0] * qf[0] + qf[3] * qf[3]);
        // The clamp keeps rounding from pushing the Asin argument past 1. Because of Abs, the
        // result lies in [0, 180]. Example: qf = (1,0,0,0) and q = (0.9962,0,0,0.0872) give
        // 0.0872, asin of that is 5°, doubled to 10°.
        return n > 0.0 && fn > 0.0
            ? 2.0 * Math.Asin(Math.Clamp(Math.Abs(CatchTwist(qf, q)) / (n * fn), 0.0, 1.0)) * 180.0 / Math.PI
            : double.NaN;
    }
    /// <summary>Node-`k` duration share for the twist price.</summary>
    public double CatchTwistNodeWeight(int k, int n, int coastIntervals, double sigma, double coastSigma)
    {
        // The first node, any index at or past n, and a sigma that is not positive or is NaN all
        // carry no twist price.
        if (!CatchTwistEnabled || k <= 0 || k >= n || !(sigma > 0.0)) return 0.0;
        double share = 0.0;
        // Node k gets half of each interval next to it (m = k−1 and m = k), a trapezoid split. The
        // final node n−1 has only one such interval, so it gets half.
        for (int m = k - 1; m <= k; m++)
        {
            if (m < 0 || m >= n - 1) continue;
            bool coast = m < coastIntervals;
            // Example with n = 11, 2 coast intervals, sigma = 16 and coastSigma = 4: each burn
            // interval lasts 16/8 = 2 and each coast interval 4/2 = 2. Node 2 gets 0.5·2·0.25 from
            // coast interval 1 plus 0.5·2 from burn interval 2, a total of 1.25 before
            // CatchTwistWeight.
            double d = coast
                ? (coastIntervals > 0 ? Math.Max(coastSigma, 0.0) / coastIntervals : 0.0)
                : sigma / Math.Max(n - 1 - coastIntervals, 1);
            share += 0.5 * d * (coast ? CatchTwistCoastShare : 1.0);
        }
        return share * CatchTwistWeight;
    }
    /// <summary>Sigma slopes of the same node-duration stack, per burn and coast second.</summary>
    public void CatchTwistNodeWeightRates(int k, int n, int coastIntervals,
        out double perBurnS, out double perCoastS)
    {
        // The share is linear in sigma and coastSigma, so these are its constant slopes. That is
        // why no sigma check is needed. The interval loop must stay the same as in
        // CatchTwistNodeWeight.
        perBurnS = perCoastS = 0.0;
        if (!CatchTwistEnabled || k <= 0 || k >= n) return;
        for (int m = k - 1; m <= k; m++)
        {
            if (m < 0 || m >= n - 1) continue;
            if (m < coastIntervals) perCoastS += 0.5 * CatchTwistCoastShare / Math.Max(coastIntervals, 1);
            else perBurnS += 0.5 / Math.Max(n - 1 - coastIntervals, 1);
        }
        perBurnS *= CatchTwistWeight;
        perCoastS *= CatchTwistWeight;
    }

    public bool GlideSlopeEnabled => GlideSlopeDeg > 0.0;
    /// <summary>
    /// A VzMax of exactly 0 enables the limit, unlike the other limits, which need a positive
    /// value.
    /// </summary>
    public bool VzLimitEnabled => VzMax >= 0.0;

    /// <summary>Maximum specific-thrust acceleration magnitude (m/s^2); <=0 disables.</summary>
    public double AccelMax { get; init; } = 0.0;
    /// <summary>Penalty per (m/s^2) of max(0,||T|/m|-AccelMax).</summary>
    public double AccelWeight { get; init; } = 300.0;
    public bool AccelLimitEnabled => AccelMax > 0.0;

    /// <summary>Terminal acceleration bound over the last <see cref="TerminalAccelNodes"/>
    /// nodes; 0 disables.</summary>
    public double TerminalAccelMax { get; init; } = 0.0;
    /// <summary>Number of final nodes carrying the terminal acceleration bound.</summary>
    public int TerminalAccelNodes { get; init; } = 0;
    public double TerminalAccelWeight { get; init; } = 1e4;
    public bool TerminalAccelEnabled => TerminalAccelMax > 0.0 && TerminalAccelNodes > 0;

    public CatchCorridorLayout? CatchLayout { get; init; }
    /// <summary>
    /// True only when a layout is present and its Any member reports true.
    /// </summary>
    public bool HasCatch => CatchLayout is { } layout && layout.Any;

    /// <summary>
    /// Returns the first node that carries any acceleration bound, or nodes when none does.
    /// Example: 30 nodes, a 5-node terminal window and no global limit give 25.
    /// </summary>
    public int AccelFirstNode(int nodes) =>
        AccelLimitEnabled ? 0 : TerminalAccelEnabled ? Math.Max(0, nodes - TerminalAccelNodes) : nodes;

    public bool InTerminalAccelWindow(int k, int nodes) =>
        TerminalAccelEnabled && k >= nodes - TerminalAccelNodes;

    /// <summary>
    /// Inside the terminal window the tighter of the two bounds applies. Outside it, AccelMax is
    /// returned even when it is 0 (disabled), so callers should also check AccelLimitEnabled.
    /// </summary>
    public double AccelBoundAt(int k, int nodes) =>
        InTerminalAccelWindow(k, nodes)
            ? (AccelLimitEnabled ? Math.Min(AccelMax, TerminalAccelMax) : TerminalAccelMax)
            : AccelMax;

    /// <summary>
    /// Inside the window the larger of the two weights applies, so the terminal weight can only
    /// raise the price.
    /// </summary>
    public double AccelWeightAt(int k, int nodes) =>
        InTerminalAccelWindow(k, nodes) ? Math.Max(AccelWeight, TerminalAccelWeight) : AccelWeight;

    /// <summary>Maximum body angular rate magnitude (rad/s); <=0 disables.</summary>
    public double RateMaxRadS { get; init; } = 0.0;
    /// <summary>Penalty per (rad/s) of max(0,||omega||-RateMaxRadS).</summary>
    public double RateWeight { get; init; } = 1000.0;
    /// <summary>Whether the rate limit includes the roll axis.</summary>
    public bool RateLimitIncludesRoll { get; init; } = true;
    public bool RateLimitEnabled => RateMaxRadS > 0.0;
    /// <summary>Number of rate components under the limit.</summary>
    public int RateLimitComponents => RateLimitIncludesRoll ? 3 : 2;

    /// <summary>Cot(plain slope) — the steepest line of the umbrella.</summary>
    public double CotGlideSlope =>
        1.0 / Math.Tan(Math.Clamp(GlideSlopeDeg, 0.001, 89.999) * Math.PI / 180.0);

    /// <summary>Progressive tightening-funnel heights (m). Each tier has its own
    /// half-angle (deg).
    /// <c>null</c>: the whole umbrella is <see cref="CotGlideSlope"/>.</summary>
    public double[]? GlideFunnelHeightsM { get; init; }

    /// <summary>Half-angle (deg) of each tier. Set both or neither.</summary>
    public double[]? GlideFunnelHalfAngleDeg { get; init; }

    /// <summary>
    /// Weights glide-funnel violation.
    /// </summary>
    public double GlideFunnelWeight { get; init; } = 10.0;

    /// <summary>Side-speed limit per metre of height over the end, over SideSpeedFloorMs, its excess priced at
    /// SideSpeedWeight per m/s; 0 disables.</summary>
    public double SideSpeedPerM { get; set; } = 0.0;
    public bool SideSpeedEnabled => SideSpeedPerM > 0.0;
    public double SideSpeedFloorMs { get; set; } = 0.3;
    public double SideSpeedWeight { get; set; } = 10.0;

    /// <summary>Extra sink (m/s per metre of side miss); 0 disables.</summary>
    public double SinkPerM { get; set; } = 0.0;
    public bool SinkFunnelEnabled => SinkPerM > 0.0;
    public double SinkFloorMs { get; set; } = 2.0;
    public double SinkWeight { get; set; } = 200.0;

    /// <summary>Descent-rate floor (m/s); 0 disables.</summary>
    public double DescentFloorMs { get; set; } = 0.0;
    public bool DescentFloorEnabled => DescentFloorMs > 0.0;

    public double DescentFloorPerM { get; set; } = 0.5;

    /// <summary>
    /// The floor grows with height at DescentFloorPerM, is never less than the non-negative end
    /// sink, and never exceeds DescentFloorMs. With a 3 m/s cap and 0.5 per metre: height 2 m and
    /// sink 0.5 give 1 m/s, while height 10 m gives 3 m/s.
    /// </summary>
    public double DescentFloorAt(double heightM, double endSinkMs) =>
        Math.Min(DescentFloorMs,
            Math.Max(Math.Max(endSinkMs, 0.0), DescentFloorPerM * Math.Max(heightM, 0.0)));

    public double DescentFloorWeight { get; set; } = 2000.0;

    /// <summary>Weight on flight time.</summary>
    public double TimeWeight { get; set; } = 0.0;

    public double[]? FirstGimbalAnchor { get; set; } = null;

    public bool GlideSlopeProgressive =>
        IsProgressive(GlideFunnelHeightsM, GlideFunnelHalfAngleDeg);

    public double GlideSlopeRunPerMAt(double heightM) =>
        RunPerM(GlideSlopeDeg, GlideFunnelHeightsM, GlideFunnelHalfAngleDeg, heightM);

    /// <summary>Horizontal distance from the centreline to the funnel wall at height.</summary>
    public double GlideSlopeRadiusAt(double heightM) =>
        Radius(GlideSlopeDeg, GlideFunnelHeightsM, GlideFunnelHalfAngleDeg, heightM);

    /// <summary>Valid progressive spec: at least one height, each non-negative and strictly
    /// increasing, with one half-angle in (0, 90) deg each. Anything else is the plain slope.</summary>
    public static bool IsProgressive(double[]? heightsM, double[]? halfAngleDeg)
    {
        // Mismatched lengths, a null array or an empty one fall back to the plain slope.
        if (heightsM is null || heightsM.Length == 0
            || halfAngleDeg is null || halfAngleDeg.Length != heightsM.Length)
            return false;
        for (int i = 0; i < heightsM.Length; i++)
        {
            // The negated comparisons also reject NaN heights and angles.
            if (!(heightsM[i] >= 0) || !(halfAngleDeg[i] > 0.0) || !(halfAngleDeg[i] < 90.0))
                return false;
            if (i > 0 && !(heightsM[i] > heightsM[i - 1]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Clamping the angle into (0.001°, 89.999°) keeps the cotangent finite and positive.
    /// </summary>
    private static double Cot(double deg) =>
        1.0 / Math.Tan(Math.Clamp(deg, 0.001, 89.999) * Math.PI / 180.0);

    /// <summary>Frustum slopes with joints at every height: tier i is an annulus between
    /// the bounding cones at h_{i-1} and h_i, the top tier is a cylinder whose slope
    /// repeats the last one, and the result is kept non-decreasing and clamped into
    /// [0, plain].</summary>
    private static double[] Slopes(double plainDeg, double[] heightsM, double[] halfAngleDeg)
    {
        // s holds one slope per tier plus a final entry for the cylinder above the top height.
        int n = heightsM.Length;
        double plain = Cot(plainDeg);
        var s = new double[n + 1];
        double prevZ = 0.0, prevR = 0.0;
        for (int i = 0; i < n; i++)
        {
            double rAt = heightsM[i] * Math.Tan(halfAngleDeg[i] * Math.PI / 180.0);
            // Tier slope = change in cone radius over the change in height. This equality only
            // fails for a first height of 0, where the cone's own tangent is used.
            s[i] = heightsM[i] > prevZ
                ? (rAt - prevR) / (heightsM[i] - prevZ)
                : Math.Tan(halfAngleDeg[i] * Math.PI / 180.0);
            prevZ = heightsM[i];
            prevR = rAt;
        }
        // The cylinder slope is at least the tangent of the last half-angle.
        s[n] = Math.Max(s[n - 1], Math.Tan(halfAngleDeg[n - 1] * Math.PI / 180.0));
        // A running maximum makes the slopes non-decreasing upward, and then each is capped at the
        // plain cotangent. Heights [10, 50] with angles [60°, 30°] give raw [1.732, 0.289, 0.577],
        // which becomes [1.732, 1.732, 1.732].
        for (int j = 0; j <= n; j++)
            s[j] = Math.Min(Math.Max(s[j], j > 0 ? s[j - 1] : 0.0), plain);
        return s;
    }

    /// <summary>Cot(theta) of the funnel at height: the plain slope without a progressive
    /// spec, else the slope of the tier holding the height.</summary>
    public static double RunPerM(double plainDeg, double[]? heightsM, double[]? halfAngleDeg, double heightM)
    {
        // Picks the first tier whose joint is above the height. Heights below 0 use tier 0, and
        // heights above the top joint use the cylinder entry.
        if (!IsProgressive(heightsM, halfAngleDeg)) return Cot(plainDeg);
        double[] s = Slopes(plainDeg, heightsM!, halfAngleDeg!);
        for (int i = 0; i < heightsM!.Length; i++)
            if (heightM < heightsM[i]) return s[i];
        return s[heightsM.Length];
    }

    /// <summary>Horizontal distance from the axis to the funnel wall at height:
    /// the running integral of the slopes — frustum tiers, then a cylinder above
    /// the top joint.</summary>
    public static double Radius(double plainDeg, double[]? heightsM, double[]? halfAngleDeg, double heightM)
    {
        // Without a progressive spec the wall is a straight cone. A negative height gives a
        // negative radius.
        if (!IsProgressive(heightsM, halfAngleDeg)) return Cot(plainDeg) * heightM;
        double[] s = Slopes(plainDeg, heightsM!, halfAngleDeg!);
        // Below ground, tier 0's slope is extended linearly.
        if (heightM <= 0.0) return s[0] * heightM;
        double r = 0.0, prevZ = 0.0;
        for (int i = 0; i < heightsM!.Length; i++)
        {
            // Adds up each tier's slope times the part of its height span below heightM. With
            // joints [10, 50] and slopes [1, 2, 3]: a height of 30 gives 10 + 40 = 50, and a
            // height of 70 gives 10 + 80 + 60 = 150.
            double dz = Math.Min(heightM, heightsM[i]) - prevZ;
            r += s[i] * dz;
            if (heightM <= heightsM[i]) return r;
            prevZ = heightsM[i];
        }
        return r + s[heightsM.Length] * (heightM - prevZ);
    }

    /// <summary>Lower throttle bound (N).</summary>
    public double Tmin => ThrottleFloor * Tmax;

    public int Nodes { get; init; } = 30;

    public double Tmax { get; init; } = 6e6;
    /// <summary>
    /// With the defaults, Tmin = 0.4 · 6e6 = 2.4e6 N.
    /// </summary>
    public double ThrottleFloor { get; init; } = 0.4;

    /// <summary>Fraction of the throttle range the plan may use.</summary>
    public double PlanThrustShare { get; set; } = 1.0;
    public double PlanTorqueShare { get; init; } = 1.0;
    public double PlanRcsShare { get; init; } = 1.0;

    /// <summary>Gimbal deflection limit (deg).</summary>
    public double GimbalMaxDeg { get; init; } = 10.0;
    public double RhoVc { get; init; } = 1e5;
    /// <summary>
    /// Reference length for VirtualControlIntervalWeight. A 0.1 s interval gets weight 3.5, and
    /// intervals of 0.35 s or longer get 1.
    /// </summary>
    public double VirtualControlRefIntervalS { get; set; } = 0.35;
    public double TipRadiusM { get; set; }
    public double TipHeightM { get; set; }
    public double TipInertiaKgM2 { get; set; } = 0.0;
    public bool TipLimit { get; set; } = false;

    /// <summary>True when the tip-over limit applies; <c>k</c> and <c>alpha</c> are its
    /// coefficients.</summary>
    public bool TipLine(double massKg, out double k, out double alpha)
    {
        // H is the distance to the tip point. The Max guards keep alpha finite when r is negative
        // or h is zero.
        double r = TipRadiusM, h = TipHeightM, H = Math.Sqrt(r * r + h * h);
        alpha = Math.Atan2(Math.Max(r, 0.0), Math.Max(h, 1e-6));
        // A negative TipShare is treated as 0, which gives k = 0.
        k = Math.Sqrt(Math.Max(TipShare, 0.0) * (TipInertiaKgM2 + massKg * H * H) * massKg * TipGravity * H);
        // k and alpha are always written. They are meaningful only when this returns true, which
        // needs the flag set, positive geometry, inertia, mass and gravity, and a finite positive
        // k.
        return TipLimit && r > 0.0 && h > 0.0 && TipInertiaKgM2 > 0.0 && massKg > 0.0 && TipGravity > 0.0 && double.IsFinite(k) && k > 0.0;
    }

    /// <summary>Seconds before the terminal node over which the terminal tilt and rate
    /// phase prices ramp in; 0 = off.</summary>
    public double TerminalPhaseS { get; set; } = 0.0;
    public double TerminalPhaseTiltWeight { get; set; } = 0.0;
    public double TerminalPhaseRateWeight { get; set; } = 0.0;

    /// <summary>Ramped share of node k's burn interval for the terminal phase price, in
    /// sigma units; the first burn node and the final node get half.</summary>
    public double TerminalPhaseShare(int k, int n, int coastIntervals, double sigma, double coastSigma)
    {
        // Coast nodes get nothing, as do a disabled phase and a sigma that is not positive.
        if (!(TerminalPhaseS > 0.0) || k < coastIntervals || !(sigma > 0.0)) return 0.0;
        // left is the time remaining from node k to the final node, as given by
        // Scvx6DofSolver.NodeTime.
        double left = Scvx6DofSolver.NodeTime(n - 1, n, coastIntervals, sigma, coastSigma)
                    - Scvx6DofSolver.NodeTime(k, n, coastIntervals, sigma, coastSigma);
        // The ramp is 0 at TerminalPhaseS or more before the end and 1 at the final node. Squaring
        // it makes the rise quadratic: with a 4 s phase and 2 s left, the ramp is 0.5 and the
        // factor 0.25.
        double ramp = Math.Clamp(1.0 - left / TerminalPhaseS, 0.0, 1.0);
        double chord = sigma / Math.Max(n - 1 - coastIntervals, 1);
        // Trapezoid ends: the first burn node and the final node get half a chord. With sigma =
        // 16, n = 11 and 2 coast intervals, the chord is 2, so nodes 2 and 10 get 1.
        double unit = k == coastIntervals || k == n - 1 ? 0.5 * chord : chord;
        return ramp * ramp * unit;
    }

    /// <summary>Tip-over / gimbal-lock tilt limit (deg from vertical).</summary>
    public double TiltMaxDeg { get; init; } = 30.0;

    public double[]? RcsMaxPosNm { get; init; }
    public double[]? RcsMaxNegNm { get; init; }

    /// <summary>
    /// Missing, NaN or non-positive limits become 0, so that axis has no thruster torque in that
    /// direction.
    /// </summary>
    private static double Bound(double[]? limits, int i) =>
        limits is not null && i < limits.Length && double.IsFinite(limits[i]) && limits[i] > 0.0
            ? limits[i]
            : 0.0;

    /// <summary>Positive and negative thruster torque bounds on <paramref name="axis"/>.</summary>
    public (double, double) RcsBounds(int axis) =>
        (Bound(RcsMaxPosNm, axis), Bound(RcsMaxNegNm, axis));

    public bool TorqueDemand { get; init; }
    public double DemandTorquePerN { get; init; }
    public double DemandRollPerN { get; init; }

    /// <summary>Torque bounds on <paramref name="axis"/>, widened by the thrust-proportional
    /// demand torque when enabled.</summary>
    public (double, double) ControlTorqueBounds(int axis, double thrust)
    {
        // Thruster bounds come first. The demand torque, proportional to thrust, is then added to
        // both directions.
        var (pos, neg) = RcsBounds(axis);
        if (!TorqueDemand) return (pos, neg);
        // Axes 0 and 1 use DemandTorquePerN and axis 2 uses DemandRollPerN. Negative thrust adds
        // nothing. Example: 0.5 per N at 6e6 N adds 3e6 to each side.
        double demand = (axis < 2 ? DemandTorquePerN : DemandRollPerN) * Math.Max(thrust, 0.0);
        return (pos + demand, neg + demand);
    }

    public double GimbalArm { get; init; }

    public double[]? UScale { get; init; } = null;

    /// <summary>Control scales, one per control.</summary>
    public double[] ResolvedUScale
    {
        get
        {
            // Lateral scale = Tmax times (gimbal tangent plus trim magnitude), or 1% of Tmax when
            // the tangent is not positive. With the defaults and no trim this is about 1.058e6.
            double lateralScale = Tmax * TanGimbal > 0 ? Tmax * (TanGimbal + GimbalTrim) : 0.01 * Tmax;
            double rollBound = TauRollMax;
            // The default lists the two lateral thrust components, Tmax and the roll bound, in
            // that order.
            double[] u = UScale ?? [lateralScale, lateralScale, Tmax, rollBound];
            // A UScale covering every control is returned as the same array, without a copy.
            if (u.Length >= NU) return u;
            var scale = new double[NU];
            // Only the first four entries are copied. Any UScale entries beyond index 3 are
            // replaced below, and if UScale has fewer than four entries the rest stay 0.
            Array.Copy(u, scale, Math.Min(u.Length, 4));
            // Fallback scale for any torque axis with no bound, not only the roll axis.
            double roll = TauRollMax > 0.0 && double.IsFinite(TauRollMax) ? TauRollMax : 1.0;
            for (int dim = 0; dim < 3; dim++)
            {
                // Bounds are evaluated at full thrust, so the demand torque is at its largest.
                var (pos, neg) = ControlTorqueBounds(dim, Tmax);
                double limit = Math.Max(pos, neg);
                // Gimbal-arm torque is added only without demand torque and with a positive arm.
                // Axes 0 and 1 use full-thrust gimbal torque, and roll uses TauRollMax.
                double resolved = TorqueDemand || !(GimbalArm > 0.0) ? 0.0
                    : dim < 2 ? Tmax * TanGimbal * GimbalArm : Math.Max(TauRollMax, 0.0);
                scale[4 + dim] = limit > 0 ? limit + resolved : roll;
            }
            for (int i = 0; i < FinCount; i++)
            {
                var (minBound, maxBound) = FinBounds(i);
                // A fin is scaled by the larger magnitude of its two bounds. A fin fixed at 0 gets
                // scale 1.
                double limit = Math.Max(-minBound, maxBound);
                scale[7 + i] = limit > 0 ? limit : 1.0;
            }
            return scale;
        }
    }

    /// <summary>Sine of half a degree: one degree of attitude as a quaternion component.</summary>
    public static readonly double TerminalAttitudePriceQuat = Math.Sin(Math.PI / 180 / 2);
    /// <summary>Phase tilt scale: one degree as a quaternion component.</summary>
    public static readonly double PhaseTiltScaleQuat = Math.Sin(Math.PI / 180 / 2);
    /// <summary>Twist scale: one degree as a quaternion component.</summary>
    public static readonly double CatchTwistScale = Math.Sin(Math.PI / 180 / 2);
}
