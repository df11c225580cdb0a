namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// Catch funnel geometry: inner radius, wall slope, neck and top heights, and the radius at the top rim.
/// </summary>
internal sealed record CatchFunnelSpec(double RadiusM, double Slope, double NeckM, double TopM, double RadiusTopM)
{
    /// <summary>Parabola coefficient C = (RadiusTop − Radius − Slope·Top) / (Top − Neck)².</summary>
    public double C => (RadiusTopM - RadiusM - Slope * TopM) / ((TopM - NeckM) * (TopM - NeckM));
}

/// <summary>Catch-entry capture window.</summary>
internal sealed record CatchCaptureSpec(double AlongM, double AcrossM, double BandBottomM, double BandTopM);

/// <summary>
/// An oriented keep-out box around a catch: centre, up and along axes, half extents and a clearance margin.
/// </summary>
internal sealed record KeepOutSpec(
    string PartId,
    string CatchName,
    string Name,
    double CenterX, double CenterY, double CenterZ,
    double UpX, double UpY, double UpZ,
    double AlongX, double AlongY, double AlongZ,
    double HalfAlongM, double HalfAcrossM, double HalfUpM,
    double MarginM,
    string Source)
{
    /// <summary>Display label: the name, or the part id when the name is empty.</summary>
    public string Label => Name.Length > 0 ? Name : PartId;
}
