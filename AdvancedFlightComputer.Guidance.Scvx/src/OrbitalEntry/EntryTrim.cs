/*
 * The entry's trimmed aerodynamics over Mach: at each Mach row the angle of attack at which the
 * pitching moment vanishes, and the drag coefficient and lift-to-drag ratio there. Solve finds the
 * trim zeros of tabled moment rows by linear interpolation between the angles where the moment
 * changes sign, keeps the zero nearest the preferred angle when a row has several, and takes the
 * angle of least moment when a row has none. The lookups interpolate linearly in Mach and hold the
 * end rows outside the grid, so they can stand as EntryModel's DragCoefficient and LiftToDrag.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

/// <summary>The trimmed angle of attack, drag coefficient and lift-to-drag ratio over Mach.</summary>
public sealed class EntryTrim
{
    /// <summary>Mach grid, increasing.</summary>
    public double[] Mach { get; }

    /// <summary>Trim angle of attack at each Mach, degrees.</summary>
    public double[] AlphaDeg { get; }

    /// <summary>Drag coefficient at trim at each Mach.</summary>
    public double[] DragCoefficient { get; }

    /// <summary>Lift-to-drag ratio at trim at each Mach.</summary>
    public double[] LiftToDrag { get; }

    public EntryTrim(double[] mach, double[] alphaDeg, double[] dragCoefficient, double[] liftToDrag)
    {
        if (mach.Length == 0 || alphaDeg.Length != mach.Length || dragCoefficient.Length != mach.Length || liftToDrag.Length != mach.Length)
            throw new ArgumentException("the trim rows must all have one entry per Mach");
        Mach = mach;
        AlphaDeg = alphaDeg;
        DragCoefficient = dragCoefficient;
        LiftToDrag = liftToDrag;
    }

    /// <summary>
    /// Trims tabled rows: <paramref name="cm"/>, <paramref name="cd"/> and <paramref name="cl"/> are
    /// [Mach, alpha] over <paramref name="mach"/> and <paramref name="alphaDeg"/>.
    /// </summary>
    public static EntryTrim Solve(double[] mach, double[] alphaDeg, double[,] cm, double[,] cd, double[,] cl, double preferredAlphaDeg)
    {
        int nm = mach.Length, na = alphaDeg.Length;
        var alpha = new double[nm];
        var drag = new double[nm];
        var ld = new double[nm];
        for (int i = 0; i < nm; i++)
        {
            double best = double.NaN;
            for (int j = 0; j + 1 < na; j++)
            {
                double m0 = cm[i, j], m1 = cm[i, j + 1];
                if (m0 == 0 || m0 * m1 < 0)
                {
                    double z = m0 == 0 ? alphaDeg[j] : alphaDeg[j] + (alphaDeg[j + 1] - alphaDeg[j]) * m0 / (m0 - m1);
                    if (double.IsNaN(best) || Math.Abs(z - preferredAlphaDeg) < Math.Abs(best - preferredAlphaDeg)) best = z;
                }
            }
            if (cm[i, na - 1] == 0 && (double.IsNaN(best) || Math.Abs(alphaDeg[na - 1] - preferredAlphaDeg) < Math.Abs(best - preferredAlphaDeg)))
                best = alphaDeg[na - 1];
            if (double.IsNaN(best))
            {
                // No zero in the row: the angle the moment comes nearest to one.
                int at = 0;
                for (int j = 1; j < na; j++) if (Math.Abs(cm[i, j]) < Math.Abs(cm[i, at])) at = j;
                best = alphaDeg[at];
            }
            alpha[i] = best;
            double d = Row(alphaDeg, cd, i, best), l = Row(alphaDeg, cl, i, best);
            drag[i] = d;
            ld[i] = Math.Abs(d) > 1e-12 ? l / d : 0.0;
        }
        return new EntryTrim(mach, alpha, drag, ld);
    }

    /// <summary>The trim angle of attack at a Mach number, degrees.</summary>
    public double AlphaDegAt(double mach) => Lookup(AlphaDeg, mach);

    /// <summary>The trimmed drag coefficient at a Mach number.</summary>
    public double DragCoefficientAt(double mach) => Lookup(DragCoefficient, mach);

    /// <summary>The trimmed lift-to-drag ratio at a Mach number.</summary>
    public double LiftToDragAt(double mach) => Lookup(LiftToDrag, mach);

    private double Lookup(double[] y, double mach)
    {
        int n = Mach.Length;
        if (n == 1 || !(mach > Mach[0])) return y[0];
        if (mach >= Mach[n - 1]) return y[n - 1];
        int i = Array.BinarySearch(Mach, mach);
        if (i >= 0) return y[i];
        i = ~i;
        double f = (mach - Mach[i - 1]) / (Mach[i] - Mach[i - 1]);
        return y[i - 1] + f * (y[i] - y[i - 1]);
    }

    /// <summary>Row <paramref name="i"/> of a table read at an angle, linearly, held at the row's ends.</summary>
    private static double Row(double[] alphaDeg, double[,] t, int i, double a)
    {
        int n = alphaDeg.Length;
        if (n == 1 || !(a > alphaDeg[0])) return t[i, 0];
        if (a >= alphaDeg[n - 1]) return t[i, n - 1];
        int j = 1;
        while (alphaDeg[j] < a) j++;
        double f = (a - alphaDeg[j - 1]) / (alphaDeg[j] - alphaDeg[j - 1]);
        return t[i, j - 1] + f * (t[i, j] - t[i, j - 1]);
    }
}
