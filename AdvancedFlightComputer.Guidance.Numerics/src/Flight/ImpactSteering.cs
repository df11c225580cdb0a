namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// Steering helpers on the 3×3 impact sensitivity matrix
/// ∂(Fx,Fy,Fz)/∂(vx,vy,vz) produced by
/// <see cref="ImpactPredictor.VelocityJacobian"/>.
/// </summary>
public static class ImpactSteering
{
    /// <summary>Default step scaling: λ = 1 takes the full linearized step.</summary>
    public const double DefaultLambda = 1.0;

    /// <summary>
    /// Velocity direction that leaves the impact point unchanged to first
    /// order: the cross product of the pair of sensitivity rows spanning
    /// the largest area, normalized. Expects <paramref name="dGroundDv"/>
    /// row-major as written by <see cref="ImpactPredictor.VelocityJacobian"/>.
    /// Returns false (and a zero direction) for non-finite or zero input,
    /// or when that largest area is below 1e-6 of the squared Frobenius norm.
    /// </summary>
    public static bool FreeDirection(System.ReadOnlySpan<double> dGroundDv, System.Span<double> freeDir)
    {
        if (dGroundDv.Length < 9)
            throw new System.ArgumentException("Need a 3x3.", nameof(dGroundDv));
        if (freeDir.Length < 3)
            throw new System.ArgumentException("Need room for 3.", nameof(freeDir));

        freeDir[0] = freeDir[1] = freeDir[2] = 0.0;

        // Frobenius norm of the matrix, the scale for the rejection test.
        double norm = 0.0;
        for (int i = 0; i < 9; i++)
        {
            if (!double.IsFinite(dGroundDv[i])) return false;
            norm += dGroundDv[i] * dGroundDv[i];
        }
        norm = System.Math.Sqrt(norm);
        if (norm <= 0.0) return false;

        double best = 0.0;
        for (int i = 0; i < 3; i++)
        {
            for (int j = i + 1; j < 3; j++)
            {
                double ax = dGroundDv[i * 3], ay = dGroundDv[i * 3 + 1], az = dGroundDv[i * 3 + 2];
                double bx = dGroundDv[j * 3], by = dGroundDv[j * 3 + 1], bz = dGroundDv[j * 3 + 2];
                double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
                double cl = System.Math.Sqrt(cx * cx + cy * cy + cz * cz);
                if (cl > best)
                {
                    best = cl;
                    freeDir[0] = cx / cl; freeDir[1] = cy / cl; freeDir[2] = cz / cl;
                }
            }
        }

        // Too small an area: the rows are nearly parallel and the
        // direction is not well defined.
        if (best < 1e-6 * norm * norm)
        {
            freeDir[0] = freeDir[1] = freeDir[2] = 0.0;
            return false;
        }
        return true;
    }

    /// <summary>Solves the 3×3 system a·x = b (a row-major) by Gaussian
    /// elimination with partial pivoting; returns false when a pivot is
    /// below 1e-300.</summary>
    private static bool Solve3(System.Span<double> a, System.ReadOnlySpan<double> b, System.Span<double> x)
    {
        System.Span<double> m = stackalloc double[12]; // augmented [A|b]
        for (int i = 0; i < 3; i++)
        {
            m[i * 4] = a[i * 3]; m[i * 4 + 1] = a[i * 3 + 1]; m[i * 4 + 2] = a[i * 3 + 2]; m[i * 4 + 3] = b[i];
        }

        for (int col = 0; col < 3; col++)
        {
            int bestRow = col;
            for (int r = col + 1; r < 3; r++)
                if (System.Math.Abs(m[r * 4 + col]) > System.Math.Abs(m[bestRow * 4 + col]))
                    bestRow = r;
            if (System.Math.Abs(m[bestRow * 4 + col]) < 1e-300) return false;
            if (bestRow != col)
            {
                for (int k = 0; k < 4; k++)
                {
                    double tmp = m[col * 4 + k]; m[col * 4 + k] = m[bestRow * 4 + k]; m[bestRow * 4 + k] = tmp;
                }
            }
            for (int r = 0; r < 3; r++)
            {
                if (r == col) continue;
                double f = m[r * 4 + col] / m[col * 4 + col];
                for (int k = col; k < 4; k++) m[r * 4 + k] -= f * m[col * 4 + k];
            }
        }

        for (int i = 0; i < 3; i++) x[i] = m[i * 4 + 3] / m[i * 4 + i];
        return true;
    }
}
