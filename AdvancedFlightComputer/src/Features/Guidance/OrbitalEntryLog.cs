/*
 * Records one orbital entry as a CSV of flight rows and a companion CSV of every solved plan. Both
 * are buffered in memory and appended to files. Start picks a unique timestamped name, writes the
 * header comments and column names, and records an owner; Row, Plan, Due and Stop act only for
 * that owner. Row flushes both buffers every forty rows, and Stop flushes whatever remains. Every
 * exception is caught, so disk failures never reach the caller, and a failed Start leaves logging
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// One CSV of one orbital entry: a header recording the set-up, then a row every half second of
/// flown time, into the NavBox logs folder. A failure to open it leaves logging off.
/// </summary>
internal static class OrbitalEntryLog
{
    /// <summary>
    /// Holds header and rows until Flush appends them and clears the buffer.
    /// </summary>
    private static readonly StringBuilder _rows = new();
    /// <summary>
    /// Holds plan rows; these are only written when row flushing or Stop triggers Flush.
    /// </summary>
    private static readonly StringBuilder _plans = new();
    private static string _path = "";
    private static string _plansPath = "";
    /// <summary>
    /// Flight-clock time of the last row; negative infinity makes the first Due call true.
    /// </summary>
    private static double _lastRow = double.NegativeInfinity;
    internal static string Path { get; private set; } = "";

    internal const double RowIntervalS = 0.5;

    /// <remarks>
    /// Column names are unit-exact even where headers are terse: every column holds SI units
    /// unless the name says otherwise (km = km, deg = deg, m/s = m/s, m = m). Vectors are three
    /// columns named x/y/z.
    /// </remarks>
    internal static readonly string[] Columns =
    {
        "t", "phase", "alt", "speed", "mach", "gammaDeg", "q", "energy",
        "energyF", "rangeKm", "downKm", "crossKm", "headingErrDeg", "reversalBandDeg",
        "rangeShortKm", "rangeLongKm", "planRangeKm", "reach",
        "drag", "dragRef", "dragMax", "dragMin", "dragModel", "hdot", "hdotRef", "ldMeas", "ldModel",
        "ldScale", "rhoScale",
        "uRef", "uCmd", "bankRef", "bankTarget", "bankCmd", "bankFlown",
        "side", "reversing", "overbank", "liftUp", "liftDown",
        "alphaCmd", "alphaFlown", "attErrDeg", "attRateErrDegS", "ownAtt", "airKnown",
        "demandX", "demandY", "demandZ", "airX", "airY", "airZ", "surfX", "surfY", "surfZ",
        "rcsX", "rcsY", "rcsZ", "rcsAskX", "rcsAskY", "rcsAskZ", "rcsFlowKgS",
        "spareAccXDegS2", "spareAccYDegS2", "spareAccZDegS2", "bankAccDegS2",
        "saturated", "rcsAxes", "rcsFiring", "bfPitchDeg", "bfBankDeg", "bfYawDeg",
        "bfPlanMissM", "bfPlanEndS", "bfFallKm", "bfForceScale", "bfCmdPitchDeg", "bfCmdBankDeg", "bfCmdYawDeg",
        "fins", "fin1Cmd", "fin2Cmd", "fin3Cmd", "fin4Cmd", "fin1Deg", "fin2Deg", "fin3Deg", "fin4Deg",
        "plan", "planConverged", "planAgeS", "planMissKm", "planDefect", "planIter", "planMs",
        "solves", "refusals", "tablesReady", "massDropKg",
        "status"
    };

    /// <summary>
    /// True only between a successful Start and the matching Stop.
    /// </summary>
    internal static bool Enabled { get; private set; }

    /// <summary>Whoever opened the current log: another owner starting a log closes it first.</summary>
    internal static object? Owner { get; private set; }
    /// <summary>
    /// Start resets this to NaN; it is set elsewhere.
    /// </summary>
    internal static double StartMassKg { get; set; } = double.NaN;

    /// <param name="owner">The object that started the logging and may stop it.</param>
    /// <param name="setup">Every number the run was flown WITH, one line of the header.</param>
    internal static bool Start(object owner, string vehicleName, string bodyName, string setup)
    {
        // Another owner's log is stopped first, so its buffered rows are flushed to its own files
        // before the paths change.
        if (Enabled && Owner != null && Owner != owner)
        {
            Stop(Owner);
        }
        try
        {
            // One log per entry, never one forever: the previous one is flushed and closed FIRST.
            Stop(owner);
            string folder = System.IO.Path.Combine(KSA.Constants.DocumentsFolderPath, "navbox-logs");
            Directory.CreateDirectory(folder);
            // The stamp is local time to the second; a second start within the same second becomes
            // stamp-1, a third stamp-2.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string name = stamp;
            int attempt = 1;
            // Only the main CSV is checked for a name clash; the plans file takes the same name.
            while (File.Exists(System.IO.Path.Combine(folder, name + "-orbital-entry.csv")))
            {
                name = stamp + "-" + attempt;
                attempt++;
            }
            _path = System.IO.Path.Combine(folder, name + "-orbital-entry.csv");
            _plansPath = System.IO.Path.Combine(folder, name + "-orbital-entry-plans.csv");
            Path = _path;
            // The previous log was stopped above, so clearing here drops only what Flush could not
            // write.
            _rows.Clear();
            _rows.AppendLine("# navbox orbital entry run " + name + "   vehicle: " + vehicleName +
                             "   body: " + bodyName);
            _rows.AppendLine("# " + setup);
            _rows.AppendLine("# SI unless named; angles deg. range = great circle to the site, down/cross its split " +
                             "along and across the ground track (cross + = site to the left), " +
                             "rangeShort/Long = the corridor at this energy: the range left flying the most drag the limits allow / " +
                             "the least the craft can hold (the TRAJ lines). reach: 0 inside, +1 site too close (high energy), -1 too far (low energy)");
            _rows.AppendLine("# drag measured from the game's own aero force; dragModel = the planner's model at this state (air x1); " +
                             "bank + = lift to the right; *Flown read off the craft's body axes; " +
                             "demand/air/surf/rcs = AFC's attitude controller, body axes, N m; " +
                             "fins: commanded and present deflections, the first four");
            _rows.AppendLine("# rcsFlowKgS = the attitude controller's own count of the RCS flow " +
                             "(what it commanded or credited); massDropKg = the craft's mass lost since " +
                             "the first row, kg, measured: with the engines off, the propellant the RCS burned");
            StartMassKg = double.NaN;
            // The column names follow the '#' comment lines, so a reader must skip those lines
            // before the header.
            _rows.AppendLine(string.Join(",", Columns));
            _plans.Clear();
            _plans.AppendLine("# plans of run " + name + ": one block per published plan; " +
                              "s = range to go at the node, short/long = the corridor");
            // Twenty fields per plan node, matching the order Plan writes them in.
            _plans.AppendLine("solve,t,converged,k,e,speed,alt,gammaDeg,sKm,u,bankRef,drag,dragMax,dragMin,floorAlt,shortKm,longKm,hdot,mach,ld");
            _pendingRows = 0;
            _lastRow = double.NegativeInfinity;
            _lastRowTick = Environment.TickCount64;
            Owner = owner;
            Enabled = true;
        }
        catch (Exception)
        {
            // Any failure while opening leaves logging off with no owner.
            Enabled = false;
            Owner = null;
        }
        return Enabled;
    }

    /// <summary>
    /// At one row per half second, forty rows is about twenty seconds of flown time between writes.
    /// </summary>
    private const int FlushEveryRows = 40;
    private static int _pendingRows;

    /// <summary>Ends the log iff <paramref name="owner"/> opened it -- an owner going away
    /// must not cut a log a newer one still owns.</summary>
    internal static void Stop(object owner)
    {
        // && binds tighter than ||, so this returns when logging is off, or when an owner is set
        // and differs from the caller.
        if (!Enabled || Owner != null && Owner != owner)
        {
            return;
        }
        Flush();
        Enabled = false;
        Owner = null;
    }

    /// <summary>
    /// The 1e-9 slack keeps a row due when floating-point rounding leaves the gap just short of 0.5
    /// s, for example 0.4999999999.
    /// </summary>
    internal static bool Due(object owner, double t) => Enabled && Owner == owner && t - _lastRow >= RowIntervalS - 1e-9;

    internal static void Row(object owner, double t, List<double> values, string status)
    {
        if (!Enabled || Owner != owner)
        {
            return;
        }
        try
        {
            // The interval advances before anything is written, so a failing write does not make
            // the next call due at once.
            _lastRow = t;
            _lastRowTick = Environment.TickCount64;
            foreach (double value in values)
            {
                // Every value is followed by a comma, so the status lands in the last column;
                // values must follow the order of Columns, one fewer than its length.
                F(_rows, value);
            }
            // The status is quoted when needed because it is free text.
            _rows.Append(Csv(status)).AppendLine();
            if (++_pendingRows >= FlushEveryRows)
            {
                Flush();
            }
        }
        catch (Exception)
        {
        }
    }


    private const long StaleOwnerMs = 5000;
    private static long _lastRowTick;
    /// <summary>One solved plan, every node of it: what the solve produced, for comparing it with the run then.</summary>
    /// <param name="solve">Which published plan this is of the run: 0 first.</param>
    /// <param name="t">The flight clock at its epoch (node 0), seconds.</param>
    internal static void Plan(object owner, int solve, double t, EntryPlan p)
    {
        // A null plan is ignored.
        if (!Enabled || Owner != owner || p == null)
        {
            return;
        }
        try
        {
            // One row is written per plan node.
            for (int k = 0; k < p.Count; k++)
            {
                StringBuilder b = _plans;
                b.Append(solve).Append(',');
                F(b, t);
                // Converged is compared with false, so an unknown (null) result is written as 1.
                b.Append(p.Converged != false ? 1 : 0).Append(',').Append(k).Append(',');
                F(b, p.E[k]); F(b, p.SpeedMs[k]); F(b, p.AltitudeM[k]);
                // Gamma is converted from radians to degrees.
                F(b, p.Gamma[k] * 180d / Math.PI);
                // S is scaled by BodyRadius and divided by 1000 to give kilometres: S 0.01 with a
                // radius of 600000 gives 6.
                F(b, p.S[k] * p.BodyRadius / 1000d); F(b, p.U[k]);
                // The reference bank is sampled from the plan at this node's energy.
                F(b, p.At(p.E[k]).BankRefDeg);
                F(b, p.DragMs2[k]); F(b, p.DragMaxMs2[k]); F(b, p.DragMinMs2[k]);
                F(b, p.FloorAltitudeM[k]); F(b, p.RangeShortM[k] / 1000d); F(b, p.RangeLongM[k] / 1000d);
                F(b, p.HdotMs[k]); F(b, p.Mach[k]);
                // The last field is written without F, so no trailing comma ends the line.
                b.Append(p.LiftToDrag[k].ToString("G6", CultureInfo.InvariantCulture)).AppendLine();
            }
        }
        catch (Exception)
        {
        }
    }


    /// <summary>Writes the pending rows. IO failure is swallowed: logging must never take down the loop.</summary>
    private static void Flush()
    {
        try
        {
            // The paths are empty until the first Start, so nothing is written before then.
            if (_rows.Length > 0 && _path.Length > 0)
            {
                File.AppendAllText(_path, _rows.ToString());
                _rows.Clear();
            }
            if (_plans.Length > 0 && _plansPath.Length > 0)
            {
                File.AppendAllText(_plansPath, _plans.ToString());
                _plans.Clear();
            }
            // The pending count resets after any successful flush, even if only plans were
            // written.
            _pendingRows = 0;
        }
        catch (Exception)
        {
        }
    }

    private static void F(StringBuilder sb, double v)
    {
        // A non-finite value leaves the field empty but still writes its comma.
        if (double.IsFinite(v))
        {
            sb.Append(v.ToString("G6", CultureInfo.InvariantCulture));
        }
        sb.Append(',');
    }

    private static readonly char[] CsvSpecial = { ',', '"', '\n' };
    /// <summary>
    /// Quotes a field that contains a comma, quote or newline, doubling any inner quotes: a"b,c
    /// becomes "a""b,c".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny(CsvSpecial) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}
