/*
 * Answers whether a vehicle's engines, and optionally its RCS thrusters, still have propellant
 * they can use. AnyUsable makes sure the part tree's modules are collected, then asks each engine
 * and thruster through the IsFueled overloads. These read throttle and propellant state from the
 * same mole and rocket state spans. A rocket counts as fueled only when every one of its cores
 * reports propellant available.
 */
using KSA;
using System;
using System.Collections;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Core;

internal static class VehiclePropellant
{
    /// <summary>
    /// Whether any rocket of the engine has propellant available; also reports whether any rocket is
    /// burning and whether any solid motor core has an invalid stack.
    /// </summary>
    internal static bool IsFueled(EngineController engine, ReadOnlySpan<MoleState> moleStates, ReadOnlySpan<RocketState> rocketStates,
        out bool burning, out bool broken)
    {
        bool fueled = false;
        burning = false;
        broken = false;
        // The loop never stops early. burning and broken must cover every rocket, so finding one
        // fueled rocket does not end the scan.
        foreach (Rocket r in engine.Rockets)
        {
            bool burn = rocketStates[r.StatesIdx].Throttle > 0f;
            burning |= burn;
            // The rocket's own throttle state is passed to each core's availability check.
            fueled |= IsFueled(r, moleStates, burn);
            // A solid motor whose stack is no longer valid marks the engine as broken.
            foreach (RocketCore c in r.Cores)
            {
                broken |= c is SolidMotor { Stack: { IsValid: false } };
            }
        }
        return fueled;
    }

    internal static bool IsFueled(Rocket rocket, ReadOnlySpan<MoleState> moleStates, bool burning)
    {
        // A rocket with no cores has nothing to fail and counts as fueled.
        foreach (RocketCore c in rocket.Cores)
        {
            if (!c.ComputePropellantAvailable(moleStates, burning))
            {
                return false;
            }
        }
        return true;
    }

    internal static bool AnyUsable(Vehicle vehicle, bool includeRcs)
    {
        PartTree pt = vehicle.Parts;
        // This is requested before the module lists below are read.
        pt.EnsureDerived(DerivedData.ModulesCollected);
        ReadOnlySpan<MoleState> moleStates = pt.Moles.States;
        ReadOnlySpan<RocketState> rocketStates = RocketStates.Of(pt);
        Span<EngineController> engines = pt.Modules.Get<EngineController>();
        for (int i = 0; i < engines.Length; i++)
        {
            if (IsFueled(engines[i], moleStates, rocketStates, out _, out _))
            {
                return true;
            }
        }

        // Engines are checked first and any fueled one answers true. Thrusters are looked at only
        // when includeRcs is set.
        if (!includeRcs)
        {
            return false;
        }

        Span<ThrusterController> thrusters = pt.Modules.Get<ThrusterController>();
        for (int i = 0; i < thrusters.Length; i++)
        {
            foreach (Rocket r in thrusters[i].Rockets)
            {
                if (IsFueled(r, moleStates, rocketStates[r.StatesIdx].Throttle > 0f))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
