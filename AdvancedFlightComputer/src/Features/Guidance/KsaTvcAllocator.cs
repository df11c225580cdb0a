/*
 * Models each gimbal's thrust direction and application point as functions of two commands in [-1,
 * 1], and from them builds a linear map from commands to vehicle torque and force. FillColumns
 * differentiates that geometry around neutral into two columns per gimbal. AxisCapability uses a
 * 3x3 inverse of those columns to rate the torque one axis gets before any gimbal saturates.
 * Redistribute spends leftover torque on gimbals still inside their unit disk. Arrays share one
 * layout: column 2*g+k holds three components starting at 3*column, and commands follow the same
 * 2*g+k order.
 */
using System;

using Brutal.Numerics;

using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Converts requested vehicle torque/force into gimbal commands.
/// Finite-difference columns are evaluated at (+h,0), (-h,0), (0,+h), (0,-h).
/// </summary>
public static class KsaTvcAllocator
{
	/// <summary>
	/// Probes at ±0.5 stay inside the clamp, and the divisor 2*DiffStep is exactly 1.
	/// </summary>
	private const double DiffStep = 0.5;
	private const double RelativeRegularization = 1.0e-6;
	private const double WeakAxisShare = 0.25;

	public static double3 ThrustDirection(GimbalController gc, double commandY, double commandZ)
	{
		Gimbal geometry = gc.Gimbal;
		doubleQuat pitchYawToVehicle = doubleQuat.Unpack(ref gc.Data.Gimbal2VehicleAsmb, default);
		float3 initialAsmb = gc.Data.InitialDirGimbal;
		double3 direction = new double3(initialAsmb.X, initialAsmb.Y, initialAsmb.Z);
		// Commands are clamped, so anything beyond ±1 gives the full angle; the Y command drives
		// the AxisY angle and the Z command the AxisZ angle.
		double pitch = Math.Clamp(commandY, -1.0, 1.0) * geometry.AxisY.MaxAngle;
		double yaw = Math.Clamp(commandZ, -1.0, 1.0) * geometry.AxisZ.MaxAngle;
		doubleQuat gimbalToVehicle = Gimbal.ComputeGimbal2Asmb(pitch, yaw);
		return Double3Ex.Transform(Double3Ex.Transform(direction, gimbalToVehicle), pitchYawToVehicle);
	}

	public static double3 ThrustLocation(GimbalController gc, double commandY, double commandZ)
	{
		Gimbal geometry = gc.Gimbal;
		doubleQuat pitchYawToVehicle = doubleQuat.Unpack(ref gc.Data.Gimbal2VehicleAsmb, default);
		float3 offsetAsmb = gc.Data.ThrustOffsetGimbal;
		double pitch = Math.Clamp(commandY, -1.0, 1.0) * geometry.AxisY.MaxAngle;
		double yaw = Math.Clamp(commandZ, -1.0, 1.0) * geometry.AxisZ.MaxAngle;
		doubleQuat gimbalToVehicle = Gimbal.ComputeGimbal2Asmb(pitch, yaw);
		double3 offset = new double3(offsetAsmb.X, offsetAsmb.Y, offsetAsmb.Z);
		// The thrust offset swings with the deflection around the pivot, so the lever arm changes
		// with the command as well as the direction.
		return GimbalPivot(gc) + Double3Ex.Transform(Double3Ex.Transform(offset, gimbalToVehicle), pitchYawToVehicle);
	}

	/// <summary>Torque about the center of mass: (location - CoM) cross direction, times thrust.</summary>
	internal static double3 Torque(GimbalController gc, float3 comAsmb, double thrust, double commandY, double commandZ)
	{
		double3 com = new double3(comAsmb.X, comAsmb.Y, comAsmb.Z);
		return double3.Cross(ThrustLocation(gc, commandY, commandZ) - com, ThrustDirection(gc, commandY, commandZ) * thrust);
	}

	public static double3 GimbalPivot(GimbalController gc)
	{
		float3 pivotAsmb = gc.Data.PivotPosVehicleAsmb;
		return new double3(pivotAsmb.X, pivotAsmb.Y, pivotAsmb.Z);
	}

