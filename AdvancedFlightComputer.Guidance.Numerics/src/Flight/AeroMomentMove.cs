/*
 * Shifts aerodynamic moment coefficients to a new reference point by adding the cross product of
 * the offset S with the force coefficient, divided by a reference length. The array form works one
 * grid point at a time on interleaved x, y, z triples. The table form passes a table's control
 * points through the array form and builds a new BodyAeroTable on the moment table's grids, frame
 * and sphere flag, which refits the spline. MovedTrimCm instead builds the force from drag and
 * lift fits over the angle-of-attack grid and projects the shifted moment onto one axis. Bad input
 * gives null, and the table overload then returns the moment table unchanged.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// Moves a tabled moment fit to a new moment centre. The tables hold three
/// coefficients per grid point, and the moment is corrected component by component
/// with the force coefficients at the same point:
///
/// <code>
///     Mx' = Mx + (dy·Fz − dz·Fy)/L        My' = My + (dz·Fx − dx·Fz)/L
///     Mz' = Mz + (dx·Fy − dy·Fx)/L        S = (dx, dy, dz) is R − R0
/// </code>
///
/// Because the correction is linear in the force, it is applied to the control
/// points directly and the moved table is fitted from them.
/// </summary>
public static class AeroMomentMove
{
    /// <summary>
    /// The moment table about the point <c>(dx, dy, dz)</c> from this one, or null when
    /// an input is missing, the lengths do not match or are not a multiple of three,
    /// or <paramref name="length"/> is not positive.
    /// </summary>
    public static double[]? Moved(double[] force, double[] moment, double dx, double dy, double dz, double length)
    {
        // The !(length > 0) form also rejects NaN, and it keeps a zero length from turning every
        // correction into an infinity.
        if (force == null || moment == null || force.Length != moment.Length
            || moment.Length % 3 != 0 || !(length > 0)) return null;
        var moved = new double[moment.Length];
        // Each pass handles one grid point: i, i + 1 and i + 2 are its x, y and z components, so
        // both arrays must use the same grid order. For example, force (0, 0, 2), dx = 1, dy = dz
        // = 0 and L = 2 leave Mx and Mz unchanged and add (0·0 − 1·2)/2 = −1 to My.
        for (int i = 0; i < moment.Length; i += 3)
        {
            double fx = force[i], fy = force[i + 1], fz = force[i + 2];
            moved[i] = moment[i] + (dy * fz - dz * fy) / length;
            moved[i + 1] = moment[i + 1] + (dz * fx - dx * fz) / length;
            moved[i + 2] = moment[i + 2] + (dx * fy - dy * fx) / length;
        }
        return moved;
    }

    /// <inheritdoc cref="Moved(double[], double[], double, double, double, double)"/>
    public static BodyAeroTable? Moved(BodyAeroTable? force, BodyAeroTable? moment,
        double dx, double dy, double dz, double length)
    {
        // With no force table there is nothing to move by, so the moment table comes back as it
        // is, and null comes back only when the moment table is itself null.
        if (force == null || moment == null) return moment;
        var moved = Moved(force.Values, moment.Values, dx, dy, dz, length);
        // A null from the array overload, caused by mismatched lengths or a bad length, also
        // returns the unmoved table.
        return moved == null ? moment
            : new BodyAeroTable(moment.MachGrid, moment.AlphaGridDeg, moment.BetaGridDeg, moved,
                moment.Frame, moment.Sphere);
    }

    /// <summary>
    /// Moves the trimmed moment directly from the drag and lift coefficient fits:
    ///
    /// <code>
    ///     X = (cos α + sin α·bx, sin α·by, sin α·bz)
    ///     Z = (sin α − cos α·bx, −cos α·by, −cos α·bz)
    ///     F = −Cd·X + Cl·Z
    ///     Cm' = Cm + ((S × F) · (0, bz, −by))/L
    /// </code>
    ///
    /// where <c>Cd</c> and <c>Cl</c> are the drag and lift coefficient fits, indexed
    /// with the angle of attack innermost. This avoids routing the same
    /// aerodynamic force through the three body-axis moment-force tables.
    /// </summary>
    public static double[]? MovedTrimCm(double[] cd, double[] cl, double[] cm, double[] alphaDeg,
        double bx, double by, double bz, double dx, double dy, double dz, double length)
    {
        // cm must hold a whole number of angle-of-attack sweeps, because the angle for entry i is
        // taken as alphaDeg[i % n].
        if (cd == null || cl == null || cm == null || alphaDeg == null || alphaDeg.Length == 0
            || cd.Length != cm.Length || cl.Length != cm.Length
            || cm.Length % alphaDeg.Length != 0 || !(length > 0)) return null;

        // (0, bz, −by) is the axis that the shifted moment is projected onto, as in the formula
        // above.
        double sx = 0, sy = bz, sz = -by;
        int n = alphaDeg.Length;
        var moved = new double[cm.Length];
        for (int i = 0; i < cm.Length; i++)
        {
            // The angle index wraps with the innermost position. With three angles and six
            // entries, entry 4 uses alphaDeg[1].
            double a = alphaDeg[i % n] * Math.PI / 180;
            double c = Math.Cos(a), s = Math.Sin(a);
            // These are the formula's X and Z vectors at this angle, with the b components folded
            // in.
            double xx = c + s * bx, xy = s * by, xz = s * bz;
            double zx = s - c * bx, zy = -c * by, zz = -c * bz;
            double fx = -cd[i] * xx + cl[i] * zx;
            double fy = -cd[i] * xy + cl[i] * zy;
            double fz = -cd[i] * xz + cl[i] * zz;
            // S × F is the extra moment that the offset adds at this point, before projection.
            double mx = dy * fz - dz * fy;
            double my = dz * fx - dx * fz;
            double mz = dx * fy - dy * fx;
            // Only the part along the projection axis is added, scaled by 1/L.
            moved[i] = cm[i] + (mx * sx + my * sy + mz * sz) / length;
        }
        return moved;
    }
}
