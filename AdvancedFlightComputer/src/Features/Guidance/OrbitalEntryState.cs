/*
 * Holds what the orbital entry action keeps between frames: phase and pending engage or stop
 * flags, aerodynamic sweep jobs and trim, a worker with its published plan, the aim-seek substage,
 * display and diagnostic values, a trajectory trace and a nested BellyflopState. Reset clears the
 * solve, sweep, display and trace fields, disposes the worker and resets the nested bellyflop
 * state. DisposeAim separately tears down the aim-seek substage, whose fields Reset does not
 * touch.
 */
using System.Collections.Generic;
using AdvancedFlightComputer.Guidance.Scvx.Bellyflop;
using AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

// All of the orbital entry action's state.
internal sealed class OrbitalEntryState
{
    /// <summary>
    /// Stages of the aim-seek substage; None is both the default and what DisposeAim sets.
    /// </summary>
    public enum AimSteps : int
    {
        None = 0,
        Search = 1,
        Check = 2,
        Ready = 3
    }

    public GuidanceWindow.OrbitalEntryPhase Phase;
    public bool EngagePending;
    public bool StopPending;

    public double3 RollRefCci;

    internal AttitudeController.Report Attitude;
    internal bool AttitudeOwn;
    public double3 PrevNoseCci;
    public double3 PrevRollRefCci;
    public double3 TargetRateCci;
    public KsaAeroSweep.Job AeroJob;
    public KsaAeroSweep.Job TablesJob;
    public bool TablesReady;
    public KsaAeroSweep.BellySweep TrimRows;
    public bool FlapTrimDone;
    public KsaAeroSweep.Result Aero;
    public EntryTrim Trim;
    public Ksa3DofWorker Worker;
    /// <summary>
    /// Marked volatile, so a plan or result written from another thread is seen by the next read
    /// without a lock.
    /// </summary>
    public volatile EntryPlan Plan;
    public volatile EntryPlanner.Result Pending;

    // Aim-seek substage
    public AimSteps AimStage;
    public double AimShiftM;
    public int AimTries;
    public KsaAeroSweep.Job AimJob;
    public KsaAeroSweep.Result AimAero;
    public EntryTrim AimTrim;
    public string AimTrimKey = "";
    public EntryModel AimModel;
    public Ksa3DofWorker AimWorker;
    public AimCheckSlot AimCheck;
    public double AimDeparture;
    public double AimStartE;
    public double AimStartRangeM;
    public double AimCrossM;
    public double AimShortM;
    public double AimLongM;
    public double AimTargetM;
    public double[] AimStartX;
    public double3? AimVelocity;
    public double AimCoastRangeM;
    public double AimCoastS;

    public int Solves;
    public int Refusals;

    public bool BellyflopDirect;
    public bool RetroAsked;
    public bool ChutesArmed;
    public bool HoldLatched;
    public double3 HoldNoseCci;
    public double3 HoldBellyCci;
    public double LastSolveMs;

    // Display state between solves
    public EntryTracker Tracker;
    public EntryTracker.Output Last;
    /// <summary>
    /// Negative infinity puts the first scheduled time before any finite clock value.
    /// </summary>
    public double NextSolveAt = double.NegativeInfinity;
    public string LastRefusal = "";
    /// <summary>
    /// NaN marks values not computed yet, and Reset puts them back to NaN.
    /// </summary>
    public double PredictedStartS = double.NaN;
    public double HeatFloorKWm2 = double.NaN;
    public double HeatFloorSpeedMs = double.NaN;

    // Trajectory diagnostic
    public double DragMs2, LiftToDrag, HdotMs, SpeedMs, AltitudeM, RangeM, CrossrangeM, Mach, AlphaDeg;
    public double Energy;
    public double LastStep = double.NaN;
    /// <summary>
    /// The scales start at 1.0, the neutral factor, and Reset restores that.
    /// </summary>
    public double DensityScale = 1.0;
    public double LiftToDragScale = 1.0;
    public double RangeShortM = double.NaN;
    public double RangeLongM = double.NaN;
    public double PlanAt = double.NaN;
    public double DragErrorF = double.NaN;
    public double3 AeroAccelCci;
    public bool AeroAccelKnown;
    public int Reversals;
    public int Reach;
    public double GreatCircleM;
    public double BankFlownDeg;
    public double AlphaFlownDeg;
    public double DragModelMs2;
    public double HeadingErrorDeg;

    // In-flight trajectory samples
    public readonly record struct TrajSample(double SpeedMs, double RangeM, double DragMs2, double DragRefMs2, double BankDeg, double AltitudeM, double Mach);
    /// <summary>
    /// The list is readonly, so Reset empties it in place instead of replacing it.
    /// </summary>
    public readonly List<TrajSample> Trace = new List<TrajSample>();
    public double NextTraceAt = double.NegativeInfinity;
    public object TrajLayout;
    public bool TrajWindowClosed;

    public string Status = "";
    public bool StatusWarn;

    public void SetStatus(string text, bool warn = false) { Status = text; StatusWarn = warn; }

    public void Reset()
    {
        // The nested bellyflop state is reset first, which also disposes its own worker.
        Bellyflop.Reset();
        // The worker is disposed before it is dropped; the null-conditional covers the case where
        // none was started.
        Worker?.Dispose();
        Worker = null;
        Plan = null;
        Pending = null;
        Trim = null;
        AeroJob = null;
        TablesJob = null;
        TablesReady = false;
        TrimRows = null;
        FlapTrimDone = false;
        Aero = null;
        // The belly axis fields are declared further down but are cleared here with the rest.
        BellyAxisName = "";
        BellyIndex = -1;
        NextSolveAt = double.NegativeInfinity;
        Solves = Refusals = 0;
        BellyflopDirect = RetroAsked = ChutesArmed = HoldLatched = false;
        LastRefusal = "";
        LastSolveMs = 0;
        PredictedStartS = double.NaN;
        HeatFloorKWm2 = HeatFloorSpeedMs = double.NaN;
        Tracker = null;
        Last = default;
        LastStep = double.NaN;
        DensityScale = LiftToDragScale = 1.0;
        Reversals = 0;
        Reach = 0;
        RangeShortM = RangeLongM = double.NaN;
        PlanAt = double.NaN;
        Attitude = default;
        AttitudeOwn = false;
        Trace.Clear();
        StopPending = false;
        RollRefCci = new double3();
        // Vectors go back to the zero vector, not to NaN like the scalar fields.
        PrevNoseCci = PrevRollRefCci = TargetRateCci = new double3();
        NextTraceAt = double.NegativeInfinity;
        TrajLayout = null;
        TrajWindowClosed = false;
        DragErrorF = double.NaN;
    }

    public void DisposeAim()
    {
        // Does for the aim-seek fields what Reset does for the main ones; numeric aim values such
        // as AimStartRangeM and AimCoastS are left as they are.
        AimWorker?.Dispose();
        AimWorker = null;
        AimJob = null;
        AimAero = null;
        AimTrim = null;
        AimTrimKey = "";
        AimModel = null;
        AimCheck = null;
        AimVelocity = null;
        AimStage = AimSteps.None;
        AimShiftM = 0;
        AimTries = 0;
    }

    public string BellyAxisName = "";
    public int BellyIndex = -1;
    /// <summary>
    /// The field is readonly, so the same BellyflopState instance lives as long as this object and
    /// is reset in place.
    /// </summary>
    public readonly BellyflopState Bellyflop = new();

    public sealed class AimCheckSlot
    {
        public EntryPlanner.Result Result;
    }
}
