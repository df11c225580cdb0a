/*
 * Builds linearised thrust-vector-control response columns. ThrustDirection and ThrustLocation
 * turn a normalised gimbal command into an assembly-frame thrust direction and application point.
 * FillColumns samples both at plus and minus the step and writes one torque column and one force
 * column per gimbal axis into caller buffers. AxisCapability scores those torque columns against
 * one column of a 3x3 inverse of the kind Invert3x3 produces. All geometry is read from each
 * controller's data block, so the results hold only while that data is current.
 */
using System;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

// Gimbal→torque/force map for KSA gimbal controllers, computed from each gimbal's data block
// (assembly-frame orientation, pivot and thrust offset).

// geometry: each gimbal is sampled at ±0.5 of its command range on each axis, giving a DEV and a PITCH
// column pair as central differences about the common zero.
//
// per-column capability: a column's moment along an axis is weighed by its projection onto that axis'
// column of the inverse, normalised by the largest such projection over the active set.
public static class KsaTvcAllocator
{
    private const double DiffStep = 0.5;        // command step for the central difference, as a fraction of each axis' MaxAngle
    private const double RelativeRegularization = 1e-6;

    // thrust direction in the vehicle assembly frame for a normalised gimbal command, computed from the
    // gimbal's data block rather than from the controller's world vectors.
    public static double3 ThrustDirection(GimbalController gc, double commandY, double commandZ)
    {
        Gimbal g = gc.Gimbal;
        // rotate gimbal -> asmb by the live orientation. valid for structurally static gimbals (no gimbal
        // under another gimbal)
        doubleQuat g2v = doubleQuat.Unpack(ref gc.Data.Gimbal2VehicleAsmb);
        float3 d0 = gc.Data.InitialDirGimbal;
        double3 dirG = new double3(d0.X, d0.Y, d0.Z);

        // same structure as ComputeGimbal2Asmb: yaw about Y, then pitch about Z (X would be roll, which we don't drive)
        double ay = Math.Clamp(commandY, -1.0, 1.0) * g.AxisY.MaxAngle;
        double az = Math.Clamp(commandZ, -1.0, 1.0) * g.AxisZ.MaxAngle;
        doubleQuat q = Gimbal.ComputeGimbal2Asmb(ay, az);
        return (dirG * q) * g2v;
    }

    // pivot = gimbal pivot position, fixed point in both frames. force leaves the part at the OFFSET tip
    // = pivot + offsetGimbal rotated by the gimbal and then brought into asmb
    public static double3 ThrustLocation(GimbalController gc, double commandY, double commandZ)
    {
        Gimbal g = gc.Gimbal;
        doubleQuat g2v = doubleQuat.Unpack(ref gc.Data.Gimbal2VehicleAsmb);
        float3 o = gc.Data.ThrustOffsetGimbal;

        double ay = Math.Clamp(commandY, -1.0, 1.0) * g.AxisY.MaxAngle;
        double az = Math.Clamp(commandZ, -1.0, 1.0) * g.AxisZ.MaxAngle;
        doubleQuat q = Gimbal.ComputeGimbal2Asmb(ay, az);

        // The offset is rotated before the pivot is added because it swings about the pivot, so a
        // zero offset keeps the force at the pivot for every command.
        return GimbalPivot(gc) + (new double3(o.X, o.Y, o.Z) * q) * g2v;
    }

    public static double3 GimbalPivot(GimbalController gc)
    {
        float3 p = gc.Data.PivotPosVehicleAsmb;
        return new double3(p.X, p.Y, p.Z);
    }

