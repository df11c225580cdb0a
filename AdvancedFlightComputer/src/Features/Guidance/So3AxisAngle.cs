/*
 * Converts a rotation matrix given as three columns into a rotation vector whose direction is the
 * axis and whose length is the angle in radians.
 */
namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Axis-angle (rotation vector) of an orientation basis given as three columns.
/// Rodrigues in the general case; at exactly 180 degrees, where the skew part
/// vanishes, the axis is taken from the largest column of the basis plus identity.
/// </summary>
internal static class So3AxisAngle
{
	internal static void FromBasisColumns(
		double t0x, double t0y, double t0z,
		double t1x, double t1y, double t1z,
		double t2x, double t2y, double t2z,
		out double ex, out double ey, out double ez)
	{
		// Half the antisymmetric part equals sin(angle) times the axis, so skewNorm is sin(angle).
		var skewX = 0.5 * (t1z - t2y);
		var skewY = 0.5 * (t2x - t0z);
		var skewZ = 0.5 * (t0y - t1x);
		var skewNorm = Math.Sqrt(skewX * skewX + skewY * skewY + skewZ * skewZ);
		// From trace = 1 + 2cos(angle); the clamp absorbs rounding outside [-1, 1].
		var cos = Math.Clamp(0.5 * (t0x + t1y + t2z - 1.0), -1.0, 1.0);
		// Atan2 keeps the angle in [0, π] and stays accurate near both ends.
		var angle = Math.Atan2(skewNorm, cos);
		if(skewNorm > 1e-12)
		{
			var scale = angle / skewNorm;
			ex = skewX * scale;
			ey = skewY * scale;
			ez = skewZ * scale;
			return;
		}
		// A vanishing skew part with a non-negative cosine is the identity and falls through to
		// the zero vector.
		if(cos < 0.0)
		{
			// 180 degrees: the skew numerator is exactly zero for any unit
			// basis, but the columns still carry the axis as
			// (2·axis·axisᵀ − I): the diagonal correction differs per column,
			// so select the largest.
			var c0x = t0x + 1.0;
			var c0y = t0y;
			var c0z = t0z;
			var c1x = t1x;
			var c1y = t1y + 1.0;
			var c1z = t1z;
			var c2x = t2x;
			var c2y = t2y;
			var c2z = t2z + 1.0;
			var n0 = c0x * c0x + c0y * c0y + c0z * c0z;
			var n1 = c1x * c1x + c1y * c1y + c1z * c1z;
			var n2 = c2x * c2x + c2y * c2y + c2z * c2z;
			double ax, ay, az, n2sq;
			if(n0 >= n1 && n0 >= n2)
			{
				ax = c0x;
				ay = c0y;
				az = c0z;
				n2sq = n0;
			}
			else if(n1 >= n2)
			{
				ax = c1x;
				ay = c1y;
				az = c1z;
				n2sq = n1;
			}
			else
			{
				ax = c2x;
				ay = c2y;
				az = c2z;
				n2sq = n2;
			}
			// Guards against a column that is zero after rounding.
			if(n2sq > 1e-18)
			{
				var scale = angle / Math.Sqrt(n2sq);
				ex = ax * scale;
				ey = ay * scale;
				ez = az * scale;
				return;
			}
		}
		// A vanishing axis means no rotation at all.
		ex = 0.0;
		ey = 0.0;
		ez = 0.0;
	}
}
