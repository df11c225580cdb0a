// Stand-in for the game: the vector, quaternion and colour types of Brutal.Numerics that the mod
// calls, written from the mod's call sites. Plain value types with ordinary vector math.
namespace Brutal.Numerics;

/// <summary>
/// Plain value types for vectors, quaternions, 4x4 transforms and colours, with conversions between
/// single and double precision through Pack and Unpack, some of which can rescale to unit length.
/// doubleQuat.Rotate turns a vector by a quaternion, and Concatenate(a, b) applies a first and then
/// b. The matrices take row vectors, with the translation in the last row. float4x4.Decompose reads
/// the scale from each row's length and builds the rotation from the rows rescaled to unit length,
/// using FromAxes. NormalizeOrZero gives zero for a zero or non-finite length, where Normalize
/// divides by that length anyway.
/// </summary>
public struct double3 : IEquatable<double3>
{
    public double X, Y, Z;
    public double3(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double3(double v) { X = v; Y = v; Z = v; }
    public static double3 Zero => default;
    public static double3 UnitX => new(1, 0, 0);
    public static double3 UnitY => new(0, 1, 0);
    public static double3 UnitZ => new(0, 0, 1);
    public static double Dot(double3 a, double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static double3 Cross(double3 a, double3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public readonly double Length() => Math.Sqrt(LengthSquared());
    public readonly double LengthSquared() => X * X + Y * Y + Z * Z;
    public static double3 Normalize(double3 v) => v / v.Length();
    /// <summary><paramref name="v"/> turned by <paramref name="q"/>.</summary>
    public static double3 Transform(double3 v, doubleQuat q) => doubleQuat.Rotate(q, v);
    public static double3 NormalizeOrZero(double3 v) { double l = v.Length(); return l > 0 && double.IsFinite(l) ? v / l : Zero; }
    public readonly double3 Normalized() => Normalize(this);
    public readonly double3 NormalizeOrZero() => NormalizeOrZero(this);
    public static double3 Unpack(float3 v) => new(v.X, v.Y, v.Z);
    public static double3 Unpack(ref float3 v) => new(v.X, v.Y, v.Z);
    public readonly double3 Transform(doubleQuat q) => doubleQuat.Rotate(q, this);
    public static double3 operator +(double3 a, double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static double3 operator -(double3 a) => new(-a.X, -a.Y, -a.Z);
    public static double3 operator *(double3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static double3 operator *(double s, double3 a) => a * s;
    public static double3 operator /(double3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(double3 a, double3 b) => a.Equals(b);
    public static bool operator !=(double3 a, double3 b) => !a.Equals(b);
    public readonly bool Equals(double3 o) => X == o.X && Y == o.Y && Z == o.Z;
    public override readonly bool Equals(object? o) => o is double3 d && Equals(d);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###}, {Z:0.###})");
    // land (deorbit2): KsaVehicleHeight widens an animation's decomposed position and scale.
    /// <summary>Widens <paramref name="v"/>; <paramref name="normalize"/> rescales it to unit length.</summary>
    public static double3 Unpack(ref float3 v, bool normalize) { var d = new double3(v.X, v.Y, v.Z); return normalize ? NormalizeOrZero(d) : d; }
}

/// <summary>A rotation quaternion; <see cref="Rotate"/> applies it to a vector.</summary>
public struct doubleQuat : IEquatable<doubleQuat>
{
    public double X, Y, Z, W;
    public doubleQuat(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    public static doubleQuat Identity => new(0, 0, 0, 1);
    public static doubleQuat CreateFromAxisAngle(double3 axis, double angle)
    {
        double3 n = double3.Normalize(axis) * Math.Sin(angle / 2);
        return new(n.X, n.Y, n.Z, Math.Cos(angle / 2));
    }
    /// <summary>The rotation that applies <paramref name="a"/> first, then <paramref name="b"/>.</summary>
    public static doubleQuat Concatenate(doubleQuat a, doubleQuat b) => Multiply(b, a);
    public static doubleQuat Inverse(doubleQuat q)
    {
        double n = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
        return new(-q.X / n, -q.Y / n, -q.Z / n, q.W / n);
    }
    // Hamilton product p*q: rotating by q, then by p.
    public static doubleQuat Multiply(doubleQuat p, doubleQuat q) => new(
        p.W * q.X + p.X * q.W + p.Y * q.Z - p.Z * q.Y,
        p.W * q.Y - p.X * q.Z + p.Y * q.W + p.Z * q.X,
        p.W * q.Z + p.X * q.Y - p.Y * q.X + p.Z * q.W,
        p.W * q.W - p.X * q.X - p.Y * q.Y - p.Z * q.Z);
    public static double3 Rotate(doubleQuat q, double3 v)
    {
        var u = new double3(q.X, q.Y, q.Z);
        double3 t = 2 * double3.Cross(u, v);
        return v + q.W * t + double3.Cross(u, t);
    }
    /// <summary>The rotation whose columns are the given orthonormal axes (the frame's X, Y, Z in the outer frame).</summary>
    public static doubleQuat FromAxes(double3 x, double3 y, double3 z)
    {
        double m00 = x.X, m10 = x.Y, m20 = x.Z, m01 = y.X, m11 = y.Y, m21 = y.Z, m02 = z.X, m12 = z.Y, m22 = z.Z;
        double tr = m00 + m11 + m22;
        if (tr > 0)
        {
            double s = Math.Sqrt(tr + 1) * 2;
            return new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25 * s);
        }
        if (m00 > m11 && m00 > m22)
        {
            double s = Math.Sqrt(1 + m00 - m11 - m22) * 2;
            return new(0.25 * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
        }
        if (m11 > m22)
        {
            double s = Math.Sqrt(1 + m11 - m00 - m22) * 2;
            return new((m01 + m10) / s, 0.25 * s, (m12 + m21) / s, (m02 - m20) / s);
        }
        double s2 = Math.Sqrt(1 + m22 - m00 - m11) * 2;
        return new((m02 + m20) / s2, (m12 + m21) / s2, 0.25 * s2, (m10 - m01) / s2);
    }
    public readonly bool Equals(doubleQuat o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
    public override readonly bool Equals(object? o) => o is doubleQuat q && Equals(q);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    /// <summary>Widens a packed rotation; <paramref name="normalize"/> rescales it to unit length.</summary>
    public static doubleQuat Unpack(ref floatQuat q, bool normalize = false)
    {
        var d = new doubleQuat(q.X, q.Y, q.Z, q.W);
        if (!normalize) return d;
        double n = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z + d.W * d.W);
        return n > 0 ? new(d.X / n, d.Y / n, d.Z / n, d.W / n) : Identity;
    }
}

public struct float2
{
    public float X, Y;
    public float2(float x, float y) { X = x; Y = y; }
    public float2(float v) { X = v; Y = v; }
    public static float2 Zero => default;
    public static float2 operator +(float2 a, float2 b) => new(a.X + b.X, a.Y + b.Y);
    public static float2 operator -(float2 a, float2 b) => new(a.X - b.X, a.Y - b.Y);
    public static float2 operator *(float2 a, float s) => new(a.X * s, a.Y * s);
}

public struct float3 : IEquatable<float3>
{
    public float X, Y, Z;
    public float3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static float3 Zero => default;
    public static float3 Pack(double3 v) => new((float)v.X, (float)v.Y, (float)v.Z);
    public static float3 operator +(float3 a, float3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static bool operator ==(float3 a, float3 b) => a.Equals(b);
    public static bool operator !=(float3 a, float3 b) => !a.Equals(b);
    public readonly bool Equals(float3 o) => X == o.X && Y == o.Y && Z == o.Z;
    public override readonly bool Equals(object? o) => o is float3 f && Equals(f);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public static float3 operator -(float3 a) => new(-a.X, -a.Y, -a.Z);
    // land (deorbit2): LandingEngineLayout reads an engine's thrust as the length of its thrust vector.
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
}

public struct float4
{
    public float X, Y, Z, W;
    public float4(float r, float g, float b, float a) { X = r; Y = g; Z = b; W = a; }
}

public struct floatQuat
{
    public float X, Y, Z, W;
    public static floatQuat Identity => new() { W = 1 };
    /// <summary>Narrows a rotation; <paramref name="normalize"/> rescales it to unit length first.</summary>
    public static floatQuat Pack(ref doubleQuat q, bool normalize = false)
    {
        double n = normalize ? Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W) : 1.0;
        return new() { X = (float)(q.X / n), Y = (float)(q.Y / n), Z = (float)(q.Z / n), W = (float)(q.W / n) };
    }
}

/// <summary>A 4x4 transform for row vectors (v' = v M): the rotation in the upper 3x3, the translation in row 4.</summary>
public struct double4x4
{
    public double M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
    public static double4x4 Identity => new() { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
    public static double4x4 CreateTranslation(double3 t) { var m = Identity; m.M41 = t.X; m.M42 = t.Y; m.M43 = t.Z; return m; }
    public static double4x4 CreateScale(double3 s) => new() { M11 = s.X, M22 = s.Y, M33 = s.Z, M44 = 1 };
    public static double4x4 CreateFromQuaternion(doubleQuat q)
    {
        double3 x = doubleQuat.Rotate(q, double3.UnitX), y = doubleQuat.Rotate(q, double3.UnitY), z = doubleQuat.Rotate(q, double3.UnitZ);
        return new() { M11 = x.X, M12 = x.Y, M13 = x.Z, M21 = y.X, M22 = y.Y, M23 = y.Z, M31 = z.X, M32 = z.Y, M33 = z.Z, M44 = 1 };
    }
    public static double4x4 operator *(double4x4 a, double4x4 b)
    {
        double[] l = a.Row(), r = b.Row(), o = new double[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) o[4 * i + j] += l[4 * i + k] * r[4 * k + j];
        return new() { M11 = o[0], M12 = o[1], M13 = o[2], M14 = o[3], M21 = o[4], M22 = o[5], M23 = o[6], M24 = o[7],
            M31 = o[8], M32 = o[9], M33 = o[10], M34 = o[11], M41 = o[12], M42 = o[13], M43 = o[14], M44 = o[15] };
    }
    private readonly double[] Row() => [M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44];
}

/// <summary>The single-precision 4x4 transform (row vectors, as double4x4).</summary>
public struct float4x4
{
    public float M11, M12, M13, M21, M22, M23, M31, M32, M33, M41, M42, M43;
    public static float4x4 Pack(ref double4x4 m) => new()
    {
        M11 = (float)m.M11, M12 = (float)m.M12, M13 = (float)m.M13, M21 = (float)m.M21, M22 = (float)m.M22, M23 = (float)m.M23,
        M31 = (float)m.M31, M32 = (float)m.M32, M33 = (float)m.M33, M41 = (float)m.M41, M42 = (float)m.M42, M43 = (float)m.M43,
    };
    // land (deorbit2): KsaVehicleHeight splits an animation's matrix into scale, rotation and position.
    /// <summary>
    /// Splits a scale-rotate-translate transform (row vectors): the scale is each row's length, the
    /// rotation the one whose axes are the rows over their lengths, the position the last row.
    /// </summary>
    public static void Decompose(float4x4 m, ref float3 scale, ref floatQuat rotation, ref float3 translation)
    {
        var x = new double3(m.M11, m.M12, m.M13);
        var y = new double3(m.M21, m.M22, m.M23);
        var z = new double3(m.M31, m.M32, m.M33);
        scale = new float3((float)x.Length(), (float)y.Length(), (float)z.Length());
        var q = doubleQuat.FromAxes(double3.NormalizeOrZero(x), double3.NormalizeOrZero(y), double3.NormalizeOrZero(z));
        rotation = floatQuat.Pack(ref q, normalize: true);
        translation = new float3(m.M41, m.M42, m.M43);
    }
}

public static class Float3Ex
{
    /// <summary>The point <paramref name="v"/> carried by the transform <paramref name="m"/>.</summary>
    public static float3 Transform(this float3 v, float4x4 m) => new(
        v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
        v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
        v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43);
    public static bool IsExactlyZero(float3 v) => v.X == 0 && v.Y == 0 && v.Z == 0;
    /// <summary>The vector <paramref name="v"/> turned by the rotation <paramref name="q"/>.</summary>
    public static float3 Transform(this float3 v, floatQuat q)
    {
        double3 r = doubleQuat.Rotate(doubleQuat.Unpack(ref q), new double3(v.X, v.Y, v.Z));
        return new((float)r.X, (float)r.Y, (float)r.Z);
    }
}

public struct int2
{
    public int X, Y;
    public int2(int x, int y) { X = x; Y = y; }
}

public struct uint2 : IEquatable<uint2>
{
    public uint X, Y;
    public uint2(uint x, uint y) { X = x; Y = y; }
    public readonly bool Equals(uint2 o) => X == o.X && Y == o.Y;
    public override readonly bool Equals(object? o) => o is uint2 u && Equals(u);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
}

/// <summary>An RGBA colour of four bytes.</summary>
public struct byte4
{
    public byte X, Y, Z, W;
    public byte4(byte r, byte g, byte b, byte a) { X = r; Y = g; Z = b; W = a; }
}

public static class Color
{
    public static byte4 Yellow => new(255, 255, 0, 255);
    public static byte4 Green => new(0, 255, 0, 255);
    public static byte4 Cyan => new(0, 255, 255, 255);
    public static byte4 White => new(255, 255, 255, 255);
}
