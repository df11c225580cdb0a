/*
 * Replaces the Hohmann time-of-flight estimate when either orbit is unbound, using the periapsis
 * in place of the semi-major axis for that operand, so escaping targets get a travel time instead
 * of a failure; the gravitational parameter always comes from the origin's parent.
 */
using AdvancedFlightComputer.Core;
using HarmonyLib;
using KSA;
using System;

namespace AdvancedFlightComputer.Features.HyperbolicTargets
{
    /// <summary>
    /// Prefix on <see cref="OrbitalTransfers.HohmannFlight(Orbit,Orbit)"/>.
    ///
    /// When both orbits are bound the original runs untouched.  For an unbound operand the
    /// periapsis stands in for the semi-major axis, and the Hohmann time of flight is computed
    /// from the resulting transfer axis.
    /// </summary>
    [HarmonyPatch(typeof(KSA.OrbitalTransfers),
                  nameof(KSA.OrbitalTransfers.HohmannFlight),
                  new Type[] { typeof(Orbit), typeof(Orbit) })]
    internal static class Patch_HohmannFlight
    {
        private static bool Prefix(Orbit origin, Orbit destination, ref UniverseTime __result)
        {
            // Returning true lets the original method handle the case where both orbits are bound.
            if (origin.IsBound() && destination.IsBound()) return true;

            // Degenerate geometry can give a non-finite time of flight, which is reported
            // as no transfer estimate instead of being passed to UniverseTime.
            double axis1 = origin.IsBound() ? origin.SemiMajorAxis : origin.Periapsis;
            double axis2 = destination.IsBound() ? destination.SemiMajorAxis : destination.Periapsis;
            // The transfer ellipse's semi-major axis is the mean of the two radii; for example,
            // 6e6 m and 8e6 m give 7e6 m.
            double semiMajorAxis = (axis1 + axis2) * 0.5;
            double mu = origin.Parent.Mu;
            // Half the period of that ellipse, pi times sqrt(a^3/mu), is the Hohmann time of
            // flight.
            double transfer = Math.PI * Math.Sqrt((semiMajorAxis * semiMajorAxis * semiMajorAxis) / mu);
            if (!double.IsFinite(transfer))
            {
                LogHelper.WarnOnce(
                    $"hohmann-tof-degenerate-{((IObjectId)origin.Parent)?.Id ?? "?"}",
                    $"[AFC] HohmannFlight: degenerate geometry (r1={axis1:E3}m r2={axis2:E3}m " +
                    $"mu={mu:E3}); reporting no transfer estimate.");
                // Zero stands for no estimate, and returning false skips the original so it never
                // sees the unbound orbit.
                __result = UniverseTime.Zero;
                return false;
            }
            __result = new UniverseTime(transfer);
            return false;
        }
    }
}
