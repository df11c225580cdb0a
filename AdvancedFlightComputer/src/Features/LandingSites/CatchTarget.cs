using Brutal.Numerics;
using KSA;
using StarMap.API;
using System;
using System.Collections.Generic;
using AFC = AdvancedFlightComputer;

namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// A resolved catch point: the <c>AFC_CatchPoint</c> part transform resolved to a body + lat/lon.
/// </summary>
/// <param name="Vehicle">The vehicle carrying the catch point.</param>
/// <param name="Spec">The raw catch-point spec.</param>
/// <param name="PartId">The <c>AFC_CatchPoint</c> part's hierarchy ID.</param>
/// <param name="Body">The celestial body the point attaches to.</param>
/// <param name="LatDeg">Latitude (deg).</param>
/// <param name="LonDeg">Longitude (deg).</param>
/// <param name="AltitudeM">Altitude above the body radius (m).</param>
internal sealed record CatchTarget(
    Vehicle Vehicle,
    CatchPointSpec Spec,
    uint PartId,
    IParentBody Body,
    double LatDeg,
    double LonDeg,
    double AltitudeM)
{
    /// <summary>Catch-point name: the spec's <c>Name</c> field, falling back to the vehicle id.</summary>
    public string Name => Spec.Name.Length > 0 ? Spec.Name : Vehicle.Id;

    /// <summary>The catch point, body fixed.</summary>
    public double3 PointCcf { get; init; }

    /// <summary>Local up at the catch point, body fixed.</summary>
    public double3 UpCcf { get; init; }

    /// <summary>Catch line direction, body fixed; NaN when not set.</summary>
    public double3 LineCcf { get; init; } = new double3(double.NaN, double.NaN, double.NaN);

    /// <summary>Open direction, body fixed; NaN when not set.</summary>
    public double3 OpenCcf { get; init; } = new double3(double.NaN, double.NaN, double.NaN);

    /// <summary>Keep-out zones around the catch point.</summary>
    public IReadOnlyList<LocatedBox> KeepOuts { get; init; } = Array.Empty<LocatedBox>();
}

/// <summary>
/// A <see cref="BoxZone"/> resolved into the body fixed frame with a surface basis
/// (<c>UpCcf</c> = the <see cref="AFC.CoordinateFrames.CelestialCoordinateFrame"/> "up";
/// <c>AlongCcf</c> = the body-fixed "north" projected into the local surface tangent).
/// </summary>
/// <param name="Name">Region name.</param>
/// <param name="CenterCcf">The zone center, body fixed.</param>
/// <param name="UpCcf">Surface-normal (local up) at the center, unit.</param>
/// <param name="AlongCcf">Body-fixed north projected into the local tangent, unit.</param>
/// <param name="AcrossCcf">East, completing the horizontal basis, unit.</param>
/// <param name="HalfAlongM">Half-extent along the length (north) axis.</param>
/// <param name="HalfAcrossM">Half-extent along the width (east) axis.</param>
/// <param name="HalfUpM">Half-extent along the vertical axis.</param>
/// <param name="MarginM">Keep-away margin (m).</param>
internal sealed record LocatedBox(
    string Name,
    double3 CenterCcf,
    double3 UpCcf,
    double3 AlongCcf,
    double3 AcrossCcf,
    double HalfAlongM,
    double HalfAcrossM,
    double HalfUpM,
    double MarginM);
