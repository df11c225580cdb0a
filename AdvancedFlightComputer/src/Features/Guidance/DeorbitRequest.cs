/*
 * Everything a deorbit plan is computed from, copied once when the plan is requested: the body and
 * the parking orbit, the engines that will burn, the vehicle's mass and staged model, the time the
 * request was made, the landing settings and the vehicle's size. Clearance gives the height of a
 * point of the arc above the ground beneath it, less the vehicle's radius.
 */
using AdvancedFlightComputer.Features.Guidance.Upfg;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>One deorbit planning request: the parking orbit, the supplied engines and the vehicle as they were when planned.</summary>
/// <param name="Parent">The body the vehicle orbits and lands on.</param>
/// <param name="Source">The parking orbit the burn starts from.</param>
/// <param name="Engines">The supplied engines; the first one flies the burn.</param>
/// <param name="StockPreparation">Seconds the stock burn needs to prepare before it can start.</param>
/// <param name="Mass">The vehicle's mass now (kg).</param>
/// <param name="Model">The staged model of the vehicle; stage 0's dry mass is the lowest mass a burn may reach.</param>
/// <param name="Epoch">The universe time the request was made (s).</param>
/// <param name="Settings">The landing site and descent settings.</param>
/// <param name="VehicleRadius">The vehicle's bounding radius (m).</param>
internal sealed record DeorbitRequest(IParentBody Parent, Orbit Source, DeorbitEngine[] Engines, double StockPreparation, double Mass, UpfgVehicle Model, double Epoch, DeorbitSettings Settings, double VehicleRadius)
{
    /// <summary>Thrust over mass flow of the first engine (m/s); NaN without an engine that flows.</summary>
    internal double ExhaustVelocity => Engines.Length > 0 && Engines[0].MassFlow > 0 ? Engines[0].Thrust / Engines[0].MassFlow : double.NaN;

    /// <summary>
    /// Height of an inertial position above the ground beneath it at the given time, less the
    /// vehicle's radius (m). The body turns under the arc, so the ground is read at the body-fixed
    /// direction the position has at that time.
    /// </summary>
    internal double Clearance(double3 positionCci, double time)
    {
        var radius = positionCci.Length();
        var turn = Parent.GetAngularVelocity() * (time - Epoch);
        var (sin, cos) = Math.SinCos(-turn);
        var turned = new double3(positionCci.X * cos - positionCci.Y * sin, positionCci.X * sin + positionCci.Y * cos, positionCci.Z);
        var dirCcf = double3.Transform(turned / radius, Parent.GetCci2Ccf());
        return radius - (Parent.MeanRadius + KsaSurfaceHeight.At(Parent, dirCcf)) - VehicleRadius;
    }
}
