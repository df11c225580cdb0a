/*
 * Allocates node-blocked buffers once for a given node count, then Fill runs the case's dynamics
 * linearization at every node about the reference state and control, writing each node's results
 * into its own slice in place.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>
/// One pass of the dynamics over the trajectory: for each node the linearization
/// F_i, A_i, B_i about the reference (x̄_i, ū_i), as column-major matrices.
/// All flat, node-blocked.
/// </summary>
internal sealed class Linearization
{
    /// <summary>
    /// Per node, F holds 7 entries, A a 7×7 block, B a 7×3 block and DPhi 7 entries, and node i
    /// starts at i times its block size; n must be at least c.N or the spans in Fill throw.
    /// </summary>
    public readonly double[] F, A, B, DPhi;

    // The body-axis force W(x, u) with its Jacobians (∂W/∂x and ∂W/∂u
    // column-major per node) and the body-axis dynamic pressure with its
    // attitude gradient.
    public readonly double[] W, JwX, JwU, Q, Jq;

    public Linearization(int n)
    {
        F = new double[n * 7];
        A = new double[n * 7 * 7];
        B = new double[n * 7 * 3];
        DPhi = new double[n * 7];
        W = new double[n * 3];
        JwX = new double[n * 3 * 7];
        JwU = new double[n * 3 * 3];
        Q = new double[n];
        Jq = new double[n * 7];
    }

    public void Fill(AscentCase c, double[] xbar, double[] ubar, double phiBar = 0)
    {
        // DPhi slices are passed only when the plane-turn range is non-empty and the dynamics has
        // a body force; otherwise a default span goes in and DPhi keeps its previous contents.
        bool sd = c.PlaneTurnMin < c.PlaneTurnMax && c.Dyn.HasBodyForce;
        for (int i = 0; i < c.N; i++)
            c.Dyn.Linearize(
                xbar.AsSpan(i * 7, 7), ubar.AsSpan(i * 3, 3), i,
                F.AsSpan(i * 7, 7),
                A.AsSpan(i * 7 * 7, 49),
                B.AsSpan(i * 7 * 3, 21),
                W.AsSpan(i * 3, 3),
                JwX.AsSpan(i * 3 * 7, 21),
                JwU.AsSpan(i * 3 * 3, 9),
                out Q[i],
                Jq.AsSpan(i * 7, 7),
                phiBar,
                sd ? DPhi.AsSpan(i * 7, 7) : default);
    }
}
