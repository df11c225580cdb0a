/*
 * Holds the bellyflop phase state: a worker and the plans and models it publishes, warm-start
 * data, solve and refusal counters, terminal range and aim geometry, attitude and command targets,
 * and touchdown handoff timing. Reset disposes the worker and returns the solve, command and
 * handoff fields to their start values. It keeps the same planner instance.
 */
using Brutal.Numerics;
using KSA;
using AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

namespace AdvancedFlightComputer.Features.Guidance;

public sealed class BellyflopState
{
    public Ksa3DofWorker Worker;
    public volatile BellyflopPlan Plan;
    /// <summary>
    /// These volatile fields may be written from another thread; readers see the latest reference
    /// without a lock.
    /// </summary>
    public volatile BellyflopPlanner.Result Pending;
    public volatile BellyflopModel Model;
    public readonly BellyflopPlanner Planner = new BellyflopPlanner();

    // Warm solve: the last plan solved, accepted or refused, and the model the pending answer was built on.
    public volatile BellyflopPlan Warm;
    public volatile BellyflopModel PendingModel;
    /// <summary>
    /// Positive infinity means no miss has been measured yet, so any measured miss compares
    /// smaller.
    /// </summary>
    public double PendingFlownMissM = double.PositiveInfinity;
    public double ForceScale = 1.0;
    public bool ForceScaleKnown;
    public double NextSolveAt = double.NegativeInfinity;
    public int Solves;
    public int Refusals;
    public int RefusedInRow;
    public string LastRefusal = "";
    public double3 BearingLocal;
    public double TerminalRangeM;
    public double3 AimOffsetLocal;
    public double TerminalShortM = double.NaN;
    public double TerminalLongM = double.NaN;

    // Attitude hold. NaN = no pose.
    public double PitchDeg = double.NaN, BankDeg = double.NaN, YawDeg = double.NaN;

    // Closed-loop targets this controller is tracking
    public double CmdAlpha = double.NaN, CmdBeta = double.NaN, CmdPsi = double.NaN, CmdAt = double.NaN;
    /// <summary>
    /// The rates start at zero rather than NaN, and Reset puts them back to zero.
    /// </summary>
    public double CmdAlphaRate, CmdBetaRate, CmdPsiRate;
    public double BankHoldDeg = double.NaN;

    // Touchdown handoff
    public string TouchdownHandoff;
    /// <summary>
    /// Negative infinity lets the first retry time pass any clock check.
    /// </summary>
    public double TouchdownHandoffRetryAt = double.NegativeInfinity;
    public double TouchdownStandbyAt = double.NaN;
    public double StandbyReadyAt = double.NaN;
    public bool SurfaceWaitLogged;
    public bool LandingGroupSettled;
    public bool TouchdownStandby;
    public bool NoPlanWavedOff;
    public bool TouchdownHandoffForced;

    public void Reset()
    {
        Worker?.Dispose();
        Worker = null;
        Plan = null;
        Pending = null;
        Model = null;
        PendingModel = null;
        PendingFlownMissM = double.PositiveInfinity;
        Warm = null;
        ForceScale = 1.0;
        ForceScaleKnown = false;
        NextSolveAt = double.NegativeInfinity;
        // RefusedInRow is zeroed along with the totals, so after a reset the run of refusals
        // starts fresh.
        Solves = Refusals = RefusedInRow = 0;
        LastRefusal = "";
        BearingLocal = new double3();
        TerminalRangeM = 0;
        TerminalShortM = TerminalLongM = double.NaN;
        PitchDeg = BankDeg = YawDeg = double.NaN;
        TouchdownHandoff = null; TouchdownHandoffRetryAt = double.NegativeInfinity; TouchdownStandby = false; TouchdownHandoffForced = false;
        CmdAlpha = CmdBeta = CmdPsi = CmdAt = double.NaN;
        CmdAlphaRate = CmdBetaRate = CmdPsiRate = 0;
        BankHoldDeg = double.NaN;
        SurfaceWaitLogged = false;
        LandingGroupSettled = false;
        // NaN times mark that no standby has begun.
        TouchdownStandbyAt = StandbyReadyAt = double.NaN;
        NoPlanWavedOff = TouchdownHandoffForced = false;
    }
}
