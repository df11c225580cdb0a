/*
 * Describes the catch-approach geometry as immutable records: oriented catch-site boxes, a
 * corridor spec holding funnel, capture, upright and approach limits, a vehicle hull, and axial
 * hull bands. Each box gets its third axis on demand through CatchCorridorBuilder.Cross(Up,
 * Along), so Up and Along must be three-component vectors. The spec's HasFunnel and HasCapture
 * each test a fixed group of values for finiteness, and any NaN or infinity in a group turns that
 * whole group off. CatchHull.RadiusAt returns a per-point radius only when that entry exists, is
 * finite and is positive; otherwise it returns RadiusM clamped at zero. For example, with
 * PointRadiiM = [0.5, -1] and RadiusM = 0.8, indices 0, 1 and 5 give 0.5, 0.8 and 0.8.
 */
using System;
using System.Numerics;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// A catch "site" as a 3-D OBB in the pad frame: a `Center` point plus node-axis unit vectors and a half-extent along each.
/// `MarginM` is a slack added on every support function.
/// </summary>
/// <param name="Center">3-D center point — `[x, y, z]` in the pad frame.</param>
/// <param name="Along">Unit "along" node axis.</param>
/// <param name="Up">Unit "up" node axis.</param>
/// <param name="HalfAlong">Half-extent along `Along` (m).</param>
/// <param name="HalfAcross">Half-extent along `Across` (m).</param>
/// <param name="HalfUp">Half-extent along `Up` (m).</param>
/// <param name="MarginM">Point slack on every support function (m).</param>
public sealed record CatchSiteBox(string Name, double[] Center, double[] Along, double[] Up, double HalfAlong, double HalfAcross, double HalfUp, double MarginM)
{
	/// <summary>The `Across` axis (`Up × Along`).</summary>
	public double[] Across => CatchCorridorBuilder.Cross(Up, Along);
}

/// <summary>
/// The catch funnel, the capture band and the upright and approach limits, plus a set of OBB catch sites.
/// A funnel or capture constraint is only declared when all of its values are finite.
/// </summary>
/// <param name="FunnelR0">Funnel base radius (m).</param>
/// <param name="FunnelS0">Funnel base altitude (m).</param>
/// <param name="FunnelNeckM">Funnel neck altitude (m).</param>
/// <param name="FunnelTopM">Funnel top altitude (m).</param>
/// <param name="FunnelRTopM">Funnel radius at `FunnelTopM` (m).</param>
/// <param name="CaptureAlongM">Capture box extent along its normal (m).</param>
/// <param name="CaptureAcrossM">Capture box tangential extent (m).</param>
/// <param name="CaptureBandBottomM">Capture band lower height (m).</param>
/// <param name="CaptureBandTopM">Capture band upper height (m).</param>
/// <param name="UprightTiltDeg">Max upright tilt (deg).</param>
/// <param name="UprightAboveM">Altitude above the target anchor for the upright gate (m).</param>
/// <param name="UprightRampM">Altitude blend depth for the soft gate (m).</param>
/// <param name="UprightSoft">Use the soft upright gate rather than the hard bound.</param>
/// <param name="UprightWeight">Weight on the soft upright penalty.</param>
/// <param name="ApproachDecelMs2">Approach braking acceleration cap (m/s²).</param>
/// <param name="ApproachEndSpeedMs">Approach cap endpoint speed (m/s).</param>
/// <param name="Boxes">The OBB catch sites.</param>
public sealed record CatchCorridorSpec
{
	/// <summary>
	/// The NaN default keeps HasFunnel false, so setting only some of FunnelR0, FunnelS0,
	/// FunnelTopM and FunnelRTopM still leaves the funnel undeclared.
	/// </summary>
	public double FunnelR0 { get; init; } = double.NaN;
	public double FunnelS0 { get; init; } = double.NaN;
	/// <summary>
	/// FunnelNeckM defaults to 0 and HasFunnel does not check it, so its value never switches the
	/// funnel on or off.
	/// </summary>
	public double FunnelNeckM { get; init; }
	public double FunnelTopM { get; init; } = double.NaN;
	public double FunnelRTopM { get; init; } = double.NaN;
	/// <summary>
	/// HasCapture requires all four capture values; CaptureAlongM = 4 and CaptureAcrossM = 2 with
	/// the band heights left at NaN still give false.
	/// </summary>
	public double CaptureAlongM { get; init; } = double.NaN;
	public double CaptureAcrossM { get; init; } = double.NaN;
	public double CaptureBandBottomM { get; init; } = double.NaN;
	public double CaptureBandTopM { get; init; } = double.NaN;
	/// <summary>
	/// UprightTiltDeg defaults to NaN, and neither HasFunnel nor HasCapture reads it or any other
	/// upright or approach value.
	/// </summary>
	public double UprightTiltDeg { get; init; } = double.NaN;
	public double UprightAboveM { get; init; }
	/// <summary>
	/// The 30 m default gives a spec that only sets UprightSoft a nonzero blend depth without
	/// further setup.
	/// </summary>
	public double UprightRampM { get; init; } = 30d;
	public bool UprightSoft { get; init; } = false;
	/// <summary>
	/// UprightWeight starts as NaN, unlike the finite defaults of the ramp and soft-gate flag.
	/// </summary>
	public double UprightWeight { get; init; } = double.NaN;
	public double ApproachDecelMs2 { get; init; }
	/// <summary>
	/// The endpoint speed defaults to 1 m/s, while ApproachDecelMs2 defaults to 0.
	/// </summary>
	public double ApproachEndSpeedMs { get; init; } = 1d;
	/// <summary>
	/// An empty array rather than null lets callers enumerate Boxes directly; a with-expression
	/// copies only the reference, so copies share the same array.
	/// </summary>
	public CatchSiteBox[] Boxes { get; init; } = Array.Empty<CatchSiteBox>();

