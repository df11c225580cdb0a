/*
 * Turns a three-axis torque demand into per-disk duty values by building a linear program from the
 * disk tables and handing it to RcsLpSolver. The caller fills Torque, Flow and Force for each
 * disk, then calls Allocate with the demand, optional per-axis priority weights and a duty span.
 * Allocate clears the span, solves, filters the answer and sums the achieved torque, force and
 * flow into a Result. Only Torque and Flow shape the solution; Force is just summed into the
 * report.
 */
using AdvancedFlightComputer.Features.RcsTranslation;

namespace AdvancedFlightComputer.Features.RcsTorque;

/// <summary>
/// Allocates a body-frame ATTITUDE TORQUE demand across firing RCS disks (mirroring
/// RcsTranslationPlanner / RcsLpSolver). Each firing disk i has a unit torque direction (3×N matrix
/// <see cref="Torque"/>) and a scalar mass-flow rate <see cref="Flow"/>[i] (kg/s). The LP decides the duty
/// in [0,1] per disk so the summed torque matches the demanded 3-axis torque at minimum mass flow.
/// Importance-priority shortfall columns let the pilot dump a low-priority axis before a high-priority
/// one when both can't be won at once.
/// Variables: u_0..u_{N-1} ∈[0,1], p_0..p_{N-1} ≥0, then 2 shortfall columns per axis (positive and negative error).
/// Objective: min Σ flow_i·u_i + 1000·(dearest flow-per-Nm)·(Σ w_k·shortfall_k).
/// </summary>
internal sealed class RcsTorqueAllocator
{
    /// <summary>
    /// Prices one N·m of shortfall at 1000 times the flow the costliest usable disk spends per N·m,
    /// so covering the demand with disks is normally far cheaper than leaving error.
    /// </summary>
    private const double ShortfallPriceFactor = 1000.0;

    /// <summary>
    /// Minimum duty for a disk to be commanded — below this it commands zero, matching the translation
    /// lane's <c>NormalizeDuty</c> noise-floor filter. Without this the LP's numerical dust gets relayed
    /// as a nonzero duty, so near a steady state the torque solver could never report idling.
    /// </summary>
    internal const double DutyFloor = 0.0001;

    public int Count { get; }

    /// <summary>Per-disk force, body FRD: 3 × N, force component j for disk i at [3·i + j].</summary>
    public double[] Force { get; }

    /// <summary>Per-disk unit torque, body FRD: 3 × N, torque component j for disk i at [3·i + j].</summary>
    public double[] Torque { get; }

    /// <summary>Per-disk mass-flow rate (kg/s).</summary>
    public double[] Flow { get; }

    /// <summary>
    /// The arrays start zeroed, so every disk is unusable until the caller writes a positive Flow
    /// and a non-zero Torque for it.
    /// </summary>
    public RcsTorqueAllocator(int count)
    {
        Count = count;
        Force = new double[3 * count];
        Torque = new double[3 * count];
        Flow = new double[count];
    }

    /// <summary>A disk is usable if it has positive finite flow and its torque direction is non-zero.</summary>
    private bool Usable(int i)
    {
        // Zero, negative, NaN or infinite flow makes the disk unusable, and Allocate then pins its
        // duty to zero.
        if (Flow[i] <= 0d || !double.IsFinite(Flow[i]))
            return false;
        // An L1 sum is enough to test for a non-zero direction, and NaN or infinite components
        // fail the finite check.
        double magnitude = Math.Abs(Torque[3 * i]) + Math.Abs(Torque[3 * i + 1]) + Math.Abs(Torque[3 * i + 2]);
        return magnitude > 0d && double.IsFinite(magnitude);
    }

    /// <summary>
    /// Takes the largest Flow[i] over the Euclidean torque length among usable disks; for example,
    /// 0.02 kg/s at 0.5 N·m gives 0.04. With no usable disk it returns 1.0, so the shortfall price
    /// stays positive.
    /// </summary>
    private double DearestFlowPerNm()
    {
        double dearest = 0d;
        for (int i = 0; i < Count; i++)
        {
            if (!Usable(i))
                continue;
            double magnitude = Math.Sqrt(Torque[3 * i] * Torque[3 * i] + Torque[3 * i + 1] * Torque[3 * i + 1] + Torque[3 * i + 2] * Torque[3 * i + 2]);
            dearest = Math.Max(dearest, Flow[i] / magnitude);
        }
        return dearest > 0d ? dearest : 1.0;
    }

