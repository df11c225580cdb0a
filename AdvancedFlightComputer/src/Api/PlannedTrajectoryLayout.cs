/*
 * Packs a landing trajectory into a flat array of doubles that other add-ons read. The array holds
 * a 32-slot header describing the plan, its local site frame and the buffer's own shape, followed
 * by one 17-slot row per sampled state. Pack checks the input arrays and the time grid, fills
 * missing accelerations through FiniteDifference, and returns null rather than publish a bad
 * buffer. FiniteDifference can split the grid at an optional second ignition. On the reading side,
 * IsReadable checks that the header's declared shape fits the span, and Fresh decides whether a
 * confirmation time is still recent enough.
 */
using System;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Api;

/// <summary>The legacy flat packing of <see cref="PlannedTrajectoryApi" />: 32 header slots then 17 per state.</summary>
public static class PlannedTrajectoryLayout
{
    /// <summary>
    /// The only consumer-visible contract version. It changes when a reader cannot correctly interpret
    /// the tenant-owned data without noticing a break.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>More than two candidate intervals, so one missed frame cannot make a live plan read as stale.</summary>
    public const double StaleAfterS = 0.5;

    /// <summary>
    /// Slots 0–29 carry header fields and slots 30–31 are padding. IsReadable accepts any declared
    /// header length at least this large.
    /// </summary>
    public const int HeaderLength = 32;
    /// <summary>
    /// One row is time (1), position (3), velocity (3), acceleration (3), nose (3), body Y (3) and
    /// mass (1), which adds up to 17.
    /// </summary>
    public const int Stride = 17;

    /// <summary>Aliases of the legacy offsets at the old absolute positions.</summary>
    public const int HSchemaVersion = 0, HHeaderLength = 1, HStride = 2, HCount = 3;

    public const int HPlanId = 4, HSource = 5, HFlags = 6, HAdoptedAt = 7;
    public const int HValidFrom = 8, HValidUntil = 9, HIgnitionTime = 10, HBodyMeanRadius = 11;
    public const int HSiteLatDeg = 12, HSiteLonDeg = 13, HOriginHeight = 14, HOriginCcf = 15;
    /// <summary>
    /// Each CCF or ENU vector takes three consecutive slots: origin spans 15–17, east 18–20, north
    /// 21–23, up 24–26 and aim 27–29.
    /// </summary>
    public const int HEastCcf = 18, HNorthCcf = 21, HUpCcf = 24, HAimEnu = 27;

    public const int SimTime = 0, SPosition = 1, SVelocity = 4, SAcceleration = 7;
    public const int SNose = 10, SBodyY = 13, SMass = 16;

    public const int SourceTouchdown = 1, SourceEntry = 2, SourceGfold = 3;
    /// <summary>
    /// Pack recomputes these three bits from which optional arrays were supplied. Any other caller
    /// flag, such as FlagOpenLoop or FlagEndsOnAim, passes through unchanged.
    /// </summary>
    public const int FlagNose = 1 << 0, FlagBodyY = 1 << 1, FlagPlannerAcceleration = 1 << 2;

    /// <summary>The numerical problem ended at its wall-clock time cap, not at an expected stop.</summary>
    public const int FlagOpenLoop = 1 << 3;

    /// <summary>The (still unconverged) trajectory reached the burn-time cap by holding constant attitude
    /// from the aim point to the ground, the final <see cref="SimTime" /> being the end of that aim calc.</summary>
    public const int FlagEndsOnAim = 1 << 4;

    // The four CCF vectors and the aim travel together; the feed never reads one separately from the rest
    // of the header, so they are one tuple, not four positional doubles each.

    internal readonly record struct Header(long PlanId, int Source, int Flags, double AdoptedAt,
        double IgnitionTime, double BodyMeanRadius, double SiteLatDeg, double SiteLonDeg, double OriginHeight,
        (double X, double Y, double Z) OriginCcf,
        (double X, double Y, double Z) EastCcf,
        (double X, double Y, double Z) NorthCcf,
        (double X, double Y, double Z) UpCcf,
        (double X, double Y, double Z) AimEnu);

