/*
 * Buffers flight rows for one owning caller in static state and appends them to a CSV file in
 * batches. Start claims the log, picks a file name, writes the header lines into the buffer and
 * resets the counters. On each step the caller asks Due whether a row is wanted, builds an
 * EntryRow and passes it to Row, which formats it and calls Flush every fifty rows. Stop flushes
 * what is left and releases ownership. Every public call checks the owner, so another vehicle's
 * calls are ignored unless its lease has lapsed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

// Per-entry-run CSV log of the entry guidance, one file per run.
internal static class EntryLog
{
    /// <summary>
    /// At one row per 0.1 s, fifty rows is about five seconds of flight between file writes, and
    /// rows still in the buffer reach the file only through a later Flush.
    /// </summary>
    private const int FlushEveryRows = 50;
    /// <summary>
    /// Counts consecutive failures only, because a successful write resets the count to zero.
    /// </summary>
    private const int MaxFailedFlushes = 3;
    // One regular row per RowIntervalS of flight.
    internal const double RowIntervalS = 0.1;
    /// <summary>
    /// Cleared by Stop, by a failed Start and by Flush after repeated write failures. Due and Row
    /// do nothing while it is false.
    /// </summary>
    internal static bool Enabled { get; private set; }
    // The vehicle whose entry is being logged, so two live flights do not mix their files. An owner that
    // has not logged for StaleOwnerMs is stale, and a fresh Start from another owner takes the log over.
    internal static object? Owner { get; private set; }

    /// <summary>
    /// Holds the header lines and every row not yet written. Each flush attempt empties it, whether
    /// the write succeeds or fails.
    /// </summary>
    private static readonly StringBuilder _rows = new();
    /// <summary>
    /// Flush writes to this path. It is set only by Start, so after Stop it still names the last
    /// run's file, and Path mirrors it for callers.
    /// </summary>
    private static string _path = "";
    internal static string Path { get; private set; } = "";
    // Last start or write error.
    internal static string LastError { get; private set; } = "";
    /// <summary>
    /// Counts data rows only, not header lines, so the first write happens after fifty rows and
    /// carries the header with it.
    /// </summary>
    private static int _pendingRows;
    private static int _failedFlushes;
    // Flight time of the owner's last row, for the Due throttle.
    private static double _lastRow = double.NegativeInfinity;
    // Wall-clock tick of the owner's last row, stamped from Environment.TickCount64 rather than the flight
    // clock, so the staleness check does not depend on the flight clock.
    private static long _lastRowTick;
    private const long StaleOwnerMs = 5000;

    // Owner-gated start. Another owner's live log (the 5 s lease has not run out) blocks the start rather
    // than forking the log into two files; the same owner restarting stops and begins afresh and returns
    // true. Existing file names are never overwritten: a name that is already taken gets a numeric suffix.
    internal static bool Start(object owner, string vehicleName, string bodyName)
    {
        // The nested else belongs to the inner if. For example, if owner A last wrote a row at
        // tick 10000, owner B is refused at tick 13000 because 3000 is under 5000. At tick 16000
        // A's run is stopped under A's own identity, which flushes A's rows to A's file.
        if (Enabled && Owner != null && Owner != owner)
            if (Environment.TickCount64 - _lastRowTick < StaleOwnerMs) return false;
            else Stop(Owner);
        try
        {
            // This must run before _path changes, so a same-owner restart flushes the old run into
            // the old file. For any other owner, or when the log is already disabled, it does
            // nothing.
            Stop(owner);
            var dir = System.IO.Path.Combine(Constants.DocumentsFolderPath, "navbox-logs");
            Directory.CreateDirectory(dir);
            // Local time to the second. Two runs started in the same second share a stamp, which
            // is why the loop below adds a suffix.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var name = stamp;
            // Tries stamp-entry.csv, then stamp-1-entry.csv, stamp-2-entry.csv and so on, and
            // keeps the first name that has no file. The file itself is created only by the first
            // Flush.
            for (int k = 1; File.Exists(System.IO.Path.Combine(dir, name + "-entry.csv")); k++) name = stamp + "-" + k.ToString();
            _path = System.IO.Path.Combine(dir, name + "-entry.csv");
            Path = _path;
            _rows.Clear();
            // Header lines start with "#" so a reader can skip them as comments before the column
            // line.
            _rows.AppendLine("# navbox entry guidance run " + name + "   vehicle: " + vehicleName + "   body: " + bodyName);
            _rows.AppendLine("# accelerations in m/s^2, site frame: meas* is the measured non-gravitational acceleration, pred* the model's at the thrust axis flown, without the learned bias (predLiftBody, predSideBody: at the body axis), live* the game's own aerodynamic force on the craft as it is (KsaAeroSweep.TryLiveAero) over its mass; drag is along the airflow, lift along the thrust axis's predicted lift, side across both. meas - live is what is not aerodynamic; live - pred is the model's error");
            _rows.AppendLine("# rcsFlowKgS, rcsFiring: the RCS as fired this step, whoever commanded it (the stock flight computer or AFC's own attitude controller); ownAtt = AFC's own attitude controller flew (AttitudeController), its ac* columns in the model's axes (x, y across, z the thrust axis), N m: demand = feedback + gyroscopic - air, air its feedforward, surf what the control surfaces gave, rcsAsk/rcs what the RCS was asked for and gave, int the integral term; fins = control surfaces the controller drives, finNCmd the deflection commanded this step and finNDeg where the surface was when it was commanded, degrees (the first four); alphaRf/betaRf the air as the body meets it, retrograde-first as the aero tables read it (alpha = atan2(u_z, -u_x), beta = atan2(u_y, -u_x), u the craft's velocity through the air in body axes), degrees; rollOffset the glide's roll from the held wings-level one (UpdateGlideRoll), degrees, and rollMoment/rollMomentBest the air's rolling moment at the held roll and at the roll it heads for, N m");
            _rows.AppendLine("# angles in degrees; past = flown beyond the command along its angle of attack (+ away from the airflow); lag = flown along the command's motion (- behind it); aeroAccel = predicted aero moment / transverse inertia, rad/s^2, + turning the craft further off the airflow");

            // The order of these names must match the append order in Row exactly. A new column
            // goes in here and at the same position there.
            _rows.AppendLine(string.Join(",",
                "t", "phase", "onPlan", "alt", "speed", "mach", "q",
                "alphaAsked", "alphaSent", "alphaFlown", "offAsked",
                "pastDeg", "sideDeg", "lagDeg", "cmdTurnDegS", "bodyRateDegS",
                "trimDeg", "trimPastDeg",
                "fcErrX", "fcErrY", "fcErrZ", "fcDeadband",
                "rcsAuthX", "rcsAuthY", "rcsAuthZ", "tvcAuthY", "tvcAuthZ",
                "cmFlown", "aeroMomentNm", "inertiaT", "aeroAccel", "aeroOverRcs",
                "throttle", "dragScale", "biasAccel", "refusals", "axisOffsetDeg", "alphaBody",
                "tnm", "rollDeg", "measDrag", "measLift", "measSide",
                "predDrag", "predLift", "predLiftBody", "predSideBody", "liveOk", "liveDrag", "liveLift", "liveSide", "liveMomentNm", "bodyAero",
                "rollHoldErrDeg", "rollRateDegS", "rollAccelDegS2", "rollIzz",
                "rollNetNm", "rollAirNm", "rollRcsNm", "rollResidNm",
                "rcsRollPosNm", "rcsRollNegNm", "physDtS",
                "pitchNetNm", "pitchIntNm", "pitchAirNm", "pitchAirDtNm", "pitchRcsNm",
                "yawNetNm", "yawIntNm", "yawAirNm", "yawAirDtNm", "yawRcsNm",
                "rollIntNm", "rollAirDtNm",
                "liveMxNm", "liveMyNm", "liveMzNm", "predMxNm", "predMyNm", "predMzNm", "solveWaitMs", "solveRunMs",
                "rcsFlowKgS", "rcsFiring", "ownAtt",
                "acErrDeg", "acRateErrDegS", "acDeadband", "acAirKnown",
                "acDemandX", "acDemandY", "acDemandZ", "acAirX", "acAirY", "acAirZ",
                "acSurfX", "acSurfY", "acSurfZ", "acRcsAskX", "acRcsAskY", "acRcsAskZ",
                "acRcsX", "acRcsY", "acRcsZ", "acRcsFlowKgS", "acIntX", "acIntY", "acIntZ",
                "fins", "fin1Cmd", "fin2Cmd", "fin3Cmd", "fin4Cmd", "fin1Deg", "fin2Deg", "fin3Deg", "fin4Deg",
                "alphaRfDeg", "betaRfDeg", "rollOffsetDeg", "rollMomentNm", "rollMomentBestNm",
                "solver"));
            _pendingRows = 0;
            _failedFlushes = 0;
            // Negative infinity makes the first Due call true whatever the flight time.
            _lastRow = double.NegativeInfinity;
            // Stamping now gives the new owner the full five-second lease before its first row
            // arrives.
            _lastRowTick = Environment.TickCount64;
            LastError = "";
            // Ownership and Enabled are set only after the directory, name and header steps have
            // all succeeded.
            Owner = owner;
            Enabled = true;
            return true;
        }
        catch (Exception e)
        {
            // If anything above throws, the log is left disabled and unowned, and the buffered
            // header lines are cleared by the next Start.
            Enabled = false;
            Owner = null;
            LastError = e.Message;
            return false;
        }
    }

    // Owner-gated like Start; an unowned log can still be stopped by anyone.
    internal static void Stop(object owner)
    {
        // A call from a non-owner is ignored. Flush runs before Enabled is cleared, so the final
        // partial batch reaches the file.
        if (!Enabled || (Owner != null && Owner != owner)) return;
        Flush();
        Enabled = false;
        Owner = null;
    }

    // True when this owner's next regular row is wanted, once per RowIntervalS, so the caller can skip
    // gathering a row that would not be written.
    internal static bool Due(object owner, double t)
        => Enabled && Owner == owner && t - _lastRow >= RowIntervalS - 1e-9;

    /// <summary>
    /// One row's worth of values, passed to Row by in-reference. Non-finite doubles become empty
    /// cells, and the fin arrays may be null or any length.
    /// </summary>
    internal struct EntryRow
    {
        public double T, Alt, Speed, Mach, Q;
        public string Phase, Solver;
        public bool OnPlan;
        public double AlphaAsked, AlphaSent, AlphaFlown, OffAsked;
        public double PastDeg, SideDeg, LagDeg, CmdTurnDegS, BodyRateDegS;
        public double TrimDeg, TrimPastDeg;
        public double FcErrX, FcErrY, FcErrZ, FcDeadband;
        public double RcsAuthX, RcsAuthY, RcsAuthZ, TvcAuthY, TvcAuthZ;
        public double CmFlown, AeroMomentNm, InertiaT, AeroAccel, AeroOverRcs, Throttle, DragScale, BiasAccel;
        public int Refusals;
        public double AxisOffsetDeg, AlphaBody;
        public double RollDeg, MeasDrag, MeasLift, MeasSide;
        public double PredDrag, PredLift, PredLiftBody, PredSideBody;
        public bool Tnm;
        public bool LiveOk;
        public double LiveDrag, LiveLift, LiveSide, LiveMomentNm;
        public double RollHoldErrDeg, RollRateDegS, RollAccelDegS2, RollIzz;
        public double RollNetNm, RollAirNm, RollRcsNm, RollResidNm;
        public double RcsRollPosNm, RcsRollNegNm, PhysDtS;
        public double PitchNetNm, PitchIntNm, PitchAirNm, PitchAirDtNm, PitchRcsNm;
        public double YawNetNm, YawIntNm, YawAirNm, YawAirDtNm, YawRcsNm;
        public double RollIntNm, RollAirDtNm;
        public double LiveMx, LiveMy, LiveMz, PredMx, PredMy, PredMz;
        public double SolveWaitMs, SolveRunMs;
        public bool BodyAero;
        public double RcsFlowKgS;
        public int RcsFiring;
        public bool OwnAtt, AcDeadband, AcAirKnown;
        public double AcErrDeg, AcRateErrDegS, AcRcsFlowKgS;
        public Brutal.Numerics.double3 AcDemand, AcAir, AcSurf, AcRcsAsk, AcRcs, AcInt;
        public double[] FinCommandDeg, FinNowDeg;
        public double AlphaRfDeg, BetaRfDeg, RollOffsetDeg, RollMomentNm, RollMomentBestNm;
    }

    // Appends one row for the owner; the buffer is flushed every FlushEveryRows rows.
    internal static void Row(object owner, in EntryRow r)
    {
        // Rows from anyone other than the current owner are dropped without error.
        if (!Enabled || Owner != owner) return;
        try
        {
            // These two stamps drive both the Due throttle and the staleness lease that another
            // owner's Start checks.
            _lastRow = r.T;
            _lastRowTick = Environment.TickCount64;
            var sb = _rows;
            // Phase goes through Csv, so any commas or quotes in it cannot shift the columns.
            F(sb, r.T); sb.Append(Csv(r.Phase)).Append(',');
            sb.Append(r.OnPlan ? 1 : 0).Append(',');
            F(sb, r.Alt); F(sb, r.Speed); F(sb, r.Mach); F(sb, r.Q);
            F(sb, r.AlphaAsked); F(sb, r.AlphaSent); F(sb, r.AlphaFlown); F(sb, r.OffAsked);
            F(sb, r.PastDeg); F(sb, r.SideDeg); F(sb, r.LagDeg); F(sb, r.CmdTurnDegS); F(sb, r.BodyRateDegS);
            F(sb, r.TrimDeg); F(sb, r.TrimPastDeg);
            F(sb, r.FcErrX); F(sb, r.FcErrY); F(sb, r.FcErrZ); F(sb, r.FcDeadband);
            F(sb, r.RcsAuthX); F(sb, r.RcsAuthY); F(sb, r.RcsAuthZ); F(sb, r.TvcAuthY); F(sb, r.TvcAuthZ);
            F(sb, r.CmFlown); F(sb, r.AeroMomentNm); F(sb, r.InertiaT); F(sb, r.AeroAccel); F(sb, r.AeroOverRcs);
            F(sb, r.Throttle); F(sb, r.DragScale); F(sb, r.BiasAccel);
            sb.Append(r.Refusals).Append(',');
            F(sb, r.AxisOffsetDeg); F(sb, r.AlphaBody);
            sb.Append(r.Tnm ? 1 : 0).Append(',');
            F(sb, r.RollDeg); F(sb, r.MeasDrag); F(sb, r.MeasLift); F(sb, r.MeasSide);
            F(sb, r.PredDrag); F(sb, r.PredLift); F(sb, r.PredLiftBody); F(sb, r.PredSideBody);
            sb.Append(r.LiveOk ? 1 : 0).Append(',');
            F(sb, r.LiveDrag); F(sb, r.LiveLift); F(sb, r.LiveSide); F(sb, r.LiveMomentNm);
            sb.Append(r.BodyAero ? 1 : 0).Append(',');
            F(sb, r.RollHoldErrDeg); F(sb, r.RollRateDegS); F(sb, r.RollAccelDegS2); F(sb, r.RollIzz);
            F(sb, r.RollNetNm); F(sb, r.RollAirNm); F(sb, r.RollRcsNm); F(sb, r.RollResidNm);
            F(sb, r.RcsRollPosNm); F(sb, r.RcsRollNegNm); F(sb, r.PhysDtS);
            F(sb, r.PitchNetNm); F(sb, r.PitchIntNm); F(sb, r.PitchAirNm); F(sb, r.PitchAirDtNm); F(sb, r.PitchRcsNm);
            F(sb, r.YawNetNm); F(sb, r.YawIntNm); F(sb, r.YawAirNm); F(sb, r.YawAirDtNm); F(sb, r.YawRcsNm);
            F(sb, r.RollIntNm); F(sb, r.RollAirDtNm);
            F(sb, r.LiveMx); F(sb, r.LiveMy); F(sb, r.LiveMz); F(sb, r.PredMx); F(sb, r.PredMy); F(sb, r.PredMz);
            F(sb, r.SolveWaitMs); F(sb, r.SolveRunMs);
            F(sb, r.RcsFlowKgS); sb.Append(r.RcsFiring).Append(',');
            sb.Append(r.OwnAtt ? 1 : 0).Append(',');
            F(sb, r.AcErrDeg); F(sb, r.AcRateErrDegS);
            sb.Append(r.AcDeadband ? 1 : 0).Append(',');
            sb.Append(r.AcAirKnown ? 1 : 0).Append(',');
            F(sb, r.AcDemand.X); F(sb, r.AcDemand.Y); F(sb, r.AcDemand.Z);
            F(sb, r.AcAir.X); F(sb, r.AcAir.Y); F(sb, r.AcAir.Z);
            F(sb, r.AcSurf.X); F(sb, r.AcSurf.Y); F(sb, r.AcSurf.Z);
            F(sb, r.AcRcsAsk.X); F(sb, r.AcRcsAsk.Y); F(sb, r.AcRcsAsk.Z);
            F(sb, r.AcRcs.X); F(sb, r.AcRcs.Y); F(sb, r.AcRcs.Z);
            F(sb, r.AcRcsFlowKgS);
            F(sb, r.AcInt.X); F(sb, r.AcInt.Y); F(sb, r.AcInt.Z);
            // The fins cell holds the full array length, while exactly four cells follow for each
            // array. For example, a length of 2 writes "2", two values and two empty cells, and
            // entries past the fourth are not written.
            sb.Append(r.FinCommandDeg?.Length ?? 0).Append(',');
            for (int k = 0; k < 4; k++)
                F(sb, r.FinCommandDeg != null && k < r.FinCommandDeg.Length ? r.FinCommandDeg[k] : double.NaN);
            for (int k = 0; k < 4; k++)
                F(sb, r.FinNowDeg != null && k < r.FinNowDeg.Length ? r.FinNowDeg[k] : double.NaN);
            F(sb, r.AlphaRfDeg); F(sb, r.BetaRfDeg); F(sb, r.RollOffsetDeg); F(sb, r.RollMomentNm); F(sb, r.RollMomentBestNm);
            // Solver is the last column. It gets no trailing comma, unlike every F cell, before
            // the line ends.
            sb.Append(Csv(r.Solver)).AppendLine();
            // Counts this row toward the batch size and writes the batch once it reaches
            // FlushEveryRows.
            if (++_pendingRows >= FlushEveryRows) Flush();
        }
        catch (Exception e) { LastError = e.Message; }
    }

    // Appends the buffered rows to the file. A failed write drops the pending rows and records the error;
    // MaxFailedFlushes consecutive failures (disk full, file locked) disable the run.
    private static void Flush()
    {
        // An empty buffer leaves the failure count and the file untouched.
        if (_rows.Length == 0) return;
        try
        {
            // Appends to the file and creates it if it does not exist yet, which is how the header
            // reaches disk on the first write.
            File.AppendAllText(_path, _rows.ToString());
            _rows.Clear();
            _pendingRows = 0;
            _failedFlushes = 0;
        }
        catch (Exception e)
        {
            // Failed rows are dropped rather than kept for a retry, so the buffer cannot keep
            // growing. The third failure in a row turns the log off, while Owner stays set until a
            // later Start.
            _rows.Clear();
            _pendingRows = 0;
            LastError = e.Message;
            if (++_failedFlushes >= MaxFailedFlushes) Enabled = false;
        }
    }

    /// <summary>
    /// "R" with the invariant culture gives a round-trip value with a '.' decimal point, so a
    /// locale comma cannot split a cell. NaN and infinities become an empty cell, and every value
    /// ends with a comma.
    /// </summary>
    private static void F(StringBuilder sb, double v) { sb.Append(double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : ""); sb.Append(','); }
    /// <summary>
    /// Null or empty becomes an empty, unquoted cell. Otherwise the value is wrapped in quotes with
    /// inner quotes doubled, so a"b is written as "a""b".
    /// </summary>
    private static string Csv(string s) => string.IsNullOrEmpty(s) ? "" : "\"" + s.Replace("\"", "\"\"") + "\"";
}