	/// <summary>Fill this gimbal's two torque/force columns (Y, then Z) by central differences.</summary>
	internal static void FillColumns(
		GimbalController gc,
		float3 comAsmb,
		double thrust,
		double[] bTorque,
		double[] bForce,
		int gimbalIndex)
	{
		double3 com = new double3(comAsmb.X, comAsmb.Y, comAsmb.Z);
		for (int axis = 0; axis < 2; ++axis)
		{
			// Axis 0 probes the Y command and axis 1 the Z command, so each gimbal stores its Y
			// column, then its Z column.
			double plusY = axis == 0 ? DiffStep : 0.0;
			double plusZ = axis == 1 ? DiffStep : 0.0;
			double3 plus = ThrustDirection(gc, plusY, plusZ);
			double3 minus = ThrustDirection(gc, -plusY, -plusZ);
			double3 plusLever = ThrustLocation(gc, plusY, plusZ) - com;
			double3 minusLever = ThrustLocation(gc, -plusY, -plusZ) - com;
			// Central difference around neutral, not around the current command, so the columns
			// describe deflection from zero.
			double3 force = (plus - minus) * (thrust / (2.0 * DiffStep));
			// Torque is differenced as a whole, capturing both the turning direction and the
			// moving lever arm.
			double3 torque = (double3.Cross(plusLever, plus * thrust)
				- double3.Cross(minusLever, minus * thrust)) * (1.0 / (2.0 * DiffStep));
			// Each column takes three consecutive doubles, so both arrays need at least six
			// entries per gimbal.
			int column = 2 * gimbalIndex + axis;
			bTorque[3 * column] = torque.X;
			bTorque[3 * column + 1] = torque.Y;
			bTorque[3 * column + 2] = torque.Z;
			bForce[3 * column] = force.X;
			bForce[3 * column + 1] = force.Y;
			bForce[3 * column + 2] = force.Z;
		}
	}

	/// <summary>
	/// Gimbal commands (Y, Z per gimbal, into <paramref name="output"/>) for a torque request about
	/// the center of mass. The regularized least-squares step starts from neutral and Redistribute
	/// keeps every gimbal on its unit disk. An axis rated under WeakAxisShare of the strongest one is
	/// weak: it takes what the others leave unless <paramref name="trackWeak"/> is set. A non-zero
	/// <paramref name="forceRequest"/> is then spent from the headroom the torque left.
	/// </summary>
	public static TvcAllocationResult Solve(
		GimbalController[] gimbals,
		double[] maxThrust,
		float3 comAsmb,
		double3 request,
		double[] output,
		bool trackWeak,
		double3 forceRequest)
	{
		int engines = gimbals.Length;
		int cols = 2 * engines;
		Array.Clear(output, 0, cols);
		TvcAllocationResult result = new TvcAllocationResult { GimbalCount = engines, SaturationScale = 1.0, WeakAxisScale = 1.0 };
		if (engines == 0) return result;

		double[] bTorque = new double[3 * cols];
		double[] bForce = new double[3 * cols];
		for (int g = 0; g < engines; ++g)
		{
			FillColumns(gimbals[g], comAsmb, maxThrust[g], bTorque, bForce, g);
		}
		Span<double> gram = stackalloc double[9];
		for (int column = 0; column < cols; ++column)
		{
			for (int i = 0; i < 3; ++i)
			{
				for (int j = 0; j < 3; ++j) gram[3 * i + j] += bTorque[3 * column + i] * bTorque[3 * column + j];
			}
		}
		// The regularization scales with the columns, so a large engine and a small one are
		// damped alike.
		double lambda = RelativeRegularization * Math.Max((gram[0] + gram[4] + gram[8]) / 3.0, 1.0e-12);
		gram[0] += lambda;
		gram[4] += lambda;
		gram[8] += lambda;
		if (!Invert3x3(gram, out Span<double> inverse)) return result;

		double3 capability = new double3(
			AxisCapability(bTorque, cols, inverse, 0),
			AxisCapability(bTorque, cols, inverse, 1),
			AxisCapability(bTorque, cols, inverse, 2));
		result.MaxTorque = capability;
		int weak = -1;
		double strongest = Math.Max(capability.X, Math.Max(capability.Y, capability.Z));
		double weakest = Math.Min(capability.X, Math.Min(capability.Y, capability.Z));
		if (weakest < WeakAxisShare * strongest)
		{
			weak = capability.X == weakest ? 0 : capability.Y == weakest ? 1 : 2;
		}
		Redistribute(bTorque, cols, request, weak, lambda, output, trackWeak);
		if (forceRequest != double3.Zero)
		{
			Redistribute(bForce, cols, forceRequest, -1, lambda, output, true);
		}

		double3 torque = double3.Zero;
		double3 force = double3.Zero;
		for (int g = 0; g < engines; ++g)
		{
			double commandY = output[2 * g];
			double commandZ = output[2 * g + 1];
			// Differences from neutral, as the columns are.
			torque += Torque(gimbals[g], comAsmb, maxThrust[g], commandY, commandZ) - Torque(gimbals[g], comAsmb, maxThrust[g], 0.0, 0.0);
			force += (ThrustDirection(gimbals[g], commandY, commandZ) - ThrustDirection(gimbals[g], 0.0, 0.0)) * maxThrust[g];
		}
		result.AchievedTorque = torque;
		result.AchievedForce = force;
		double requestLength = request.Length();
		if (requestLength > 0.0)
		{
			result.SaturationScale = Math.Clamp(double3.Dot(torque, request) / (requestLength * requestLength), 0.0, 1.0);
		}
		double weakScale = 1.0;
		for (int axis = 0; axis < 3; ++axis)
		{
			double wanted = axis == 0 ? request.X : axis == 1 ? request.Y : request.Z;
			double got = axis == 0 ? torque.X : axis == 1 ? torque.Y : torque.Z;
			if (Math.Abs(wanted) > 1.0e-9 * (requestLength + 1.0)) weakScale = Math.Min(weakScale, got / wanted);
		}
		result.WeakAxisScale = weakScale;
		result.DemandClamped = forceRequest != double3.Zero
			&& (forceRequest - force).Length() > 1.0e-6 * (forceRequest.Length() + 1.0);
		return result;
	}