    /// <summary>Whether a plan confirmed at <paramref name="confirmedAt" /> is still current at <paramref name="now" />.</summary>
    internal static bool Fresh(double confirmedAt, double now) =>
        double.IsFinite(confirmedAt)
        && now - confirmedAt <= StaleAfterS   // larger than one search interval, so a missed frame cannot read as stale
        && now >= confirmedAt - 1.0;          // no future confirmation from a skewed or mistaken planner clock

    /// <summary>
    /// The legacy <c>double[]</c> producer's packer, with the exact names and order of
    /// <c>PlannedTrajectoryApi.Build</c>. Validates lengths and the strictly increasing time grid the
    /// reader no longer re-checks. Returns <c>null</c> for a buffer it will not publish, so the caller
    /// can count a failure instead of handing downstream a corrupt one.
    /// </summary>
    internal static double[] Pack(in Header header, double[]? t, double[]? r, double[]? v, double[]? a,
        double[]? nose, double[]? bodyY, double[]? mass, int phaseStart = 0)
    {
        // A null time array counts as zero samples and is rejected by the check below. At least
        // two samples are needed for a time range and a difference.
        int count = t?.Length ?? 0;
        if (count < 2 || r == null || v == null || mass == null
            || r.Length < 3 * count || v.Length < 3 * count || mass.Length < count
            || (a != null && a.Length < 3 * count)
            || (nose != null && nose.Length < 3 * count) || (bodyY != null && bodyY.Length < 3 * count))
            return null;
        for (int i = 0; i < count; i++)
        {
            // The negated comparisons also reject NaN, because t[i] > t[i-1] and mass > 0 are
            // false for NaN. So an equal, decreasing or NaN time, and a zero, negative or NaN
            // mass, all fail.
            if (!double.IsFinite(t![i]) || (i > 0 && !(t[i] > t[i - 1]))
                || !(mass![i] > 0.0) || !double.IsFinite(mass[i])) return null;
            for (int k = 0; k < 3; k++)
                if (!double.IsFinite(r![3 * i + k]) || !double.IsFinite(v![3 * i + k])) return null;
        }
        // Fill before use: one-sided at the ends, per-phase centered elsewhere.
        double[] acceleration = a ?? FiniteDifference(t!, v!, phaseStart);
        // Body Y is flagged only when nose is also present, matching the rows below, which write
        // body Y as NaN whenever nose is absent.
        int flags = (header.Flags & ~(FlagNose | FlagBodyY | FlagPlannerAcceleration)) |
            (nose != null ? FlagNose : 0) | (nose != null && bodyY != null ? FlagBodyY : 0) |
            (a != null ? FlagPlannerAcceleration : 0);
        // Example: three samples need 32 + 3 × 17 = 83 doubles, and row 2 starts at slot 66.
        var b = new double[HeaderLength + Stride * count];
        b[HSchemaVersion] = SchemaVersion; b[HHeaderLength] = HeaderLength; b[HStride] = Stride; b[HCount] = count;
        b[HPlanId] = header.PlanId; b[HSource] = header.Source; b[HFlags] = flags;
        b[HAdoptedAt] = header.AdoptedAt;
        // The validity window comes from the time grid rather than the header, so it always
        // matches the first and last packed rows.
        b[HValidFrom] = t![0]; b[HValidUntil] = t[count - 1];
        b[HIgnitionTime] = header.IgnitionTime;
        b[HBodyMeanRadius] = header.BodyMeanRadius;
        b[HSiteLatDeg] = header.SiteLatDeg; b[HSiteLonDeg] = header.SiteLonDeg;
        b[HOriginHeight] = header.OriginHeight;
        Put(b, HOriginCcf, header.OriginCcf); Put(b, HEastCcf, header.EastCcf);
        Put(b, HNorthCcf, header.NorthCcf); Put(b, HUpCcf, header.UpCcf); Put(b, HAimEnu, header.AimEnu);
        // Slots 30 and 31 are unused and set to NaN, so no reader takes them for zero-valued data.
        b[30] = double.NaN; b[31] = double.NaN;
        for (int i = 0; i < count; i++)
        {
            int o = HeaderLength + Stride * i;
            b[o + SimTime] = t[i];
            for (int k = 0; k < 3; k++)
            {
                b[o + SPosition + k] = r![3 * i + k];
                b[o + SVelocity + k] = v![3 * i + k];
                b[o + SAcceleration + k] = acceleration[3 * i + k];
                // Missing attitude columns are NaN rather than zero, so a reader can tell them
                // apart from real zero vectors.
                b[o + SNose + k] = nose != null ? nose[3 * i + k] : double.NaN;
                b[o + SBodyY + k] = nose != null && bodyY != null ? bodyY[3 * i + k] : double.NaN;
            }
            b[o + SMass] = mass![i];
        }
        return b;
    }

