/*
 * A forward-mode dual number: a value V and one derivative part D. Arithmetic and the elementary
 * functions apply the chain rule to D, so seeding one input with D = 1 makes every result carry
 * its derivative with respect to that input. A plain double converts to a constant (D = 0).
 */
namespace AdvancedFlightComputer.Guidance.Numerics;

/// <summary>A value with its derivative with respect to one seeded input.</summary>
public struct Dual
{
    /// <summary>The value.</summary>
    public double V;

    /// <summary>The derivative with respect to the seeded input.</summary>
    public double D;

    public Dual(double v, double d = 0)
    {
        V = v;
        D = d;
    }

    /// <summary>The independent variable at <paramref name="v"/>: derivative one.</summary>
    public static Dual Seed(double v) => new(v, 1.0);

    /// <summary>A constant: its derivative is zero.</summary>
    public static implicit operator Dual(double v) => new(v, 0.0);

    public static Dual operator -(Dual a) => new(-a.V, -a.D);

    public static Dual operator +(Dual a, Dual b) => new(a.V + b.V, a.D + b.D);
    public static Dual operator +(Dual a, double b) => new(a.V + b, a.D);
    public static Dual operator +(double a, Dual b) => new(a + b.V, b.D);

    public static Dual operator -(Dual a, Dual b) => new(a.V - b.V, a.D - b.D);
    public static Dual operator -(Dual a, double b) => new(a.V - b, a.D);
    public static Dual operator -(double a, Dual b) => new(a - b.V, -b.D);

    // Product rule: (ab)' = a'b + ab'.
    public static Dual operator *(Dual a, Dual b) => new(a.V * b.V, a.D * b.V + a.V * b.D);
    public static Dual operator *(Dual a, double b) => new(a.V * b, a.D * b);
    public static Dual operator *(double a, Dual b) => new(a * b.V, a * b.D);

    // Quotient rule: (a/b)' = (a' - (a/b) b') / b.
    public static Dual operator /(Dual a, Dual b)
    {
        double q = a.V / b.V;
        return new(q, (a.D - q * b.D) / b.V);
    }

    public static Dual operator /(Dual a, double b) => new(a.V / b, a.D / b);

    public static Dual operator /(double a, Dual b)
    {
        double q = a / b.V;
        return new(q, -q * b.D / b.V);
    }

    /// <summary>√a; (√a)' = a' / (2√a).</summary>
    public static Dual Sqrt(Dual a)
    {
        double s = Math.Sqrt(a.V);
        return new(s, a.D / (2.0 * s));
    }

    public static Dual Sin(Dual a) => new(Math.Sin(a.V), Math.Cos(a.V) * a.D);

    public static Dual Cos(Dual a) => new(Math.Cos(a.V), -Math.Sin(a.V) * a.D);

    public static Dual Exp(Dual a)
    {
        double e = Math.Exp(a.V);
        return new(e, e * a.D);
    }

    /// <summary>atan2(y, x); its derivative is (x y' - y x') / (x² + y²).</summary>
    public static Dual Atan2(Dual y, Dual x)
    {
        double r2 = x.V * x.V + y.V * y.V;
        // At the origin the angle has no derivative; zero keeps NaN out of the D part.
        double d = r2 > 0.0 ? (x.V * y.D - y.V * x.D) / r2 : 0.0;
        return new(Math.Atan2(y.V, x.V), d);
    }

    public override readonly string ToString() => $"{V} + {D}ε";
}