	/// <summary>
	/// Alignment of the torque columns with one torque axis under the given inverse,
	/// divided by the largest per-gimbal command that inverse produces.
	/// </summary>
	private static double AxisCapability(double[] bTorque, int cols, ReadOnlySpan<double> pseudoInverse, int axis)
	{
		// Column axis of the row-major inverse: the weights that request one unit of torque about
		// that axis.
		double wx = pseudoInverse[axis];
		double wy = pseudoInverse[3 + axis];
		double wz = pseudoInverse[6 + axis];
		double magnitude = 0.0;
		double alignment = 0.0;
		int engines = cols / 2;
		for (int engine = 0; engine < engines; ++engine)
		{
			int first = 2 * engine;
			int second = first + 1;
			// a and b are this gimbal's two commands for that unit request.
			double a = bTorque[3 * first] * wx + bTorque[3 * first + 1] * wy + bTorque[3 * first + 2] * wz;
			double b = bTorque[3 * second] * wx + bTorque[3 * second + 1] * wy + bTorque[3 * second + 2] * wz;
			magnitude = Math.Max(magnitude, Math.Sqrt(a * a + b * b));
			// Accumulates the torque the unit request actually produces on that axis.
			alignment += bTorque[3 * first + axis] * a + bTorque[3 * second + axis] * b;
		}
		// Scaling the request until the largest gimbal command reaches 1 multiplies that torque by
		// 1/magnitude. For example, alignment 1 with a largest command of 0.02 gives 50; with no
		// command at all the result is 0.
		return magnitude > 0.0 ? alignment / magnitude : 0.0;
	}