    public Result Allocate(double demandX, double demandY, double demandZ, ReadOnlySpan<double> priority, Span<double> duty)
    {
        // Clearing first means a failed solve leaves every duty at zero. The span must hold at
        // least Count entries.
        duty.Clear();

        int n = Count;
        // Rows 0–2 balance torque per axis, and rows 3..3+n−1 bound each disk's duty. Columns are
        // u_0..u_{n−1}, then slacks p_0..p_{n−1}, then six shortfall columns. The matrix is stored
        // by column, with row r of column c at c·rowCount + r.
        int rowCount = 3 + n;
        int columnCount = 2 * n + 6;
        double[] constraints = new double[rowCount * columnCount];
        double[] cost = new double[columnCount];
        double[] rhs = new double[rowCount];

        rhs[0] = demandX;
        rhs[1] = demandY;
        rhs[2] = demandZ;

        for (int i = 0; i < n; i++)
        {
            bool usable = Usable(i);
            for (int j = 0; j < 3; j++)
                constraints[i * rowCount + j] = usable ? Torque[3 * i + j] : 0.0;
            // u_i + p_i = 1 with p_i ≥ 0 caps the duty at 1. For an unusable disk the right side
            // is 0, which forces both u_i and p_i to 0.
            constraints[i * rowCount + 3 + i] = 1.0;
            constraints[(n + i) * rowCount + 3 + i] = 1.0;
            rhs[3 + i] = usable ? 1.0 : 0.0;
            cost[i] = usable ? Flow[i] : 0.0;
        }

        double shortfallCost = ShortfallPriceFactor * DearestFlowPerNm();
        for (int k = 0; k < 3; k++)
        {
            // A missing, zero or negative priority counts as 1. A larger weight makes that axis's
            // error dearer, so weights (5, 1, 1) leave error on Y or Z before X.
            double weight = priority.Length > k && priority[k] > 0d ? priority[k] : 1.0;
            // columns 2n+2k and 2n+2k+1 are the positive and negative shortfall of axis k.
            int columnBase = 2 * n + 2 * k;
            // Torque row k reads Σ T·u + s⁺ − s⁻ = demand_k, so error of either sign can absorb
            // the unmet part.
            constraints[columnBase * rowCount + k] = 1.0;
            constraints[(columnBase + 1) * rowCount + k] = -1.0;
            cost[columnBase] = weight * shortfallCost;
            cost[columnBase + 1] = weight * shortfallCost;
        }

        double[]? optimal = RcsLpSolver.Solve(rowCount, columnCount, constraints, cost, rhs);
        // Returns default, whose Solved is false and whose totals are all zero; the duty span is
        // already cleared.
        if (optimal is null)
            return default;

        double torqueX = 0d, torqueY = 0d, torqueZ = 0d;
        double forceX = 0d, forceY = 0d, forceZ = 0d;
        double flowKgS = 0d;
        int firing = 0;
        for (int i = 0; i < n; i++)
        {
            // Clamping removes solver round-off outside [0,1], and the floor drops dust such as
            // 0.00005 to zero so it isn't counted as firing.
            double value = Math.Clamp(optimal[i], 0.0, 1.0);
            if (value < DutyFloor)
                value = 0d;
            duty[i] = value;
            if (value <= 0d)
                continue;
            firing++;
            torqueX += Torque[3 * i] * value;
            torqueY += Torque[3 * i + 1] * value;
            torqueZ += Torque[3 * i + 2] * value;
            forceX += Force[3 * i] * value;
            forceY += Force[3 * i + 1] * value;
            forceZ += Force[3 * i + 2] * value;
            flowKgS += Flow[i] * value;
        }

        // Measured after filtering, so ShortfallNm is the Euclidean length of demand minus
        // achieved torque; for example, demand (1,0,0) and achieved (0.8,0,0) give 0.2.
        double errorX = demandX - torqueX;
        double errorY = demandY - torqueY;
        double errorZ = demandZ - torqueZ;

        return new Result(true, torqueX, torqueY, torqueZ, forceX, forceY, forceZ, flowKgS, Math.Sqrt(errorX * errorX + errorY * errorY + errorZ * errorZ), firing);
    }

    /// <summary>
    /// The most torque the disks give about one body axis in one sense (<paramref name="sign"/> +1 or
    /// −1) while the other two axes stay balanced: the demand is set past every disk's reach together,
    /// the other axes' error is priced 1000 times dearer, and the achieved torque, flow and force are
    /// read back. No usable disk gives a zero authority.
    /// </summary>
    public AxisAuthority Characterise(int axis, int sign)
    {
        double reach = 0d;
        for (int i = 0; i < Count; i++)
        {
            if (Usable(i))
                reach += Math.Sqrt(Torque[3 * i] * Torque[3 * i] + Torque[3 * i + 1] * Torque[3 * i + 1] + Torque[3 * i + 2] * Torque[3 * i + 2]);
        }
        if (!(reach > 0d))
            return default;
        Span<double> demand = stackalloc double[3];
        Span<double> priority = stackalloc double[3] { 1000.0, 1000.0, 1000.0 };
        demand[axis] = 2.0 * reach * Math.Sign(sign);
        priority[axis] = 1.0;
        Span<double> duty = Count <= 256 ? stackalloc double[Count] : new double[Count];
        Result result = Allocate(demand[0], demand[1], demand[2], priority, duty);
        double achieved = Math.Sign(sign) * (axis == 0 ? result.TorqueX : axis == 1 ? result.TorqueY : result.TorqueZ);
        if (!result.Solved || !(achieved > 0d))
            return default;
        return new AxisAuthority(achieved, result.FlowKgS / achieved, result.ForceX / achieved, result.ForceY / achieved, result.ForceZ / achieved);
    }

    /// <summary>
    /// Holds the totals from one Allocate call; a default value means the solver found no solution.
    /// </summary>
    public readonly record struct Result(
        bool Solved,
        double TorqueX,
        double TorqueY,
        double TorqueZ,
        double ForceX,
        double ForceY,
        double ForceZ,
        double FlowKgS,
        double ShortfallNm,
        int Firing);

    /// <summary>
    /// Single-axis torque authority: maximum torque, flow per N·m and force per N·m on each body axis.
    /// </summary>
    public readonly record struct AxisAuthority(double MaxTorqueNm, double FlowPerNm, double ForcePerNmX, double ForcePerNmY, double ForcePerNmZ);
}
