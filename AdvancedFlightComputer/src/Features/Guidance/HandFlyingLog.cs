/*
 * Start creates the file and writes the header at once, returning null on any failure so that a
 * run can go on without a log. Row formats one line into a buffer and appends the buffer to the
 * file every FlushRows rows; Close appends whatever is left. Nothing holds the file open between
 * writes.
 */
using System.Globalization;
using System.Text;
using AdvancedFlightComputer.Core;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// One CSV per hand-flying run in Documents/navbox-logs. Each row holds the time, key
/// states, share, spare acceleration, the model and flown rates in the control frame,
/// the lead, then the attitude controller's own report (error, rate error, what demand
/// became). Rows are written every 40 and on close; a crash keeps what was flushed.
/// </summary>
internal sealed class HandFlyingLog
{
    private const int FlushRows = 40;
    private readonly string _path;
    private readonly StringBuilder _rows = new();
    private int _pending;

    /// <summary>
    /// Only Start constructs, so every instance's file already holds its header.
    /// </summary>
    private HandFlyingLog(string path)
    {
        _path = path;
    }

    internal static HandFlyingLog? Start(Vehicle vehicle, double share)
    {
        try
        {
            var dir = Path.Combine(Constants.DocumentsFolderPath, "navbox-logs");
            Directory.CreateDirectory(dir);
            // Local time to the second, with invariant culture so the name has no locale-specific
            // digits.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var path = Path.Combine(dir, stamp + "-hand-flying.csv");
            var log = new HandFlyingLog(path);
            log._rows.AppendLine($"# AFC manual intervention, craft '{vehicle.Id}', rate share at start {share:F2}");
            log._rows.AppendLine("# model axes: x, y across, z along the thrust axis (roll); keys -1/0/+1 roll, pitch, yaw in stock's control frame; deg, deg/s, deg/s2, N m");
            log._rows.AppendLine("t,keyRoll,keyPitch,keyYaw,share,spareX,spareY,spareZ,cmdX,cmdY,cmdZ,flownX,flownY,flownZ,leadDeg,errDeg,rateErrDegS,demandX,demandY,demandZ,surfX,surfY,surfZ,rcsX,rcsY,rcsZ,rcsFlowKgS,saturated,rcsAxes");
            // The header goes to disk right away, so the file exists even if no row is ever
            // flushed.
            File.WriteAllText(path, log._rows.ToString());
            log._rows.Clear();
            Log.Info($"[AFC] Hand flying log: {path}");
            return log;
        }
        catch (Exception exception)
        {
            Log.Warning($"[AFC] Hand flying log could not be started: {exception.Message}");
            return null;
        }
    }

    internal void Row(double t, double3 keys, double share, double3 spareRadS2, double3 cmdRadS,
        double3 flownRadS, double leadDeg, AttitudeController.Report r)
    {
        const double D = 180.0 / Math.PI;

        // Invariant culture keeps '.' as the decimal point in every locale, which the
        // comma-separated columns need; at most four decimals are written, so 0.123456 becomes
        // 0.1235. NaN and infinities become empty cells.
        void F(double v) =>
            _rows.Append(double.IsFinite(v) ? v.ToString("0.####", CultureInfo.InvariantCulture) : "").Append(',');
        F(t);
        F(keys.X);
        F(keys.Y);
        F(keys.Z);
        F(share);
        // D turns rad/s² and rad/s into the degree units named in the header.
        F(spareRadS2.X * D);
        F(spareRadS2.Y * D);
        F(spareRadS2.Z * D);
        F(cmdRadS.X * D);
        F(cmdRadS.Y * D);
        F(cmdRadS.Z * D);
        F(flownRadS.X * D);
        F(flownRadS.Y * D);
        F(flownRadS.Z * D);
        F(leadDeg);
        F(r.ErrorDeg);
        F(r.RateErrorDegS);
        F(r.DemandNm.X);
        F(r.DemandNm.Y);
        F(r.DemandNm.Z);
        F(r.SurfacesNm.X);
        F(r.SurfacesNm.Y);
        F(r.SurfacesNm.Z);
        F(r.RcsNm.X);
        F(r.RcsNm.Y);
        F(r.RcsNm.Z);
        F(r.RcsFlowKgS);
        // Saturated is written as 1 or 0 and RcsAxes as its string, ending the row without a
        // trailing comma.
        _rows.Append(r.Saturated ? 1 : 0).Append(',').Append(r.RcsAxes).AppendLine();
        if (++_pending >= FlushRows)
            Flush();
    }

    internal void Close()
    {
        Flush();
    }

    private void Flush()
    {
        if (_rows.Length == 0)
            return;
        try
        {
            // One append of the whole buffer for each flush.
            File.AppendAllText(_path, _rows.ToString());
        }
        catch (Exception exception)
        {
            Log.Warning($"[AFC] Hand flying log could not be written: {exception.Message}");
        }
        // The buffer is cleared even after a failed write, so those rows are lost, but later rows
        // still go out.
        _rows.Clear();
        _pending = 0;
    }
}