    /// <summary>One-sided at the ends, centered inside, interval-weighted so an uneven grid does not bias it.</summary>
    internal static double[] FiniteDifference(double[] t, double[] v, int phaseStart = 0)
    {
        int count = t.Length;
        var a = new double[3 * count];
        // A split applies only when phaseStart lies strictly inside the grid; 0, the last index or
        // any out-of-range value gives a single phase. Row phaseStart is written by both calls,
        // and the second call's forward difference overwrites the first call's backward
        // difference.
        if (phaseStart > 0 && phaseStart < count - 1)
        {
            // Two ignitions are two segments: the second one's first row must not centre across the gap.
            Phase(t, v, a, 0, phaseStart);
            Phase(t, v, a, phaseStart, count - 1);
        }
        else Phase(t, v, a, 0, count - 1);
        return a;
    }

    private static void Phase(double[] t, double[] v, double[] a, int first, int last)
    {
        // A one-row phase has no neighbour to difference against, so its acceleration is set to
        // zero.
        if (last <= first) { for (int k = 0; k < 3; k++) a[3 * first + k] = 0.0; return; }
        for (int i = first; i <= last; i++)
            for (int k = 0; k < 3; k++)
            {
                double d;
                // End rows use one-sided differences inside the phase, so no slope ever reaches
                // across a phase boundary.
                if (i == first) d = (v[3 * (i + 1) + k] - v[3 * i + k]) / (t[i + 1] - t[i]);
                else if (i == last) d = (v[3 * i + k] - v[3 * (i - 1) + k]) / (t[i] - t[i - 1]);
                else
                {
                    double dl = t[i] - t[i - 1], dr = t[i + 1] - t[i];
                    // Each side slope is weighted by the opposite interval. Example: t = 0, 1, 3
                    // and v = 0, 2, 4 give dl = 1, dr = 2 and slopes 2 and 1, so d = (2·2 + 1·1)/3
                    // = 5/3. On an even grid this reduces to the plain average of the two slopes.
                    d = ((v[3 * i + k] - v[3 * (i - 1) + k]) / dl * dr + (v[3 * (i + 1) + k] - v[3 * i + k]) / dr * dl) / (dl + dr);
                }
                a[3 * i + k] = d;
            }
    }

    private static void Put(double[] b, int at, (double X, double Y, double Z) v) { b[at] = v.X; b[at + 1] = v.Y; b[at + 2] = v.Z; }

    /// <summary>Recognises a self-describing packing, without trusting <c>n * STRIDE</c> beyond it.</summary>
    public static bool IsReadable(ReadOnlySpan<double> buffer)
    {
        // Only the schema version must match exactly. A NaN in any checked slot makes its
        // comparison false, so the buffer is rejected.
        if (buffer.Length < HeaderLength || buffer[HSchemaVersion] != SchemaVersion) return false;
        double hl = buffer[HHeaderLength], stride = buffer[HStride], n = buffer[HCount];
        // Larger header lengths and strides are accepted, but the declared extent must fit inside
        // the span. Example: a header of 32 plus 3 rows of 17 needs at least 83 doubles.
        return hl >= HeaderLength && stride >= Stride && n >= 2
            && hl + stride * n <= buffer.Length;
    }
}
