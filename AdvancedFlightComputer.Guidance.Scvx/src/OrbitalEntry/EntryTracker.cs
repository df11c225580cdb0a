/*
 * Flies an entry plan by tracking its drag. Until the air takes hold (drag at StartDrag, or at once
 * inside the atmosphere with EngageInAtmosphere) it holds the entry attitude lift-up. Once engaged,
 * the measured drag and climb rate are smoothed over MeasureSmoothS and compared with the plan's at
 * the same energy. The vertical lift share u = (L/D)·cos(bank) is the plan's plus a feedback that
 * gives the drag error second-order dynamics of frequency TrackOmega and damping TrackZeta: with
 * D ∝ exp(-h/H), δu = (H/D²)·ω²·δD − (2ζω/D)·δḣ, drag floored at GainDragFloor in the gains and
 * the correction held to FeedbackShare of L/D. The bank magnitude follows from u, limited to
 * OverbankDeg; its side reverses when the heading error leaves the speed-scaled reversal band on
 * the wrong side. The command slews at TrackRollRateDegS while tracking and at RollRateDegS through
 * a reversal, after an optional CommandSmoothS lag.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

/// <summary>The bank command that keeps an entry on its plan's drag profile.</summary>
public sealed class EntryTracker
{
    private const double Deg = Math.PI / 180.0;

    private readonly EntryModel _model;
    private readonly EntryConfig _cfg;
    private bool _engaged;
    private bool _started;
    private double _drag, _hdot;
    private double _side = 1.0;
    private double _bankDeg;
    private double _targetDeg;
    private bool _reversing;

    public EntryTracker(EntryModel model, EntryConfig cfg)
    {
        _model = model;
        _cfg = cfg;
    }

    /// <summary>Bank reversals made so far.</summary>
    public int Reversals { get; private set; }

    /// <summary>One step of the tracker.</summary>
    /// <param name="Engaged">True once the tracker has taken hold.</param>
    /// <param name="DragMs2">The smoothed measured drag, m/s².</param>
    /// <param name="DragRefMs2">The plan's drag at this energy, m/s².</param>
    /// <param name="HdotRefMs">The plan's climb rate at this energy, m/s.</param>
    /// <param name="URef">The plan's vertical lift share.</param>
    /// <param name="UCmd">The commanded vertical lift share.</param>
    /// <param name="BankRefDeg">The plan's bank magnitude.</param>
    /// <param name="BankTargetDeg">The signed bank the tracker aims at.</param>
    /// <param name="BankCmdDeg">The signed bank commanded this step, after the roll-rate limit.</param>
    /// <param name="Side">+1 banks right, -1 left.</param>
    /// <param name="Reversing">True while a reversal rolls through.</param>
    /// <param name="Overbank">True when the bank goes past the plan's largest bank.</param>
    /// <param name="LiftUp">True when the command asks for all the lift up.</param>
    /// <param name="LiftDown">True when the command asks for all the lift down.</param>
    /// <param name="ReversalBandDeg">The heading-error band at this speed.</param>
    public readonly record struct Output(bool Engaged, double DragMs2, double DragRefMs2, double HdotRefMs, double URef,
        double UCmd, double BankRefDeg, double BankTargetDeg, double BankCmdDeg, double Side, bool Reversing, bool Overbank,
        bool LiftUp, bool LiftDown, double ReversalBandDeg);

    /// <summary>
    /// The command at normalized energy <paramref name="energy"/> from the measured drag, climb rate, speed
    /// and altitude, and the heading error to the site (radians, positive when the site lies to the right),
    /// <paramref name="dt"/> seconds after the previous step.
    /// </summary>
    public Output Update(EntryPlan plan, double energy, double dragMs2, double hdotMs, double speedMs, double altitudeM,
        double headingErrorRad, double dt)
    {
        // Smoothing: the first measurement is taken as it is.
        double a = _started && _cfg.MeasureSmoothS > 0 ? 1.0 - Math.Exp(-Math.Max(dt, 0) / _cfg.MeasureSmoothS) : 1.0;
        _drag += (dragMs2 - _drag) * a;
        _hdot += (hdotMs - _hdot) * a;
        _started = true;

        // Latched: once the air has hold it keeps it.
        _engaged |= _drag >= _cfg.StartDrag || (_cfg.EngageInAtmosphere && altitudeM < _model.AtmosphereTop);
        double band = _cfg.ReversalBand(speedMs / _model.SpeedUnit) / Deg;
        var s = plan.At(energy);
        if (!_engaged)
        {
            _bankDeg = Slew(_bankDeg, 0.0, _cfg.RollRateDegS, dt);
            return new Output(false, _drag, s.DragMs2, s.HdotMs, s.U, s.LiftToDrag, s.BankRefDeg, 0.0, _bankDeg, _side,
                false, false, true, false, band);
        }

        double ld = s.LiftToDrag;
        double u = s.U;
        double dGain = Math.Max(_drag, _cfg.GainDragFloor);
        double w = _cfg.TrackOmega;
        double hScale = ScaleHeight(altitudeM);
        double du = hScale / (dGain * dGain) * w * w * (_drag - s.DragMs2) - 2.0 * _cfg.TrackZeta * w / dGain * (_hdot - s.HdotMs);
        double cap = _cfg.FeedbackShare * Math.Abs(ld);
        u += Math.Clamp(du, -cap, cap);
        bool liftUp = u >= Math.Abs(ld), liftDown = u <= -Math.Abs(ld);
        double cosBank = Math.Abs(ld) > 1e-6 ? Math.Clamp(u / ld, -1.0, 1.0) : 1.0;
        double bank = Math.Min(Math.Acos(cosBank) / Deg, _cfg.OverbankDeg);

        // A reversal starts when the site drifts out of the band on the side the lift turns away from.
        if (!_reversing && Math.Abs(headingErrorRad) > band * Deg && Math.Sign(headingErrorRad) != Math.Sign(_side))
        {
            _side = -_side;
            _reversing = true;
            Reversals++;
        }

        double target = _side * bank;
        double lag = _cfg.CommandSmoothS > 0 ? 1.0 - Math.Exp(-Math.Max(dt, 0) / _cfg.CommandSmoothS) : 1.0;
        _targetDeg += (target - _targetDeg) * lag;
        _bankDeg = Slew(_bankDeg, _targetDeg, _reversing ? _cfg.RollRateDegS : _cfg.TrackRollRateDegS, dt);
        if (_reversing && Math.Abs(_bankDeg - _targetDeg) < 1e-6) _reversing = false;
        return new Output(true, _drag, s.DragMs2, s.HdotMs, s.U, u, s.BankRefDeg, target, _bankDeg, _side, _reversing,
            bank > _cfg.BankMaxDeg, liftUp, liftDown, band);
    }

    /// <summary>Moves <paramref name="from"/> toward <paramref name="to"/> by at most rate·dt.</summary>
    private static double Slew(double from, double to, double rateDegS, double dt)
    {
        double step = Math.Max(rateDegS, 0) * Math.Max(dt, 0);
        return from + Math.Clamp(to - from, -step, step);
    }

    /// <summary>The density scale height at an altitude, from the model's profile; 7 km where it cannot be read.</summary>
    private double ScaleHeight(double altitudeM)
    {
        double rho = _model.Rho(altitudeM), up = _model.Rho(altitudeM + 100.0);
        return rho > 0 && up > 0 && up < rho ? 100.0 / Math.Log(rho / up) : 7000.0;
    }
}