    // build one gimbal's two columns (DEV, PITCH) into the caller's column-major B buffers at slots
    // [2g, 2g+1].
    internal static void FillColumns(
        GimbalController gc, float3 comAsmb, double thrust,
        double[] bTorque, double[] bForce, int gimbalIndex)
    {
        double3 com = new double3(comAsmb.X, comAsmb.Y, comAsmb.Z);
        for (int which = 0; which < 2; which++)     // 0 = DEV (command Y), 1 = PITCH (command Z)
        {
            double cy = which == 0 ? DiffStep : 0.0;
            double cz = which == 1 ? DiffStep : 0.0;

            double3 dirP = ThrustDirection(gc, cy, cz);
            double3 dirN = ThrustDirection(gc, -cy, -cz);
            double3 ptP  = ThrustLocation(gc, cy, cz);
            double3 ptN  = ThrustLocation(gc, -cy, -cz);

            // differenced column = response(+cmd) - response(-cmd) over the full command span; the
            // shared neutral response cancels
            double3 fP = dirP * thrust, fN = dirN * thrust;
            // Torque is taken about the centre of mass using each sample's own application point,
            // so the column includes the lever arm moving as the nozzle swings, not only the force
            // turning.
            double3 tP = double3.Cross(ptP - com, fP), tN = double3.Cross(ptN - com, fN);

            // With DiffStep 0.5 the commands run from -0.5 to +0.5, a span of 1.0, so the divisor
            // 2*DiffStep is 1 and the column equals the plain difference; any other step still
            // yields change per unit of command.
            double3 f = (dirP - dirN) * (thrust / (2.0 * DiffStep));
            double3 t = (tP - tN) * (1.0 / (2.0 * DiffStep));

            // Each column takes three consecutive doubles, so gimbal 1's PITCH column is col 3 at
            // indices 9 to 11; both buffers need 6 entries per gimbal.
            int col = 2 * gimbalIndex + which;
            bTorque[3 * col]     = t.X;  bTorque[3 * col + 1] = t.Y;  bTorque[3 * col + 2] = t.Z;
            bForce[3 * col]      = f.X;  bForce[3 * col + 1]  = f.Y;  bForce[3 * col + 2]  = f.Z;
        }
    }

    // torque-weighted capability of the columns on `axis`, using that axis' column of the inverse and
    // normalised by the largest projection over the active set
    private static double AxisCapability(double[] bTorque, int cols, ReadOnlySpan<double> inv, int axis)
    {
        // With the inverse stored row by row, these three entries form its column for `axis`.
        double r0 = inv[axis], r1 = inv[3 + axis], r2 = inv[6 + axis];
        double best = 0.0, channel = 0.0;
        for (int j = 0; j < cols; j++)
        {
            // proj is the dot product of torque column j with that inverse column; bTorque must
            // hold at least 3*cols values.
            double proj = bTorque[3 * j] * r0 + bTorque[3 * j + 1] * r1 + bTorque[3 * j + 2] * r2;
            best = Math.Max(best, Math.Abs(proj));
            channel += bTorque[3 * j + axis] * proj;
        }
        // No columns, or all projections zero, give 0 instead of a division by zero.
        return best > 0.0 ? channel / best : 0.0;
    }

    // standard 3x3 inverse (cofactors). false when |det| ~ 0 so the caller can leave the inverse at zero
    private static bool Invert3x3(ReadOnlySpan<double> m, out Span<double> inv)
    {
        double c00 = m[4] * m[8] - m[5] * m[7], c01 = m[5] * m[6] - m[3] * m[8], c02 = m[3] * m[7] - m[4] * m[6];
        double det = m[0] * c00 + m[1] * c01 + m[2] * c02;
        // The buffer is allocated before the determinant check, so a false return still hands back
        // nine zeros.
        inv = new double[9];
        // The threshold is absolute and is not scaled by the size of the matrix entries.
        if (Math.Abs(det) < 1e-30) { return false; }

        double s = 1.0 / det;
        inv[0] = c00 * s;                       inv[1] = (m[2] * m[7] - m[1] * m[8]) * s;   inv[2] = (m[1] * m[5] - m[2] * m[4]) * s;
        inv[3] = c01 * s;                       inv[4] = (m[0] * m[8] - m[2] * m[6]) * s;   inv[5] = (m[2] * m[3] - m[0] * m[5]) * s;
        inv[6] = c02 * s;                       inv[7] = (m[1] * m[6] - m[0] * m[7]) * s;   inv[8] = (m[0] * m[4] - m[1] * m[3]) * s;

        return true;
    }
}
