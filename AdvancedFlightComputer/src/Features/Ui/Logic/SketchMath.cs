namespace AdvancedFlightComputer.Features.Ui.Logic;

internal readonly record struct P2(
    double X,
    double Y);

// Flight-sketch relations, kept free of drawing calls.
internal static class SketchMath
{
    // Shares of the sketch's radius taken by the body and by its air.
    public const double SketchBodyShare = 0.42;
    public const double SketchAirShare = 0.05;

    // Index of the nearest finite sample time, -1 if there is none or the
    // query itself is not finite.
    public static int NearestTime(
        System.ReadOnlySpan<double> times,
        double time)
    {
        if (!double.IsFinite(time))
        {
            return -1;
        }
        int nearest = -1;
        double nearestTime = double.MaxValue;
        for (int i = 0; i < times.Length; i++)
        {
            double delta = System.Math.Abs(times[i] - time);
            if (delta < nearestTime)
            {
                nearestTime = delta;
                nearest = i;
            }
        }
        return nearest;
    }

    // True anomaly a conic is drawn over: the full circle for a closed
    // conic, and for an open one 92 % of the asymptote's anomaly acos(-1/e)
    // on each side.
    public static (double Min, double Max) DrawableAnomaly(double e)
    {
        if (e < 1.0)
        {
            return (-System.Math.PI, System.Math.PI);
        }
        double limit = System.Math.Acos(-1.0 / e) * 0.92;
        return (-limit, limit);
    }

    // Projects a point onto the plane spanned by two axes.
    public static P2 Project(
        double x, double y, double z,
        double ux, double uy, double uz,
        double vx, double vy, double vz)
    {
        return new P2(
            (x * ux) + (y * uy) + (z * uz),
            (x * vx) + (y * vy) + (z * vz));
    }

    // The drawing into screen: the scale that fits the extent into the
    // pixel rect less its margin, and the origin that centres it.
    public static (double Scale, double OriginX, double OriginY) Fit(
        double minX,
        double maxX,
        double minY,
        double maxY,
        double pixX,
        double pixY,
        double pixW,
        double pixH,
        double margin)
    {
        double spanX = System.Math.Max(maxX - minX, 1.0e-9);
        double spanY = System.Math.Max(maxY - minY, 1.0e-9);
        double innerW = System.Math.Max(pixW - (2.0 * margin), 1.0);
        double innerH = System.Math.Max(pixH - (2.0 * margin), 1.0);
        double scale = System.Math.Min(innerW / spanX, innerH / spanY);
        double centerX = (minX + maxX) * 0.5;
        double centerY = (minY + maxY) * 0.5;
        double originX = pixX + (pixW * 0.5) - (centerX * scale);
        double originY = pixY + (pixH * 0.5) + (centerY * scale);
        return (scale, originX, originY);
    }

    // World metres onto a drawing, world y being up and screen y down.
    public static P2 ToScreen(P2 world, (double Scale, double OriginX, double OriginY) fit)
    {
        return new P2(
            fit.OriginX + (world.X * fit.Scale),
            fit.OriginY - (world.Y * fit.Scale));
    }

    // A broken axis: 1 at zero distance, linear down to 1 - nearShare at
    // the near span, then logarithmic down to 0 at the far span; past the
    // far span it stays at 0.
    public static double BrokenAxis(double distance, double nearSpan, double farSpan, double nearShare)
    {
        double d = System.Math.Max(0.0, distance);
        if (d <= nearSpan || farSpan <= nearSpan)
        {
            return 1.0 - (nearShare * System.Math.Min(d, nearSpan) / System.Math.Max(nearSpan, 1.0e-9));
        }
        double log = System.Math.Log(System.Math.Min(d, farSpan) / nearSpan) / System.Math.Log(farSpan / nearSpan);
        return (1.0 - nearShare) * (1.0 - System.Math.Clamp(log, 0.0, 1.0));
    }

    // Height above a body's centre on the sketch's radius arc: the body
    // takes its share, the air a fixed linear share above it, and the
    // space up to the top the rest on a square-root scale. Without air the
    // square root runs from the surface; above the top the growth stops.
    public static double SchematicRadius(
        double radius,
        double bodyRadius,
        double topRadius,
        double bodyShare = SketchBodyShare,
        double airRadius = 0.0)
    {
        double top = System.Math.Max(topRadius - bodyRadius, 1.0);
        double span = System.Math.Clamp(radius - bodyRadius, 0.0, top);
        double air = airRadius - bodyRadius;
        if (!(air > 0.0) || air >= top)
        {
            return bodyShare + ((1.0 - bodyShare) * System.Math.Sqrt(span / top));
        }
        double airShare = bodyShare + SketchAirShare;
        if (span <= air)
        {
            return bodyShare + (SketchAirShare * span / air);
        }
        return airShare + ((1.0 - airShare) * System.Math.Sqrt((span - air) / (top - air)));
    }

