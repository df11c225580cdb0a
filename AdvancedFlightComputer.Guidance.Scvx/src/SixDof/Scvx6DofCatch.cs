/*
 * The catch corridor's rows in the 6-DoF subproblem: the config's catch layout says which families
 * the subproblem carries, the corridor's values give their numbers. Per node: the funnel (the centre
 * of mass within the wall's radius at its height above the plan's end), one row per keep-out box
 * (the box's point outside the face it clears most at the reference, by the keep-out delta), the
 * upright window (the tilt within the band below its end height, widening above it) and the
 * approach envelope (speed² within the end speed² plus twice the deceleration times the height).
 * Each row has its own slack, priced like a virtual control so that the corridor holds wherever it
 * can; the upright window may be soft at its own weight. Rows that are not convex are taken on
 * their tangent at the reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

public sealed partial class Scvx6DofSolver
{
    private readonly CatchCorridorValues? _catch;
    private KeepOutBox[] _boxes = [];
    private int _fFunnel = -1, _fBox = -1, _fUpright = -1, _fEnvelope = -1;

    /// <summary>Numbers the catch families the layout asks for and the values hold; called once,
    /// from the layout.</summary>
    private int CatchFamilies()
    {
        if (!_cfg.HasCatch || _catch is null) return 0;
        var layout = _cfg.CatchLayout!;
        int f = 0;
        if (layout.Funnel && _catch.Funnel is not null) _fFunnel = f++;
        // A site that fell back to one box fills all its hull-point slots with that box: one row.
        _boxes = _catch.Boxes.Where(b => b is not null).Distinct().Take(Math.Max(layout.KeepOutBoxes, 0)).ToArray();
        if (_boxes.Length > 0) { _fBox = f; f += _boxes.Length; }
        if (layout.Upright && _catch.Upright is not null) _fUpright = f++;
        if (layout.Envelope && _catch.Envelope is not null) _fEnvelope = f++;
        return f;
    }

    private int CatchSlack(int k, int family) => _sCatch + k * _catchRows + family;

    /// <summary>Price of one unit of a catch family's slack (m, sin of half a tilt, speed² over
    /// the velocity scale²).</summary>
    private double CatchPrice(int family)
    {
        if (family == _fUpright && _catch!.UprightSoft && double.IsFinite(_catch.UprightWeight))
            return _catch.UprightWeight;
        if (family == _fEnvelope || family == _fUpright) return _cfg.RhoVc;
        return _cfg.RhoVc / _cfg.XScale[0];
    }

    /// <summary>Height of node k's centre of mass above the plan's end, plus the eta offset.</summary>
    private double Eta(double z) => z - _xf[2] + _catch!.EtaOffsetM;

    private static double Slope(FunnelWall wall, double eta) =>
        (wall.F(eta + 0.01) - wall.F(eta - 0.01)) / 0.02;

    /// <summary>The window's sine of half the tilt allowed at a height, and its slope.</summary>
    private static (double value, double slope) UprightAt(UprightWindow w, double eta) =>
        eta <= w.EndAboveM ? (w.SinHalfTilt, 0.0) : (w.SinHalfTilt + w.ExcessPerM * (eta - w.EndAboveM), w.ExcessPerM);

    /// <summary>The face of the box the point clears most, and that clearance.</summary>
    private static (int face, double clearance) Outermost(KeepOutBox box, ReadOnlySpan<double> p)
    {
        int best = 0;
        double most = double.NegativeInfinity;
        for (int f = 0; f < 6; f++)
        {
            double c = -box.Faces6[f];
            for (int i = 0; i < 3; i++) c += box.Normal(f, i) * (p[i] - box.Center[i]);
            if (c > most) { most = c; best = f; }
        }
        return (best, most);
    }

    /// <summary>The catch rows' priced nonlinear excess at node k.</summary>
    private double CatchExcessAt(double[] x, int k)
    {
        var c = _catch!;
        int o = k * NX;
        double eta = Eta(x[o + 2]), sum = 0.0;
        if (_fFunnel >= 0)
        {
            double dx = x[o] - _xf[0], dy = x[o + 1] - _xf[1];
            sum += CatchPrice(_fFunnel) * Math.Max(0.0, Math.Sqrt(dx * dx + dy * dy) - c.Funnel!.F(eta));
        }
        for (int b = 0; b < _boxes.Length; b++)
            sum += CatchPrice(_fBox + b) * Math.Max(0.0, c.KeepOutDeltaM - _boxes[b].Clearance(x[o], x[o + 1], x[o + 2]));
        if (_fUpright >= 0)
        {
            double tilt = Math.Sqrt(x[o + 7] * x[o + 7] + x[o + 8] * x[o + 8]);
            sum += CatchPrice(_fUpright) * Math.Max(0.0, tilt - UprightAt(c.Upright!, eta).value);
        }
        if (_fEnvelope >= 0)
        {
            double vs = _cfg.XScale[3], e = c.Envelope!.EndSpeedMs, a = c.Envelope.DecelMs2;
            double v2 = x[o + 3] * x[o + 3] + x[o + 4] * x[o + 4] + x[o + 5] * x[o + 5];
            sum += CatchPrice(_fEnvelope) * Math.Max(0.0, (v2 - e * e - 2.0 * a * eta) / (vs * vs));
        }
        return sum;
    }

    /// <summary>Writes the catch rows about the reference x.</summary>
    private void BuildCatch(Sub s, double[] x)
    {
        var c = _catch!;
        double[] xs = _cfg.XScale;
        Span<double> p = stackalloc double[3];
        for (int k = 1; k < _n; k++)
        {
            int o = k * NX;
            double eta = Eta(x[o + 2]);
            if (_fFunnel >= 0)
            {
                // |(x, y) - end| <= F(eta) + slack, F on its tangent (F is convex: the tangent is inside).
                double run = Slope(c.Funnel!, eta), rad = c.Funnel!.F(eta);
                int r = s.NewSoc(3);
                s.BSoc[r] = rad - run * x[o + 2];
                s.Soc.Add((r, Ix(k, 2), -run * xs[2]));
                s.Soc.Add((r, CatchSlack(k, _fFunnel), -1.0));
                s.BSoc[r + 1] = -_xf[0];
                s.Soc.Add((r + 1, Ix(k, 0), -xs[0]));
                s.BSoc[r + 2] = -_xf[1];
                s.Soc.Add((r + 2, Ix(k, 1), -xs[1]));
            }
            for (int b = 0; b < _boxes.Length; b++)
            {
                // n.(p - centre) - face + slack >= delta about the face the point clears most, the
                // point AxisOffsetM above the centre of mass.
                var box = _boxes[b];
                p[0] = x[o]; p[1] = x[o + 1]; p[2] = x[o + 2] + box.AxisOffsetM;
                var (face, _) = Outermost(box, p);
                double rhs = -(c.KeepOutDeltaM + box.Faces6[face]);
                int r = s.NewIn(0.0);
                for (int i = 0; i < 3; i++)
                {
                    double nrm = box.Normal(face, i);
                    rhs -= nrm * (box.Center[i] - (i == 2 ? box.AxisOffsetM : 0.0));
                    s.In.Add((r, Ix(k, i), -nrm * xs[i]));
                }
                s.In.Add((r, CatchSlack(k, _fBox + b), -1.0));
                s.BIn[r] = rhs;
            }
            if (_fUpright >= 0)
            {
                var (value, slope) = UprightAt(c.Upright!, eta);
                int r = s.NewSoc(3);
                s.BSoc[r] = value - slope * x[o + 2];
                s.Soc.Add((r, Ix(k, 2), -slope * xs[2]));
                s.Soc.Add((r, CatchSlack(k, _fUpright), -1.0));
                s.Soc.Add((r + 1, Ix(k, 7), -xs[7]));
                s.Soc.Add((r + 2, Ix(k, 8), -xs[8]));
            }
            if (_fEnvelope >= 0)
            {
                // |v|²/V² <= w + slack, w = (e² + 2 a eta)/V², as |(2v/V, w + slack - 1)| <= w + slack + 1.
                double vs = xs[3], e = c.Envelope!.EndSpeedMs, a = c.Envelope.DecelMs2;
                double w0 = (e * e + 2.0 * a * (c.EtaOffsetM - _xf[2])) / (vs * vs), wz = 2.0 * a * xs[2] / (vs * vs);
                int r = s.NewSoc(5);
                s.BSoc[r] = w0 + 1.0;
                s.Soc.Add((r, Ix(k, 2), -wz));
                s.Soc.Add((r, CatchSlack(k, _fEnvelope), -1.0));
                for (int i = 0; i < 3; i++) s.Soc.Add((r + 1 + i, Ix(k, 3 + i), -2.0 * xs[3 + i] / vs));
                s.BSoc[r + 4] = w0 - 1.0;
                s.Soc.Add((r + 4, Ix(k, 2), -wz));
                s.Soc.Add((r + 4, CatchSlack(k, _fEnvelope), -1.0));
            }
        }
    }
}
