/*
 * Sums the thrust of a set of engines and their torque about the center of mass with every gimbal
 * at neutral, then compares the part of that torque lying across the thrust axis with what the
 * vehicle's gimbals can cancel. Rest reads each nozzle's force, position and direction. It uses
 * the allocator's gimbal geometry for nozzles a gimbal drives, and the part's assembly transform
 * for the rest. LateralAgainstGimbals calls Rest, then asks the allocator's solver for an
 * oversized opposing torque and reads back what it achieves.
 */
using System;
using System.Collections.Generic;

using Brutal.Numerics;

using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Torque of the existing gimbaled engines at the center of mass.</summary>
internal static class KsaThrustMoment
{
	/// <summary>
	/// Torque about the center of mass and total thrust of the given engines, with gimbals at neutral.
	/// Torque moves with the center of mass; thrust does not. Gimbaled and fixed nozzles are included.
	/// </summary>
	internal static (double3 Torque, double3 Thrust) Rest(Vehicle vehicle, IEnumerable<EngineController> engines)
	{
		float3 comAsmb = vehicle.CenterOfMassAsmbF;
		double3 com = new double3(comAsmb.X, comAsmb.Y, comAsmb.Z);
		// Maps each nozzle to the gimbal that drives it; if two gimbals list the same nozzle, the
		// one seen last wins.
		Dictionary<RocketNozzle, GimbalController> gimbals = new Dictionary<RocketNozzle, GimbalController>();
		foreach (GimbalController gimbal in vehicle.Parts.Modules.Get<GimbalController>())
		{
			foreach (RocketNozzle nozzle in gimbal.Data.Nozzles)
			{
				gimbals[nozzle] = gimbal;
			}
		}

		double3 torque = double3.Zero;
		double3 thrust = double3.Zero;
		foreach (EngineController engine in engines)
		{
			foreach (Rocket rocket in engine.Rockets)
			{
				foreach (RocketNozzle nozzle in rocket.AllNozzles)
				{
					// Nozzles with no core or no parent part can't be evaluated and contribute
					// nothing.
					if (nozzle.Core is null || nozzle.Parent is not { } part)
					{
						continue;
					}

					RocketCoreConditions conditions = nozzle.Core.ComputeConditions(1f);
					double force = nozzle.ComputePerformance(ref conditions).GetTotalThrust();
					// Non-finite, zero or negative thrust is skipped, so one bad nozzle can't turn
					// the sums into NaN.
					if (!double.IsFinite(force) || force <= 0.0)
					{
						continue;
					}

					double3 location;
					double3 direction;
					// Gimbaled nozzles take position and direction from the gimbal at commands (0,
					// 0), the same point the allocator's columns are differenced around.
					if (gimbals.TryGetValue(nozzle, out GimbalController gimbal))
					{
						location = KsaTvcAllocator.ThrustLocation(gimbal, 0.0, 0.0);
						direction = KsaTvcAllocator.ThrustDirection(gimbal, 0.0, 0.0);
					}
					else
					{
						float3 locAsmb = nozzle.LocationAsmb;
						double4x4 matrix = part.MatrixAsmb2VehicleAsmb;
						float3 locationVehicle = Float3Ex.Transform(locAsmb, float4x4.Pack(ref matrix));
						// The exhaust leaves opposite to the thrust, so it is negated before being
						// rotated from the part's frame into the vehicle assembly frame.
						float3 exhaust = -nozzle.ExhaustDirectionAsmb;
						doubleQuat rotation = part.Asmb2VehicleAsmb;
						float3 directionVehicle = Float3Ex.Transform(exhaust, floatQuat.Pack(ref rotation, default));
						location = new double3(locationVehicle.X, locationVehicle.Y, locationVehicle.Z);
						direction = new double3(directionVehicle.X, directionVehicle.Y, directionVehicle.Z);
					}

					// The direction is normalized and rescaled to the nozzle's force, so a
					// non-unit direction can't distort the magnitude; a zero-length one is
					// skipped.
					double magnitude = direction.Length();
					if (!(magnitude > 0.0))
					{
						continue;
					}
					double3 unit = direction * (force / magnitude);
					torque += double3.Cross(location - com, unit);
					thrust += unit;
				}
			}
		}

		return (torque, thrust);
	}

	/// <summary>
	/// Lateral part of the rest torque, and how much torque the engines' gimbals can apply against it.
	/// </summary>
	internal static (double LateralTorque, double ControlTorque) LateralAgainstGimbals(
		Vehicle vehicle,
		IReadOnlyCollection<EngineController> engines)
	{
		(double3 rest, double3 longitudinal) = Rest(vehicle, engines);
		// The net thrust direction serves as the longitudinal axis; with no net thrust there is no
		// axis, and both results are zero.
		double axisLength = longitudinal.Length();
		if (!(axisLength > 0.0))
		{
			return (0.0, 0.0);
		}

		double3 axis = longitudinal / axisLength;
		// Removes the torque component along the thrust axis. For example, rest (3, 4, 5) with
		// axis (0, 0, 1) leaves lateral (3, 4, 0), of length 5.
		double3 lateral = rest - axis * double3.Dot(rest, axis);
		double lateralLength = lateral.Length();
		// A negligible lateral torque needs no correction and is reported as unlimited headroom.
		if (!(lateralLength > 1.0e-6))
		{
			return (0.0, double.PositiveInfinity);
		}

		List<GimbalController> gimbals = new List<GimbalController>();
		foreach (GimbalController gimbal in vehicle.Parts.Modules.Get<GimbalController>())
		{
			foreach (RocketNozzle nozzle in gimbal.Data.Nozzles)
			{
				if (nozzle.Rocket?.Controller is EngineController engine && Contains(engines, engine))
				{
					gimbals.Add(gimbal);
					// One matching nozzle is enough; the break keeps a gimbal from being added
					// once per nozzle.
					break;
				}
			}
		}

		if (gimbals.Count == 0)
		{
			return (lateralLength, 0.0);
		}

		double[] maximumThrust = new double[gimbals.Count];
		double aggregateThrust = 0.0;
		for (int index = 0; index < gimbals.Count; ++index)
		{
			maximumThrust[index] = gimbals[index].Data.MaximumThrust;
			aggregateThrust += maximumThrust[index];
		}

		double3 direction = -lateral / lateralLength;
		// Two commands per gimbal, in the allocator's column order.
		double[] output = new double[2 * gimbals.Count];
		// The request points against the lateral torque, at 1000 times the summed maximum thrust
		// (at least 1). The achieved torque, not the request, then sets the result unless lever
		// arms reach 1000 units.
		TvcAllocationResult result = KsaTvcAllocator.Solve(
			gimbals.ToArray(),
			maximumThrust,
			vehicle.CenterOfMassAsmbF,
			direction * (Math.Max(aggregateThrust, 1.0) * 1000.0),
			output,
			true,
			default);
		// Only achieved torque along the requested direction counts, and a negative projection
		// becomes zero; both returned values are torques.
		double controlTorque = Math.Max(double3.Dot(result.AchievedTorque, direction), 0.0);
		return (lateralLength, controlTorque);
	}

	private static bool Contains(IReadOnlyCollection<EngineController> engines, EngineController engine)
	{
		foreach (EngineController member in engines)
		{
			// Identity comparison: an engine matches only if that same instance is in the
			// collection.
			if (ReferenceEquals(member, engine)) return true;
		}
		return false;
	}
}