    // A conic drawn in sketch radii: the conic equation through the
    // periapsis and apoapsis shares, at the given true anomaly.
    public static double ConicShare(double peShare, double apShare, double trueAnomaly)
    {
        double arg = (apShare - peShare) / System.Math.Max(apShare + peShare, 1.0e-9);
        return peShare * (1.0 + arg) / (1.0 + (arg * System.Math.Cos(trueAnomaly)));
    }

    // A closed conic's two apsis points, marked once it is eccentric enough
    // that they stand apart on screen instead of stacking on the ring.
    public static bool ApsisDotsShow(double eccentricity)
    {
        return eccentricity >= 0.01;
    }

    // A guide line standing at least a gap clear of every one already
    // standing.
    public static bool LineStandsClear(
        double radius,
        System.ReadOnlySpan<double> others,
        double gap)
    {
        foreach (double other in others)
        {
            if (System.Math.Abs(other - radius) < gap)
            {
                return false;
            }
        }
        return true;
    }

    // How far a line at an angle may reach: the wanted reach, unless its
    // vertical extent would pass the half-height, in which case the reach
    // where it meets that half-height.
    public static double PlaneLineReach(double wanted, double halfHeight, double angleDeg)
    {
        double rs = System.Math.Abs(System.Math.Sin(angleDeg * System.Math.PI / 180.0));
        return !((rs * wanted) > halfHeight) ? wanted : halfHeight / rs;
    }

    // A track is a climb when its end is higher than its start and the
    // start lies below the air's top, or below a fixed limit where the
    // body has no air.
    public static bool TrackIsClimb(double firstKm, double lastKm, double airTopKm, double noAirLimitKm = 30.0)
    {
        return double.IsFinite(firstKm)
            && double.IsFinite(lastKm)
            && firstKm < (airTopKm > 0.0 ? airTopKm : noAirLimitKm)
            && lastKm > firstKm;
    }

    // Whether a reading sits at its limit, within half a percent.
    public static bool AtLimit(double percent, double limitPercent)
    {
        return double.IsFinite(percent) && double.IsFinite(limitPercent)
            && percent >= limitPercent - 0.5;
    }

    // True while a periapsis height lies inside the air.
    public static bool PeInAir(double peHeight, double airTop)
    {
        return airTop > 0.0 && peHeight >= 0.0 && peHeight < airTop;
    }

    // The tone of a pass from how close it comes: inside the inner limit,
    // past the far limit, or plain in between. NaN reads as plain.
    public static PassTone PassToneOf(double minKm, double insideKm, double farKm)
    {
        if (!(minKm <= insideKm))
            return minKm >= farKm ? PassTone.Far : PassTone.Plain;
        return PassTone.Inside;
    }

    // A square-root share of a range, so small values still read apart.
    public static double RootShare(double value, double top)
    {
        return top > 0.0 ? System.Math.Sqrt(System.Math.Clamp(value / top, 0.0, 1.0)) : 0.0;
    }

    // A world direction onto a dial: inside the ring it is scaled, past it
    // it is held on the rim and marked as capped.
    public static (double X, double Y, bool Capped) DialPoint(double east, double north, double scale)
    {
        double v = System.Math.Max(scale, 1.0e-9);
        double x = east / v;
        double y = north / v;
        double m = System.Math.Sqrt((x * x) + (y * y));
        return m > 1.0 ? (x / m, y / m, true) : (x, y, false);
    }

    // A signed reading onto a bar, returning the fill's end: the fill
    // grows both ways about zero, so the sign shows. Past the bar's scale
    // the fill is held at its end and capped, like DialPoint.
    public static (double Fill, bool Capped) BarPoint(double value, double scale)
    {
        double x = value / System.Math.Max(scale, 1.0e-9);
        return System.Math.Abs(x) > 1.0
            ? ((double)System.Math.Sign(x), true)
            : (x, false);
    }

    public static double ProfileTopKm(double planTopKm, double flownTopKm, double peKm, double atmoKm)
    {
        static double F(double v) => double.IsFinite(v) ? v : 0.0;
        return 1.15 * System.Math.Max(System.Math.Max(System.Math.Max(F(planTopKm), F(flownTopKm)),
            System.Math.Max(F(peKm), F(atmoKm))), 10.0);
    }
}
