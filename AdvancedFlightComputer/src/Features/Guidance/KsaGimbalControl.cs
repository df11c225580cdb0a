/*
 * Drives the gimbals of the vehicle's lit engines from a torque demand in the assembly frame.
 * Gimbals collects each gimbal module whose nozzles belong to an active engine, with the thrust it
 * swings at the current throttle. PredictLsq asks KsaTvcAllocator.Solve what a demand would give
 * without touching the gimbals; Command solves and writes the lit engines' commands; Disengage
 * returns every gimbal of the vehicle to neutral.
 */
using System.Collections.Generic;

using Brutal.Numerics;

using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Gimbal commands for an attitude torque.</summary>
internal static class KsaGimbalControl
{
	/// <summary>The torque (assembly frame) the lit engines' gimbals would give for <paramref name="torqueAsmb"/>.</summary>
	internal static double3 PredictLsq(Vehicle vehicle, double3 torqueAsmb, out TvcAllocationResult result)
	{
		(GimbalController[] gimbals, double[] thrust) = Gimbals(vehicle);
		result = KsaTvcAllocator.Solve(gimbals, thrust, vehicle.CenterOfMassAsmbF, torqueAsmb,
			new double[2 * gimbals.Length], false, default);
		return result.AchievedTorque;
	}

	/// <summary>Solves for <paramref name="torqueAsmb"/> and commands the gimbals of the lit engines; idle ones are left as they are (parked).</summary>
	internal static TvcAllocationResult Command(Vehicle vehicle, double3 torqueAsmb)
	{
		(GimbalController[] gimbals, double[] thrust) = Gimbals(vehicle);
		double[] commands = new double[2 * gimbals.Length];
		TvcAllocationResult result = KsaTvcAllocator.Solve(gimbals, thrust, vehicle.CenterOfMassAsmbF, torqueAsmb,
			commands, false, default);
		for (int g = 0; g < gimbals.Length; ++g)
		{
			gimbals[g].Command = new float2((float)commands[2 * g], (float)commands[2 * g + 1]);
		}
		return result;
	}

	/// <summary>Puts every gimbal of the vehicle back to neutral. A null vehicle is ignored.</summary>
	internal static void Disengage(Vehicle? vehicle)
	{
		if (vehicle is null) return;
		foreach (GimbalController gimbal in vehicle.Parts.Modules.Get<GimbalController>())
		{
			gimbal.Command = float2.Zero;
		}
	}

	private static (GimbalController[] Gimbals, double[] Thrust) Gimbals(Vehicle vehicle)
	{
		List<GimbalController> gimbals = new List<GimbalController>();
		List<double> thrust = new List<double>();
		foreach (GimbalController gimbal in vehicle.Parts.Modules.Get<GimbalController>())
		{
			foreach (RocketNozzle nozzle in gimbal.Data.Nozzles)
			{
				// One lit nozzle is enough for the gimbal to steer.
				if (nozzle.Rocket.Controller is EngineController { IsActive: true })
				{
					gimbals.Add(gimbal);
					thrust.Add(gimbal.Data.MaximumThrust * vehicle.Throttle);
					break;
				}
			}
		}
		return (gimbals.ToArray(), thrust.ToArray());
	}
}