	/// <summary>
	/// Moves the unsaturated gimbals toward the remaining torque with a regularized least-squares step,
	/// scaled so each command stays on the unit disk; saturated gimbals are frozen.
	/// </summary>
	private static void Redistribute(
		double[] b,
		int cols,
		double3 strong,
		int weak,
		double lambda,
		double[] commands,
		bool trackWeak = false)
	{
		int engines = cols / 2;
		Span<bool> frozen = stackalloc bool[engines];
		Span<double> gram = stackalloc double[9];
		double strongLength = Math.Sqrt(double3.Dot(strong, strong));
		// Each partial step puts at least one live gimbal on its boundary, so one pass per gimbal
		// is enough.
		for (int iteration = 0; iteration < engines; ++iteration)
		{
			int live = 0;
			for (int engine = 0; engine < engines; ++engine)
			{
				double commandYaw = commands[2 * engine];
				double commandPitch = commands[2 * engine + 1];
				// A gimbal within 1e-9 of the unit circle is frozen for good and keeps its
				// command.
				if (!frozen[engine] && Math.Sqrt(commandYaw * commandYaw + commandPitch * commandPitch) >= 1.0 - 1.0e-9)
				{
					frozen[engine] = true;
				}
				if (!frozen[engine]) ++live;
			}
			if (live == 0) return;

			double3 current = default;
			for (int column = 0; column < cols; ++column)
			{
				current += new double3(b[3 * column], b[3 * column + 1], b[3 * column + 2]) * commands[column];
			}
			// Unless the weak axis is tracked, its component of the remaining torque is zero.
			double3 remaining = new double3(
				weak == 0 && !trackWeak ? 0.0 : strong.X - current.X,
				weak == 1 && !trackWeak ? 0.0 : strong.Y - current.Y,
				weak == 2 && !trackWeak ? 0.0 : strong.Z - current.Z);
			// Stops once the remainder is negligible relative to the target; the +1 keeps the
			// tolerance nonzero for a zero target.
			if (!(Math.Sqrt(double3.Dot(remaining, remaining)) > 1.0e-9 * (strongLength + 1.0))) return;

			// Builds B·Bᵀ over live columns only, filling the upper triangle and mirroring it,
			// then adds lambda to the diagonal.
			gram.Clear();
			for (int engine = 0; engine < engines; ++engine)
			{
				if (frozen[engine]) continue;
				for (int rank = 0; rank < 2; ++rank)
				{
					int column = 2 * engine + rank;
					double wx = b[3 * column];
					double wy = b[3 * column + 1];
					double wz = b[3 * column + 2];
					gram[0] += wx * wx;
					gram[1] += wx * wy;
					gram[2] += wx * wz;
					gram[4] += wy * wy;
					gram[5] += wy * wz;
					gram[8] += wz * wz;
				}
			}
			gram[3] = gram[1];
			gram[6] = gram[2];
			gram[7] = gram[5];
			gram[0] += lambda;
			gram[4] += lambda;
			gram[8] += lambda;
			if (!Invert3x3(gram, out Span<double> inverse)) return;

			// f solves (B·Bᵀ + lambda·I)·f = remaining; each live command's step is its column
			// dotted with f.
			double fx = inverse[0] * remaining.X + inverse[1] * remaining.Y + inverse[2] * remaining.Z;
			double fy = inverse[3] * remaining.X + inverse[4] * remaining.Y + inverse[5] * remaining.Z;
			double fz = inverse[6] * remaining.X + inverse[7] * remaining.Y + inverse[8] * remaining.Z;
			double scale = 1.0;
			for (int engine = 0; engine < engines; ++engine)
			{
				if (frozen[engine]) continue;
				int yaw = 2 * engine;
				int pitch = yaw + 1;
				double projectedYaw = b[3 * yaw] * fx + b[3 * yaw + 1] * fy + b[3 * yaw + 2] * fz;
				double projectedPitch = b[3 * pitch] * fx + b[3 * pitch + 1] * fy + b[3 * pitch + 2] * fz;
				// Solves a·s² + linear·s + constant = 0 for the largest s with |c + s·d| = 1. For
				// example, c = (0.6, 0) and d = (0.8, 0) give s = 0.5, which lands at 1.0.
				double a = projectedYaw * projectedYaw + projectedPitch * projectedPitch;
				if (a < 1.0e-18) continue;
				double currentYaw = commands[yaw];
				double currentPitch = commands[pitch];
				double linear = 2.0 * (currentYaw * projectedYaw + currentPitch * projectedPitch);
				double constant = currentYaw * currentYaw + currentPitch * currentPitch - 1.0;
				double discriminant = linear * linear - 4.0 * a * constant;
				// With no real crossing the whole step is blocked (scale 0).
				double hitScale = discriminant <= 0.0 ? 0.0 : Math.Max(0.0, (-linear + Math.Sqrt(discriminant)) / (2.0 * a));
				// The smallest crossing caps one shared scale, so the step keeps its direction and
				// no gimbal leaves its disk.
				scale = Math.Min(scale, hitScale);
			}
			for (int engine = 0; engine < engines; ++engine)
			{
				if (frozen[engine]) continue;
				int yaw = 2 * engine;
				int pitch = yaw + 1;
				commands[yaw] += scale * (b[3 * yaw] * fx + b[3 * yaw + 1] * fy + b[3 * yaw + 2] * fz);
				commands[pitch] += scale * (b[3 * pitch] * fx + b[3 * pitch + 1] * fy + b[3 * pitch + 2] * fz);
			}
			// A full step ends the loop; otherwise the gimbal that hit its boundary freezes on the
			// next pass.
			if (scale >= 1.0) return;
		}
	}

	private static bool Invert3x3(ReadOnlySpan<double> m, out Span<double> inv)
	{
		// First-row cofactors give the determinant; the inverse is the adjugate divided by it.
		double c00 = m[4] * m[8] - m[5] * m[7];
		double c01 = m[5] * m[6] - m[3] * m[8];
		double c02 = m[3] * m[7] - m[4] * m[6];
		double det = m[0] * c00 + m[1] * c01 + m[2] * c02;
		inv = new double[9];
		// On a near-zero determinant, inv is returned as all zeros along with false.
		if (Math.Abs(det) < 1.0e-30) return false;
		double scale = 1.0 / det;
		inv[0] = c00 * scale;
		inv[1] = (m[2] * m[7] - m[1] * m[8]) * scale;
		inv[2] = (m[1] * m[5] - m[2] * m[4]) * scale;
		inv[3] = c01 * scale;
		inv[4] = (m[0] * m[8] - m[2] * m[6]) * scale;
		inv[5] = (m[2] * m[3] - m[0] * m[5]) * scale;
		inv[6] = c02 * scale;
		inv[7] = (m[1] * m[6] - m[0] * m[7]) * scale;
		inv[8] = (m[0] * m[4] - m[1] * m[3]) * scale;
		return true;
	}
}
