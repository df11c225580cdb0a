using AdvancedFlightComputer.Guidance.Scvx.SixDof;

namespace AdvancedFlightComputer.Tests.Scvx;

public class CatchAndSiteTests
{
    private static readonly CatchHull Hull = new(LDownM: 20, LUpM: 30, RadiusM: 4.5, FittingAboveComM: 15);

    private static CatchCorridorSpec Spec(double boxX) => new()
    {
        FunnelR0 = 2, FunnelS0 = 0.1, FunnelNeckM = 5, FunnelTopM = 30, FunnelRTopM = 10,
        UprightTiltDeg = 5, ApproachDecelMs2 = 8, ApproachEndSpeedMs = 1,
        Boxes = new[] { new CatchSiteBox("tower", new double[] { boxX, 0, 10 }, new double[] { 1, 0, 0 }, new double[] { 0, 0, 1 }, 2, 2, 10, 0.5) },
    };

    [Fact]
    public void Build_FromASpec_GivesTheTightenedCorridorAndItsLooseCopy()
    {
        var notes = new List<string>();
        var v = CatchCorridorBuilder.Build(Spec(12), Hull, zf: 0, craftTiltDeg: 30, tighten: 1, massFloorKg: 1000, notes);

        // The loose wall meets the declared rim; the tightened one keeps 80 % of every radius.
        Assert.Equal(10, v.FunnelLoose!.F(30), 9);
        Assert.Equal(2, v.FunnelLoose.F(0), 9);
        Assert.Equal(0.8 * v.FunnelLoose.F(17), v.Funnel!.F(17), 9);
        Assert.Equal(8 * 0.85, v.Envelope!.DecelMs2, 9);
        Assert.Equal(8, v.EnvelopeLoose!.DecelMs2, 9);
        Assert.True(v.Upright!.SinHalfTilt < v.UprightLoose!.SinHalfTilt);
        Assert.Equal(1.0, v.KeepOutDeltaM);
        // One box per hull point, each clear of the craft standing over the catch.
        Assert.Equal(4, v.Boxes.Length);
        Assert.Null(CatchCorridorBuilder.EndInside(v, 0));
        Assert.Contains("KEPT OUT AT 4 HULL POINTS", notes[0]);
        // The judge's end tolerance is the tightened funnel's base radius.
        Assert.Equal(1.6, IgnitionSearch.Limits.For(v, 9, 9).EndPosM, 9);
    }

    [Fact]
    public void Build_ABoxThatClosesTheComLine_FallsBackToOneBoxCutBackForTheFunnel()
    {
        var notes = new List<string>();
        var v = CatchCorridorBuilder.Build(Spec(7), Hull, zf: 0, craftTiltDeg: 30, tighten: 0, massFloorKg: 0, notes);
        Assert.All(v.Boxes, b => Assert.Same(v.Boxes[0], b));
        Assert.Contains(notes, n => n.Contains("NOT KEPT OUT AT THE HULL POINTS"));
        // The face toward the catch leaves the COM's line its gap.
        Assert.True(v.Boxes[0].Clearance(0, 0, 0) > 0);
    }

    [Theory]
    [InlineData(0.0, 0.1, 5, 30, 10)]    // no radius
    [InlineData(2.0, -0.1, 5, 30, 10)]   // narrowing slope
    [InlineData(2.0, 0.1, 30, 30, 10)]   // neck at the top
    [InlineData(2.0, 0.1, 5, 30, 3)]     // a rim the wall cannot reach without narrowing
    [InlineData(2.0, 0.1, 5, double.NaN, 10)]
    public void FunnelWall_From_RefusesValuesThatMakeNoWall(double r0, double s0, double neck, double top, double rTop) =>
        Assert.Null(FunnelWall.From(r0, s0, neck, top, rTop));

    [Theory]
    [InlineData(0, 0, 10, 0, -5)]      // at the centre, 5 m from the nearest face
    [InlineData(7, 0, 10, 0, 1)]       // 1 m outside the +Along face
    [InlineData(0, 0, 0, 10, -5)]      // the keep-out point 10 m above the COM sits at the centre
    [InlineData(0, 0, 25, 0, 10)]      // above the top
    public void KeepOutBox_Clearance_IsSignedFromTheKeepOutPoint(double x, double y, double z, double axisOffset, double expected)
    {
        var box = new KeepOutBox("b", new double[] { 0, 0, 10 }, new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 },
            new double[] { 6, 6, 5, 5, 5, 5 }, 6, 5, 5, 0) { AxisOffsetM = axisOffset };
        Assert.Equal(expected, box.Clearance(x, y, z), 9);
        Assert.Equal(15, box.TopZ, 9);
    }

    [Fact]
    public void IgnitionSearch_OverATestFunction_FindsTheLatestPhysicalCoast()
    {
        // Plans stay physical up to a coast of 7.3 s and fail after it.
        IgnitionSearch.Candidate Test(double coast) => new()
        {
            Coast = coast, Solved = true, Gate = 0.5, Whole = 0.5,
            Why = coast <= 7.3 ? "" : "ends 5.00 m, 1.00 m/s off the catch",
        };
        var result = IgnitionSearch.Run(2.0, Test, new IgnitionSearch.Options());
        Assert.True(result.Found);
        Assert.True(result.ReserveMet);
        Assert.InRange(result.Coast, 7.3 - 0.25, 7.3);
        Assert.True(result.Best.Physical);
    }

    [Fact]
    public void SlopeAndContact_OnASlopedSite_GiveTheTiltAndTheFirstFootDown()
    {
        // Ground rising 1 in 10 toward the east.
        var samples = new List<SiteSlope.GroundSample>();
        for (int e = -2; e <= 2; e++)
            for (int n = -2; n <= 2; n++)
                samples.Add(new SiteSlope.GroundSample(5 * e, 5 * n, 0.5 * e));
        double slope = SiteSlope.SlopeRad(samples.ToArray(), out double downE, out double downN);
        Assert.Equal(Math.Atan(0.1), slope, 9);
        Assert.Equal(-1, downE, 9);
        Assert.Equal(0, downN, 9);

        // Rings of 1 m out to 10 m, each as high as the slope lifts its far edge.
        var rings = Enumerable.Range(1, 10).Select(i => 0.1 * i).ToArray();
        var ground = new TouchdownContact.GroundRise(1.0, rings);
        var feet = new[] { new TouchdownContact.FootPoint(5, 2), new TouchdownContact.FootPoint(5, 2), new TouchdownContact.FootPoint(2, 1.5) };
        double early = TouchdownContact.EarlyContactM(feet, ground);
        Assert.Equal(0.5, early, 9);
        Assert.Equal(Math.Sqrt(2.0 * 2.0 * 0.5), TouchdownContact.SpeedAtEarlyContact(early, 2.0), 9);
    }
}