	/// <summary>True iff the funnel gate is declared (finite radii + height).</summary>
	public bool HasFunnel => double.IsFinite(FunnelR0) && double.IsFinite(FunnelS0) && double.IsFinite(FunnelTopM) && double.IsFinite(FunnelRTopM);

	/// <summary>True iff the capture constraints are declared (finite extents + band).</summary>
	public bool HasCapture => double.IsFinite(CaptureAlongM) && double.IsFinite(CaptureAcrossM) && double.IsFinite(CaptureBandBottomM) && double.IsFinite(CaptureBandTopM);
}

/// <summary>
/// The per-vehicle hull used by the catch corridor: extents below and above the CoM and the lateral radius.
/// </summary>
/// <param name="LDownM">Extent below the CoM (m).</param>
/// <param name="LUpM">Extent above the CoM (m).</param>
/// <param name="RadiusM">Single max lateral extent (m).</param>
/// <param name="FittingAboveComM">The fitting above the CoM (m).</param>
public readonly record struct CatchHull(double LDownM, double LUpM, double RadiusM, double FittingAboveComM)
{
	/// <summary>Per-point radii; a missing or non-positive entry falls back to `RadiusM`.</summary>
	public double[]? PointRadiiM { get; init; }
	/// <summary>The `i`-th point's radius, falling back to `RadiusM` if no array, `i` OOR, or that entry is non-finite / non-positive.</summary>
	public double RadiusAt(int i) => PointRadiiM is { } rs && i >= 0 && i < rs.Length && double.IsFinite(rs[i]) && rs[i] > 0d ? rs[i] : Math.Max(RadiusM, 0d);
}

/// <summary>
/// One axial band of the hull, as heights around the vehicle's CoM.
/// </summary>
/// <param name="LowM">Lower band boundary above CoM (negative = below).</param>
/// <param name="HighM">Upper band boundary above CoM.</param>
/// <param name="ReachM">Extra reach (m).</param>
public readonly record struct HullSection(double LowM, double HighM, double ReachM);
