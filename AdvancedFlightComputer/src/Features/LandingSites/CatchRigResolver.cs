/*
 * Immutable data records for a catch rig: a catch point with its height band, approach line,
 * capture opening, wave-off distances, upright tilt and approach slowing, plus a fitting with an
 * optional line. Optional vectors default to NaN, and the Has properties report them as set only
 * when all three parts are finite.
 */
namespace AdvancedFlightComputer.Features.LandingSites;

internal sealed record CatchPointSpec(
    string PartId,
    string Name,
    double PointX,
    double PointY,
    double PointZ,
    double UpX,
    double UpY,
    double UpZ,
    double HeightMinM,
    double HeightMaxM,
    string Source)
{
    /// <summary>
    /// One missing or infinite part leaves the whole line unset.
    /// </summary>
    public double LineX { get; init; } = double.NaN;
    public double LineY { get; init; } = double.NaN;
    public double LineZ { get; init; } = double.NaN;
    public string DivertSiteId { get; init; } = "";
    public double OpenX { get; init; } = double.NaN;
    public double OpenY { get; init; } = double.NaN;
    public double OpenZ { get; init; } = double.NaN;
    public bool HasOpen => double.IsFinite(OpenX) && double.IsFinite(OpenY) && double.IsFinite(OpenZ);
    public double OverflyM { get; init; } = 0.0;
    /// <summary>
    /// Unlike the other wave-off distances, this defaults to NaN rather than a number.
    /// </summary>
    public double WaveOffM { get; init; } = double.NaN;
    public double WaveOffAcrossM { get; init; } = 0.0;
    public double WaveOffLateM { get; init; } = 80.0;
    public double WaveOffHoverUpM { get; init; } = 40.0;
    public double WaveOffHoverOutM { get; init; } = 30.0;
    /// <summary>
    /// Both default to null despite non-nullable types, so a spec built without them holds null
    /// here.
    /// </summary>
    public CatchFunnelSpec Funnel { get; init; } = default!;
    public CatchCaptureSpec Capture { get; init; } = default!;
    public double UprightTiltDeg { get; init; } = double.NaN;
    public double UprightAboveM { get; init; } = 0.0;
    public double UprightRampM { get; init; } = 30.0;
    public double ApproachDecelMs2 { get; init; } = 0.0;
    public double ApproachEndSpeedMs { get; init; } = 1.0;
    public bool HasLine => double.IsFinite(LineX) && double.IsFinite(LineY) && double.IsFinite(LineZ);
}

internal sealed record CatchFittingSpec(
    string PartId,
    string Name,
    double PointX,
    double PointY,
    double PointZ,
    double LineX,
    double LineY,
    double LineZ,
    string Source)
{
    public bool HasLine => double.IsFinite(LineX) && double.IsFinite(LineY) && double.IsFinite(LineZ);
}
