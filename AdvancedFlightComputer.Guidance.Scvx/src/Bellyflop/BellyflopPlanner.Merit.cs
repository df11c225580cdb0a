/*
 * The bellyflop planner's nonlinear merit: the subproblem's own prices applied to a shot
 * trajectory, so the ratio test compares like with like. It adds the control cost, the priced miss
 * of the site, the penalty on the scaled dynamics defects and on the end height's gap to the
 * target, the cross-line cost, the approach-cone charge of the flagged nodes and the lateral
 * cone's excess.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

public sealed partial class BellyflopPlanner
{
    /// <summary>
    /// The merit of states <paramref name="x"/> and controls <paramref name="u"/> with interval defects
    /// <paramref name="def"/>, at the prices fixed for the pass.
    /// </summary>
    private static double Merit(BellyflopModel model, BellyflopConfig cfg, double[,] x, double[,] u, double[,] def,
        int N, double[] yawW, double[,] quad, bool[] cone)
    {
        double j = ControlCost(cfg, u, N, yawW, quad);
        // The miss is priced as the subproblem prices its split parts: the L1 sum of the end's
        // horizontal coordinates.
        j += cfg.MissWeight / 1000.0 * (Math.Abs(x[N - 1, 0]) + Math.Abs(x[N - 1, 1]));
        double penalty = 0.0;
        for (int k = 0; k < N - 1; k++)
            for (int i = 0; i < NX; i++) penalty += Math.Abs(def[k, i]) / XS[i];
        Span<double> end = stackalloc double[NX];
        for (int i = 0; i < NX; i++) end[i] = x[N - 1, i];
        penalty += Math.Abs(model.Altitude(end) - cfg.TargetAltitude) / XS[2];
        j += cfg.PenaltyWeight * penalty;
        j += CrossCost(model, cfg, x, N);
        double conePrice = ConeNodePrice(cfg, cone);
        for (int k = 0; k < N; k++) if (cone[k]) j += conePrice * ConeExcess(cfg, x, k);
        if (cfg.LateralConeDeg > 0) j += cfg.LateralConeWeight / 1000.0 * LateralConeExcess(model, cfg, x, N);
        return j;
    }
}
