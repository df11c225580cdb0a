/*
 * Turns a declared catch corridor and the vehicle hull into the values the trajectory solvers
 * read, with each tightened value paired with its loose copy. Build is the entry point. For each
 * site box it first tries one keep-out box per hull point (HullPointBoxes). If one of those boxes
 * would enclose the COM's vertical line above the plan's end, it falls back to a single box grown
 * by InflatedFaces, with lateral faces cut back so the funnel still fits. Build then derives the
 * upright band and the approach envelope. CaptureChecked shrinks a funnel to fit the capture
 * footprint, ForBraking raises both envelopes afterwards, and EndInside finds a box holding the
 * plan's end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// The arithmetic that turns a catch profile's declared corridor (<see cref="CatchCorridorSpec"/>) into the solvers' values,
/// for the tightened set AND its loose copy. Every number it returns is computed from the spec and the hull.
/// </summary>
public static class CatchCorridorBuilder
{
    /// <summary>Share the funnel's half-width gives up when a slider is at 1.</summary>
    public const double TightenFunnelShare = 0.20;

    /// <summary>Share of the approach's deceleration given up when a slider is at 1.</summary>
    public const double TightenDecelShare = 0.15;

    /// <summary>Slack (deg) off the upright band at a slider of 1.</summary>
    public const double TightenUprightDeg = 0.5;

    /// <summary>Growth (metres) of every keep-out box at a slider of 1.</summary>
    public const double TightenKeepOutM = 1.0;

    /// <summary>
    /// A face whose normal stands at most this far (deg) off the horizontal is a lateral face: it is grown by the hull's
    /// radius rather than by the vertical reach of the standing body.
    /// </summary>
    public const double LateralFaceDeg = 10.0;

    /// <summary>A standing allowance (metres) beyond each hull point's own radius.</summary>
    public const double HullClearanceM = 1.0;

    /// <summary>
    /// How far above the plan's end the hull-point boxes are checked against the COM's vertical line, in half-metre steps.
    /// </summary>
    public const double CorridorCheckAboveM = 300.0;

    /// <summary>Clearance the capture funnel's wall keeps above its own lateral width when a repaired box is grown.</summary>
    public const double CapClearanceM = 0.25;

    /// <summary>Allowance taken off the capture footprint before the funnel's width is checked against it.</summary>
    public const double CaptureAllowanceM = 0.75;

    /// <summary>The upright band's height above the plan's end when neither the spec nor any keep-out box declares one.</summary>
    public const double DefaultUprightBelowM = 40.0;

    /// <summary>Share of the floor deceleration (thrust over the lightest mass, less gravity) the braking profile plans.</summary>
    public const double EnvelopeBrakingShare = 1.25;

    /// <summary>The keep-out boxes' hull points, along the axis from <see cref="CatchHull.LDownM"/> (-) to <see cref="CatchHull.LUpM"/> (+): the engine base, the COM, the tank top, the nose.</summary>
    public static double[] HullAxisPoints( CatchHull hull ) => [ -Math.Max( hull.LDownM, 0.0 ), 0.0, 0.5 * Math.Max( hull.LUpM, 0.0 ), Math.Max( hull.LUpM, 0.0 ) ];

    /// <summary>
    /// The hull's radius read at each hull point's axis, the largest reach over the sections that cover it within a metre
    /// (NaN where none does).
    /// </summary>
    public static double[] PointRadii( CatchHull hull, IReadOnlyList<HullSection> sections ) {
        // The radii are taken at the same four axis points that HullPointBoxes uses, so index i
        // here lines up with HullPointName(i).
        double[] axis = HullAxisPoints( hull );
        double[] radii = new double[ axis.Length ];
        for ( int i = 0; i < axis.Length; ++i ) {
            // NaN means no covering section has been found yet. The first finite reach replaces it
            // and later ones can only raise it, so a point that no section covers stays NaN.
            double r = double.NaN;
            foreach ( var s in sections ) {
                // A section covers a point lying within one metre past either of its ends. For
                // example, a section from 10 to 20 m covers an axis point at 20.8 but not one at
                // 21.5. Non-finite reaches are skipped so they cannot enter the maximum.
                if ( double.IsFinite( s.ReachM ) && s.LowM - 1.0 <= axis[ i ] && axis[ i ] <= s.HighM + 1.0 )
                    r = double.IsNaN( r ) ? s.ReachM : Math.Max( r, s.ReachM );
            }
            radii[ i ] = r;
        }
        return radii;
    }

    /// <summary>The hull point's name in the notes.</summary>
    public static string HullPointName( int i ) => i switch { 0 => "ENGINE BASE", 1 => "COM", 2 => "TANK TOP", 3 => "NOSE", _ => "POINT " + i };

    /// <summary>
    /// The raw site's keep-out boxes, one per hull point: lateral faces grown by the hull's radius at the point plus one metre,
    /// the others by one metre plus the radius times the sine of the tilt. Null, and <paramref name="closedBy"/> names the hull
    /// point, when any point's box would hold the COM within <see cref="CorridorCheckAboveM"/> above the plan's end.
    /// </summary>
    public static KeepOutBox[]? HullPointBoxes( CatchSiteBox raw, CatchHull hull, double tiltDeg, double zf, out string closedBy ) {
        // This stays empty unless some hull point's box closes the COM's line, so it only carries
        // meaning after a null return.
        closedBy = "";
        double[] axis = HullAxisPoints( hull );
        // Indices 0, 1 and 2 are the along, across and up axes. Face f uses axis f >> 1, with even
        // f on the positive side and odd f on the negative side.
        double[][] rows = [ raw.Along, raw.Across, raw.Up ];
        double[] half = [ raw.HalfAlong, raw.HalfAcross, raw.HalfUp ];
        // A non-finite tilt, which Build passes for a soft upright band, counts as 90 degrees and
        // so gives the full radius. For example, a 30 degree tilt gives a sine of 0.5, so a 4 m
        // radius adds 2 m to the one-metre base of non-lateral faces.
        double sinT = Math.Sin( Math.Clamp( double.IsFinite( tiltDeg ) ? tiltDeg : 90.0, 0, 90 ) * Math.PI / 180 );
        var boxes = new KeepOutBox[ axis.Length ];
        for ( int i = 0; i < axis.Length; ++i ) {
            double radius = hull.RadiusAt( i );
            double topMarkerM = 1.0 + radius * sinT;
            var faces = new double[ 6 ];
            for ( int f = 0; f < 6; ++f ) {
                int row = f >> 1;
                // The absolute value drops the face's sign. A face is lateral when its axis's
                // vertical component is at most 10 degrees off horizontal: a component of 0.17
                // gives about 9.8 degrees and counts, while 0.2 gives about 11.5 degrees and does
                // not.
                bool lateral = Math.Asin( Math.Clamp( Math.Abs( ( ( f & 1 ) == 0 ? 1 : -1 ) * rows[ row ][ 2 ] ), 0, 1 ) ) * 180 / Math.PI
                    <= LateralFaceDeg;
                faces[ f ] = half[ row ] + ( lateral ? radius + 1.0 : topMarkerM );
            }
            boxes[ i ] = new KeepOutBox( raw.Name, raw.Center, raw.Along, raw.Across, raw.Up, faces, raw.HalfAlong, raw.HalfAcross,
                raw.HalfUp, raw.MarginM ) { AxisOffsetM = axis[ i ] };
            // This walks the COM's vertical line from the plan's end up to 300 m in 0.5 m steps,
            // 601 samples in all. The first sample inside any point's box rejects the whole site,
            // and the height at which it happened goes into the note.
            for ( double z = zf; z <= zf + CorridorCheckAboveM; z += 0.5 )
                if ( boxes[ i ].Clearance( 0, 0, z ) < 0 ) {
                    closedBy = FormattableString.Invariant( $"THE {HullPointName( i )} INSIDE IT WITH THE COM {z - zf:F1} m ABOVE THE PLAN'S END" );
                    return null;
                }
        }
        // Reached only when all four boxes leave every sampled height clear.
        return boxes;
    }

    /// <summary>3-vector cross product.</summary>
    public static double[] Cross( double[] a, double[] b ) => [ a[ 1 ] * b[ 2 ] - a[ 2 ] * b[ 1 ], a[ 2 ] * b[ 0 ] - a[ 0 ] * b[ 2 ], a[ 0 ] * b[ 1 ] - a[ 1 ] * b[ 0 ] ];

    /// <summary>Unit vector along <paramref name="a"/>; NaNs when it is (near) zero.</summary>
    public static double[] Unit( double[] a ) { double n = Math.Sqrt( a[ 0 ] * a[ 0 ] + a[ 1 ] * a[ 1 ] + a[ 2 ] * a[ 2 ] ); return n > 1e-12 ? [ a[ 0 ] / n, a[ 1 ] / n, a[ 2 ] / n ] : [ double.NaN, double.NaN, double.NaN ]; }

    /// <summary>
    /// The largest vertical reach of a body <paramref name="towardM"/> metres along its axis one way and <paramref name="awayM"/>
    /// the other, plus its radius, over every tilt from upright up to <paramref name="craftTiltDeg"/>.
    /// </summary>
    public static double VerticalReach( double towardM, double awayM, double radiusM, double craftTiltDeg ) {
        // Starting at zero means the result is never negative, even when both ends sit below the
        // origin at every tilt.
        double r = 0;
        double tiltMax = Math.Clamp( craftTiltDeg, 0, 180 );
        // Samples 181 evenly spaced tilts from upright to the clamped maximum, keeping the highest
        // reach of either axis end plus the radius's vertical share. For example, with toward 10
        // m, away 30 m, radius 2 m and up to 90 degrees, the peak is near 11.3 degrees, at about
        // 10.2 m.
        for ( int i = 0; i <= 180; ++i ) {
            double a = tiltMax * i / 180 * Math.PI / 180, c = Math.Cos( a ), s = Math.Sin( a );
            r = Math.Max( r, Math.Max( towardM * c, -awayM * c ) + radiusM * s );
        }

        return r;
    }

    /// <summary>
    /// The six face limits the keep-out check uses. A lateral face (at most <see cref="LateralFaceDeg" /> off the horizontal)
    /// is grown by the hull's radius and its longer half-length leaning at the upright band's tilt; an upward or downward face
    /// by the vertical reach of the body at <paramref name="craftTiltDeg"/>. Each face adds the box's margin.
    /// </summary>
    public static double[] InflatedFaces( CatchSiteBox box, CatchHull hull, double uprightTiltDeg, double craftTiltDeg ) {
        double[] across = box.Across;
        double[][] rows = [ box.Along, across, box.Up ];
        double[] half = [ box.HalfAlong, box.HalfAcross, box.HalfUp ];
        // The longer of the two half-lengths about the COM is the lever for the lateral lean.
        double leanM = Math.Max( hull.LDownM, hull.LUpM );
        var tilts = new double[] { craftTiltDeg, craftTiltDeg };
        // the band's tilt when declared, else the craft's own
        double uprightSlackTiltDeg = double.IsFinite( uprightTiltDeg ) ? uprightTiltDeg : craftTiltDeg;
        var faces = new double[ 6 ];
        for ( int f = 0; f < 6; ++f ) {
            int row = f >> 1;
            int sign = ( f & 1 ) == 0 ? 1 : -1;
            double c = sign * rows[ row ][ 2 ];                                // along the axis: up positive
            double asin = Math.Asin( Math.Clamp( Math.Abs( c ), 0, 1 ) ) * 180 / Math.PI; // deviation from the horizontal
            double half_ = half[ row ];
            // A lateral face adds the radius plus the lean's horizontal reach at the band's tilt
            // plus the face's own deviation, capped at 90 degrees. For example, a 30 m lean with a
            // 5 degree band on a level face adds 30·sin 5° ≈ 2.6 m. The top face's reach leads
            // with LDownM and the bottom face's with LUpM.
            if ( asin <= LateralFaceDeg )
                faces[ f ] = half_ + hull.RadiusM + leanM * Math.Sin( Math.Min( uprightSlackTiltDeg + asin, 90 ) * Math.PI / 180 )
                           + box.MarginM;
            else if ( c > 0 )
                faces[ f ] = half_ + VerticalReach( hull.LDownM, hull.LUpM, hull.RadiusM, tilts[ 0 ] ) + box.MarginM;
            else
                faces[ f ] = half_ + VerticalReach( hull.LUpM, hull.LDownM, hull.RadiusM, tilts[ 1 ] ) + box.MarginM;
        }

        return faces;
    }

    /// <summary>
    /// The capture funnel's wall, checked against the capture footprint. The wall's lateral width at the capture band's top
    /// (raised by the engine base's depth below the fitting) must fit the narrower capture extent, less the fitting's swing at
    /// the upright tilt and <see cref="CaptureAllowanceM"/>. When the declared wall fits it stands; otherwise its radii are
    /// scaled down to the largest fraction (found by bisection, no lower than 0.02) that fits.
    /// </summary>
    public static FunnelWall CaptureChecked( CatchCorridorSpec spec, CatchHull hull, out double scale, out double etaBand ) {
        // Every early return leaves scale at 1 and etaBand at NaN.
        scale = 1;
        etaBand = double.NaN;
        // With no funnel declared, the result is null even though the return type is non-nullable.
        if ( !spec.HasFunnel )
            return null!;

        var wall = FunnelWall.From( spec.FunnelR0, spec.FunnelS0, spec.FunnelNeckM, spec.FunnelTopM, spec.FunnelRTopM );
        // With no capture footprint, the declared wall is returned unchecked. It is still null
        // when From yields null.
        if ( wall == null || !spec.HasCapture )
            return wall!;

        double belowFloor = hull.LDownM + hull.FittingAboveComM; // the engine base under the fitting
        // The band height is only ever raised by the engine base's depth under the fitting, never
        // lowered. For example, LDownM 20 m with the fitting 15 m above the COM adds 35 m to the
        // band top.
        etaBand = spec.CaptureBandTopM + Math.Max( belowFloor, 0 );
        double tilt = double.IsFinite( spec.UprightTiltDeg ) ? spec.UprightTiltDeg : 0.0;
        // For example, a fitting 15 m from the COM at a 5 degree upright tilt swings 15·sin 5° ≈
        // 1.31 m. A non-finite tilt counts as upright, which gives no swing.
        double leverage = Math.Abs( hull.FittingAboveComM ) * Math.Sin( tilt * Math.PI / 180 ); // the fitting's swing about the COM
        // For example, a footprint of 8 m by 10 m with a 1.31 m swing leaves 8 − 1.31 − 0.75 =
        // 5.94 m.
        double maxWidth = Math.Min( spec.CaptureAlongM, spec.CaptureAcrossM ) - leverage - CaptureAllowanceM;
        double band = etaBand;
        // Only R0 and S0 are scaled; the neck and top stay as declared. A wall that From cannot
        // build counts as infinitely wide, so it never fits.
        double Width( double fraction ) => FunnelWall.From( spec.FunnelR0 * fraction, spec.FunnelS0 * fraction, spec.FunnelNeckM,
            spec.FunnelTopM, spec.FunnelRTopM )?.F( band ) ?? double.PositiveInfinity;
        if ( Width( 1 ) <= maxWidth )
            return wall; // fits: the declaration stands

        // even the smallest scale does not fit: take it
        if ( Width( 0.02 ) > maxWidth ) {
            scale = 0.02;
            return FunnelWall.From( spec.FunnelR0 * scale, spec.FunnelS0 * scale, spec.FunnelNeckM, spec.FunnelTopM, spec.FunnelRTopM );
        }

        // Bisection keeps lo on the fitting side and hi on the failing side, assuming the width
        // grows with the fraction. Fifty halvings of the 0.98 interval leave a gap below 1e-15,
        // and lo is the value returned.
        double lo = 0.02, hi = 1;
        for ( int i = 0; i < 50; ++i ) {
            double m = 0.5 * ( lo + hi );
            if ( Width( m ) <= maxWidth ) lo = m; else hi = m;
        }

        scale = lo;
        return FunnelWall.From( spec.FunnelR0 * scale, spec.FunnelS0 * scale, spec.FunnelNeckM, spec.FunnelTopM, spec.FunnelRTopM );
    }

    /// <summary>
    /// The solvers' values a catch scenario declares, at tightening <paramref name="tighten" /> (0 the declared corridor, 1 the
    /// tightest; clamped to [0, 1]): the funnel wall narrowed by <see cref="TightenFunnelShare" />, the keep-out delta
    /// <see cref="TightenKeepOutM" /> times the tightening, the upright band and the approach envelope tightened, each with its
    /// loose copy. Notes on how each site's boxes were grown go to <paramref name="notes"/>.
    /// </summary>
    public static CatchCorridorValues Build( CatchCorridorSpec spec, CatchHull hull, double zf, double craftTiltDeg, double tighten, double massFloorKg,
        List<string>? notes = null, double etaOffsetM = 0.3, bool uprightAtIntervalLow = false ) {
        // Out-of-range values are clamped, so a tightening of 1.5 acts as 1 and the tightened
        // funnel keeps 80% of its width.
        tighten = Math.Clamp( tighten, 0, 1 );
        // This is the declared wall, not the one CaptureChecked would scale down.
        var funnel = spec.HasFunnel ? FunnelWall.From( spec.FunnelR0, spec.FunnelS0, spec.FunnelNeckM, spec.FunnelTopM, spec.FunnelRTopM ) : null;
        double uprightTiltDeg = spec.UprightTiltDeg;
        // A soft band passes NaN as the tilt. HullPointBoxes reads that as 90 degrees, and
        // InflatedFaces replaces it with the craft's tilt.
        double maxTiltDeg = spec.UprightSoft ? double.NaN : uprightTiltDeg;
        // each site's keep-out boxes: one per hull point. A site whose hull-point boxes would hold the COM above the plan's
        // end falls back to one COM-only box, its lateral faces shrunk (out loud) where they would close the COM's gap.
        int pointCount = HullAxisPoints( hull ).Length;
        // Each site owns pointCount consecutive slots, so site s fills slots s·pointCount through
        // (s+1)·pointCount − 1 on both paths.
        var boxes = new KeepOutBox[ spec.Boxes.Length * pointCount ];
        for ( int s = 0; s < spec.Boxes.Length; ++s ) {
            var raw = spec.Boxes[ s ];
            var points = HullPointBoxes( raw, hull, maxTiltDeg, zf, out string closedBy );
            if ( points != null ) {
                notes?.Add( FormattableString.Invariant( $"{raw.Name.ToUpperInvariant()}: KEPT OUT AT {pointCount} HULL POINTS ({string.Join( ", ", HullAxisPoints( hull ).Select( p => p.ToString( "+0.0;-0.0", CultureInfo.InvariantCulture ) ) )} m ALONG THE AXIS), GROWN {string.Join( ", ", Enumerable.Range( 0, pointCount ).Select( i => ( hull.RadiusAt( i ) + 1.0 ).ToString( "F1", CultureInfo.InvariantCulture ) ) )} m" ) );
                Array.Copy( points, 0, boxes, s * pointCount, pointCount );
                continue;
            }

            var repair = new List<string>();
            double[] faces = InflatedFaces( raw, hull, maxTiltDeg, craftTiltDeg );
            KeepOutBox looseBox = new( raw.Name, raw.Center, raw.Along, raw.Across, raw.Up, faces, raw.HalfAlong, raw.HalfAcross,
                raw.HalfUp, raw.MarginM );
            // The funnel's width is read at the grown box's top height above the plan's end plus
            // the eta offset, floored at zero. The cap clearance is then added; with no funnel,
            // only the 0.25 m clearance remains.
            double growthFloorM = looseBox.TopZ - zf + etaOffsetM;
            double heightGrowthM = ( funnel?.F( Math.Max( growthFloorM, 0 ) ) ?? 0 ) + CapClearanceM;
            // cube[f] is face f's raw half-length, in the same along, across, up and
            // positive-then-negative order as the faces.
            double[] cube = [ raw.HalfAlong, raw.HalfAlong, raw.HalfAcross, raw.HalfAcross, raw.HalfUp, raw.HalfUp ];
            for ( int f = 0; f < 6; ++f ) {
                double asinDeg = Math.Asin( Math.Clamp( Math.Abs( looseBox.Normal( f, 2 ) ), 0, 1 ) ) * 180 / Math.PI;
                if ( asinDeg > LateralFaceDeg ) continue;              // not a lateral face
                // The negated dot product of the face's horizontal normal with the box centre. For
                // example, a box centred at (12, 0) with normal (−1, 0, 0) gives 12 m.
                double gapAtCom = -( looseBox.Normal( f, 0 ) * raw.Center[ 0 ] + looseBox.Normal( f, 1 ) * raw.Center[ 1 ] );
                // Only faces whose raw half-length falls short of that gap are considered; the
                // others are left at their inflated size.
                double deficit = gapAtCom - cube[ f ];
                if ( deficit <= 0 ) continue;
                // Grow only far enough that the COM's gap keeps the funnel's width there plus the cap clearance.
                double keepOutM = gapAtCom - heightGrowthM;
                if ( faces[ f ] > keepOutM ) {
                    // The face is cut back to keepOutM, but never below the raw half-length. For
                    // example, a 12 m gap with a 3 m funnel width plus 0.25 m gives 8.75 m, which
                    // is kept when the raw half-length is smaller.
                    double boxNeed = Math.Max( keepOutM, cube[ f ] );
                    string note = keepOutM < cube[ f ] + raw.MarginM ? " (INSIDE THE BOX'S MARGIN)" : "";
                    repair.Add( FormattableString.Invariant( $"{raw.Name.ToUpperInvariant()}: GROWN {boxNeed - cube[ f ]:F1} m TOWARD THE CATCH, NOT {faces[ f ] - cube[ f ]:F1} m: THE GAP FOR THE COM IS {gapAtCom - boxNeed:F1} m{note}" ) );
                    faces[ f ] = boxNeed;
                }
            }

            // Each site's fallback note is added before that site's repair notes.
            notes?.Add( FormattableString.Invariant( $"{raw.Name.ToUpperInvariant()}: NOT KEPT OUT AT THE HULL POINTS, {closedBy}: KEPT THE COM-ONLY GROWTH" ) );
            notes?.AddRange( repair );
            // Every slot of this site holds the same single fallback box, so each site keeps its
            // pointCount slots.
            for ( int p = 0; p < pointCount; ++p )
                boxes[ s * pointCount + p ] = looseBox;
        }

        // the upright band: ends at the declared height, else the highest box top above the plan's end, else the default
        UprightWindow uprightLoose = null!, upright = null!;
        if ( double.IsFinite( uprightTiltDeg ) && uprightTiltDeg > 0 ) {
            // The end height is the positive declared height if there is one, else the highest box
            // top less its axis offset above the plan's end, else 40 m. A spec with no boxes
            // therefore gets 40 m, and the result is then floored at zero.
            double uprightEndAboveM = spec.UprightAboveM > 0.0 ? spec.UprightAboveM : boxes.Length > 0 ? boxes.Max( b => b.TopZ - b.AxisOffsetM ) - zf : DefaultUprightBelowM;
            uprightEndAboveM = Math.Max( uprightEndAboveM, 0 );
            double uprightRampM = Math.Max( spec.UprightRampM, 1.0 );
            // Tilts are carried as sines of half-angles. For example, a craft tilt of 60 degrees
            // gives sin 30° = 0.5.
            double rhoCraft = Math.Sin( 0.5 * Math.Clamp( craftTiltDeg, 0, 179 ) * Math.PI / 180 );
            UprightWindow Window( double uprightTiltDeg ) {
                // The band's tilt is floored at 0.05 degrees. The second value is the craft's
                // excess over the band per metre of ramp, never negative. For example, a 10 degree
                // band gives sin 5° ≈ 0.0872, so a craft value of 0.5 over a 20 m ramp gives (0.5
                // − 0.0872)/20 ≈ 0.0206.
                double m = Math.Sin( 0.5 * Math.Max( uprightTiltDeg, 0.05 ) * Math.PI / 180 );
                return new UprightWindow( m, Math.Max( rhoCraft - m, 0 ) / uprightRampM, uprightEndAboveM );
            }
            uprightLoose = Window( uprightTiltDeg );
            // A soft band is not tightened. A hard band loses up to half a degree at full
            // tightening.
            upright = spec.UprightSoft ? uprightLoose : Window( uprightTiltDeg - 0.5 * tighten );
        }

        // the approach envelope: the declared deceleration, eased by the tightening
        ApproachEnvelope? envelope = null!, envelopeLoose = null!;
        if ( spec.ApproachDecelMs2 > 0 ) {
            // The end speed is floored at 0.5 m/s, so a zero or negative declaration still yields
            // a usable envelope.
            double endSpeedMs = Math.Max( spec.ApproachEndSpeedMs, 0.5 );
            envelopeLoose = new ApproachEnvelope( spec.ApproachDecelMs2, endSpeedMs );
            // For example, 10 m/s² at full tightening becomes 10·(1 − 0.15) = 8.5 m/s².
            envelope = new ApproachEnvelope( spec.ApproachDecelMs2 * ( 1 - TightenDecelShare * tighten ), endSpeedMs );
        }

        // When no upright band was built, UprightSoft is false and UprightWeight is NaN, whatever
        // the spec says.
        return new CatchCorridorValues {
            Funnel = funnel?.Scaled( 1 - TightenFunnelShare * tighten ),
            FunnelLoose = funnel, EtaOffsetM = etaOffsetM,
            Upright = upright, UprightLoose = uprightLoose, Envelope = envelope, EnvelopeLoose = envelopeLoose,
            Boxes = boxes, KeepOutDeltaM = TightenKeepOutM * tighten, MassFloorKg = Math.Max( massFloorKg, 0 ), Tighten = tighten,
            UprightAtIntervalLow = uprightAtIntervalLow, UprightSoft = spec.UprightSoft && uprightLoose != null,
            UprightWeight = uprightLoose != null ? spec.UprightWeight : double.NaN
        };
    }

    /// <summary>
    /// The values with both approach envelopes' decelerations scaled up to <see cref="EnvelopeBrakingShare"/> times the floor
    /// deceleration (floor thrust over the lightest mass, less gravity). When the declaration already brakes at least that
    /// hard, or the inputs are unusable, the values stand.
    /// </summary>
    public static CatchCorridorValues ForBraking( CatchCorridorValues values, double floorThrustN, double lightestMassKg,
        double gravityMs2 ) {
        // Without both envelopes, a positive floor thrust and mass, and a positive tightened
        // deceleration, the input record is returned as it is.
        if ( values.Envelope == null || values.EnvelopeLoose == null || floorThrustN <= 0
            || lightestMassKg <= 0 || values.Envelope.DecelMs2 <= 0 )
            return values;

        // For example, 1,000,000 N over 50,000 kg less 9.81 gives 10.19 m/s², so the planned
        // target is 1.25·10.19 ≈ 12.74 m/s².
        double floorDecelMs2 = floorThrustN / lightestMassKg - gravityMs2;
        double decelMs2 = EnvelopeBrakingShare * floorDecelMs2;
        // This only ever strengthens braking. A target at or below the current deceleration, or a
        // non-finite one, leaves the values unchanged.
        if ( decelMs2 <= values.Envelope.DecelMs2 || !double.IsFinite( decelMs2 ) )
            return values;

        // One factor scales both envelopes, so the tightened-to-loose ratio is kept. For example,
        // tightened 8.5 m/s² raised to 12.74 gives a factor of about 1.499, which lifts a loose 10
        // m/s² to about 14.99 m/s².
        double factor = decelMs2 / values.Envelope.DecelMs2;
        // A new record is returned, and every field other than the two envelopes carries over from
        // the input.
        return new CatchCorridorValues {
            Funnel = values.Funnel,
            FunnelLoose = values.FunnelLoose, EtaOffsetM = values.EtaOffsetM,
            Upright = values.Upright,
            UprightLoose = values.UprightLoose,
            Envelope = new ApproachEnvelope( values.Envelope.DecelMs2 * factor, values.Envelope.EndSpeedMs ),
            EnvelopeLoose = new ApproachEnvelope( values.EnvelopeLoose.DecelMs2 * factor, values.EnvelopeLoose.EndSpeedMs ),
            Boxes = values.Boxes, KeepOutDeltaM = values.KeepOutDeltaM, MassFloorKg = values.MassFloorKg, Tighten = values.Tighten,
            UprightAtIntervalLow = values.UprightAtIntervalLow, UprightSoft = values.UprightSoft, UprightWeight = values.UprightWeight
        };
    }

    /// <summary>The first keep-out box holding the plan's end pose, or null.</summary>
    public static KeepOutBox? EndInside( CatchCorridorValues values, double zf ) {
        // Tests the point at the origin at height zf. Boxes are checked in slot order, so the
        // earliest site's box is returned.
        foreach ( var box in values.Boxes )
            if ( box.Clearance( 0, 0, zf ) < 0 )
                return box;
        return null;
    }
}
