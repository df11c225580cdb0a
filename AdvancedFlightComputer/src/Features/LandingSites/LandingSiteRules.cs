/*
 * Ranks parsed landing sites for a craft's position and answers which site a point lies in and
 * which craft already holds it. Order computes great-circle distances with DistanceM and groups
 * sites that share a Group. It can attach a holder and a reach flag through optional callbacks.
 * Holding picks the nearest site whose usable radius contains a point. Owner calls Holding for
 * each other craft's target and compares the result by reference with the given site.
 */
namespace AdvancedFlightComputer.Features.LandingSites;

using AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// TakenBy is empty when Order gets no callback or the callback returns null. InReach is null when
/// Order gets no reach callback.
/// </summary>
internal readonly record struct SiteChoice(
    LandingSite Site,
    double DistanceM,
    bool GroupStart,
    string TakenBy,
    bool? InReach);

internal static class LandingSiteRules
{
    private const double DegToRad = System.Math.PI / 180.0;

    public static double DistanceM(double lat1Deg, double lon1Deg, double lat2Deg, double lon2Deg, double radiusM)
    {
        var lat1 = lat1Deg * DegToRad;
        var lat2 = lat2Deg * DegToRad;
        var dLat = lat2 - lat1;
        var dLon = (lon2Deg - lon1Deg) * DegToRad;

        // Haversine term for two points on a sphere of radius radiusM. Same point gives 0, and
        // opposite points give pi times radiusM.
        var h = System.Math.Sin(dLat / 2.0) * System.Math.Sin(dLat / 2.0)
            + System.Math.Cos(lat1) * System.Math.Cos(lat2) * System.Math.Sin(dLon / 2.0) * System.Math.Sin(dLon / 2.0);

        // Clamping to 1 keeps rounding just above 1 from making Asin return NaN.
        return 2.0 * radiusM * System.Math.Asin(System.Math.Min(1.0, System.Math.Sqrt(h)));
    }

    public static System.Collections.Generic.List<SiteChoice> Order(
        System.Collections.Generic.IReadOnlyList<LandingSite> sites,
        double fromLatDeg,
        double fromLonDeg,
        double radiusM,
        System.Func<LandingSite, string> takenBy = null,
        System.Func<double, bool?> inReach = null)
    {
        var rows = new System.Collections.Generic.List<(LandingSite Site, double Distance, string Key)>(sites.Count);
        foreach (var site in sites)
        {
            // Ungrouped sites get a key of "\0" plus their id, so each one sorts as a group of its
            // own.
            rows.Add((site, DistanceM(fromLatDeg, fromLonDeg, site.LatDeg, site.LonDeg, radiusM), site.Group.Length > 0 ? site.Group : "\0" + site.Id));
        }

        var nearest = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Each group is ranked by its nearest member. For example, group A with sites at 3 km
            // and 10 km and an ungrouped site at 5 km gives the order A 3 km, A 10 km, then the 5
            // km site.
            nearest[row.Item3] = nearest.TryGetValue(row.Item3, out var known) ? System.Math.Min(known, row.Item2) : row.Item2;
        }

        rows.Sort((a, b) =>
        {
            var byGroup = nearest[a.Item3].CompareTo(nearest[b.Item3]);
            if (byGroup == 0)
            {
                // Groups with equal nearest distances are ordered by key, and sites within a group
                // by distance and then id, so the order is deterministic.
                byGroup = string.CompareOrdinal(a.Item3, b.Item3);
            }

            if (byGroup != 0)
            {
                return byGroup;
            }

            var byDistance = a.Item2.CompareTo(b.Item2);
            return byDistance != 0 ? byDistance : string.CompareOrdinal(a.Item1.Id, b.Item1.Id);
        });

        var result = new System.Collections.Generic.List<SiteChoice>(rows.Count);
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // Marks the first row of each named group. Ungrouped sites never start a group.
            var groupStart = row.Site.Group.Length > 0 && (index == 0 || rows[index - 1].Key != row.Key);
            result.Add(new(
                row.Site,
                row.Distance,
                groupStart,
                takenBy != null ? takenBy(row.Site) ?? "" : "",
                inReach?.Invoke(row.Distance)));
        }

        return result;
    }

    public static LandingSite Holding(
        System.Collections.Generic.IReadOnlyList<LandingSite> sites,
        double latDeg,
        double lonDeg,
        double radiusM)
    {
        if (!double.IsFinite(latDeg) || !double.IsFinite(lonDeg))
        {
            return null;
        }

        LandingSite best = null;
        var bestDistance = double.PositiveInfinity;
        foreach (var site in sites)
        {
            var distance = DistanceM(latDeg, lonDeg, site.LatDeg, site.LonDeg, radiusM);
            // The negated form also skips a NaN distance. A strict < keeps the earlier site when
            // two are equally near.
            if (!(distance <= site.UsableRadiusM && distance < bestDistance))
            {
                continue;
            }

            best = site;
            bestDistance = distance;
        }

        return best;
    }

    public static uint? Owner(
        LandingSite site,
        System.Collections.Generic.IReadOnlyList<LandingSite> sites,
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<uint, (double LatDeg, double LonDeg)>> targets,
        uint except,
        double radiusM)
    {
        foreach (var target in targets)
        {
            if (target.Key == except)
            {
                continue;
            }

            // Reference equality requires the same LandingSite instance from sites. The first
            // matching target in enumeration order is returned, and the caller's own key is
            // skipped.
            if (ReferenceEquals(Holding(sites, target.Value.LatDeg, target.Value.LonDeg, radiusM), site))
            {
                return target.Key;
            }
        }

        return null;
    }

    public static bool? InReachOfFall(double distanceM, double impactS, double surfaceSpeedMs)
    {
        // Returns null when the impact time is not finite or is negative, or the surface speed is
        // not finite. Otherwise the result is the negation of FormRules.SiteOutOfReach.
        if (!double.IsFinite(impactS) || impactS < 0.0 || !double.IsFinite(surfaceSpeedMs))
        {
            return null;
        }

        return !FormRules.SiteOutOfReach(distanceM, impactS, surfaceSpeedMs);
    }
}
