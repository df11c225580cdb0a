/*
 * The measuring half of KsaAeroTorqueControl: reads the flight condition (Mach, dynamic pressure,
 * the angles of the flow on the sweep's primary frame), lists the live control surfaces through the
 * registered providers and builds the allocator from the sweep's tables at that condition.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.AeroControl;

internal static partial class KsaAeroTorqueControl
{
    /// <summary>
    /// The allocator for the vehicle's fins at the present flight condition, projected on ax, ay,
    /// az, with <paramref name="surfaces"/> filled in allocator order; null (and an empty list) when
    /// the air is too thin, no fin is listed or no fin has a table. The moment limiter divides the
    /// moment scale by 1 + limiter × q.
    /// </summary>
    internal static AeroTorqueAllocator? Measure(Vehicle vehicle, KsaAeroSweep.Result aero,
        double3 ax, double3 ay, double3 az, double momentLimiterPerPa,
        List<ControlSurface> surfaces, out Report report)
    {
        surfaces.Clear();
        report = default;
        if (vehicle is null || aero is null)
        {
            return null;
        }

        double q = vehicle.ComputeDynamicPressure();
        // The body's velocity through the (non-rotating) air, in the assembly frame.
        double3 motion = Double3Ex.Transform(vehicle.VelocityCci, doubleQuat.Inverse(vehicle.GetAsmb2Cci()));
        double speed = motion.Length();
        double mach = speed > 0.0 ? aero.Atmosphere.Mach(speed, vehicle.Altitude) : 0.0;
        double alpha = 0.0, beta = 0.0;
        if (speed > 0.0)
        {
            BodyAeroTable.Angles(aero.Frame, motion.X / speed, motion.Y / speed, motion.Z / speed, out alpha, out beta);
        }
        double maxRad = KsaAeroSweep.BodyAngleMaxDeg * Math.PI / 180.0;
        bool inTable = Math.Abs(alpha) <= maxRad && Math.Abs(beta) <= maxRad;
        report = new Report(0, default, 0.0, default, mach, q, alpha * 180.0 / Math.PI, beta * 180.0 / Math.PI, inTable);
        if (!(q >= MinQPa))
        {
            return null;
        }

        Slot slot = SlotOf(vehicle);
        ControlSurfaces.Collect(vehicle, slot.LiveScratch);
        try
        {
            double divisor = 1.0 + (double.IsFinite(momentLimiterPerPa) && momentLimiterPerPa > 0.0 ? momentLimiterPerPa * q : 0.0);
            float3 comF = vehicle.CenterOfMassAsmbF;
            // The tables' moments are about the sweep's centre of mass; c × F carries them to today's.
            double3 comShift = aero.ReferencePointAsmb - new double3(comF.X, comF.Y, comF.Z);
            AeroTorqueAllocator? allocator = BuildCore(aero, slot.LiveScratch, mach, q, alpha, beta, divisor, comShift,
                ax, ay, az, surfaces, KsaAeroSweep.TableSet.Primary, slot);
            report = report with { Surfaces = surfaces.Count };
            return allocator;
        }
        finally
        {
            slot.LiveScratch.Clear();
        }
    }
}
