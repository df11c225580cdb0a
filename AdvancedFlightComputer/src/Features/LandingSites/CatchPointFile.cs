/*
 * Reads the lines of one catch geometry file into three lists of specs, one for each [[catch]],
 * [[fitting]] or [[keepOut]] table, and into a list of plain notes. Parse walks the lines once and
 * gathers each table's keys into a dictionary of raw text with a malformed flag. When the next
 * table header or the end of the file arrives, it hands that dictionary to the flush for its table
 * kind. Each flush collects every problem before it decides, so one note names all of them, and
 * catch points then pass through Approach, which adds optional groups one at a time. Number is the
 * one place where text becomes a number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// The mod-side catch geometry file, <c>AfcCatchPoints.toml</c>. It holds one <c>[[catch]]</c> table per
/// catch point, plus <c>[[fitting]]</c> and <c>[[keepOut]]</c> tables, each keyed by its part. A value that
/// fails is a note and leaves its entry, or its group of keys, out rather than reading as a silent default.
/// Unknown keys, repeated keys and keys outside any table are notes too.
/// </summary>
internal static class CatchPointFile
{
    /// <summary>The catch point file's name inside the save's AFC folder.</summary>
    public const string FileName = "AfcCatchPoints.toml";

    /// <summary>
    /// The margin around a keep-out box, in metres, used when its table gives no <c>marginM</c>.
    /// </summary>
    public const double DefaultKeepOutMarginM = 3.0;

    // The keys AFC reads; anything else at all is a note, so a typo is loud rather than silent.
    private static readonly HashSet<string> KnownKeys = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "part", "name", "pointX", "pointY", "pointZ", "upX", "upY", "upZ", "lineX", "lineY", "lineZ",
        "divertSite", "heightMin", "heightMax",
        "openX", "openY", "openZ", "overflyM", "waveOffM", "waveOffAcrossM", "waveOffLateM",
        "waveOffHoverUpM", "waveOffHoverOutM",
        "funnelRadiusM", "funnelSlope", "funnelNeckM", "funnelTopM", "funnelRadiusTopM",
        "captureAlongM", "captureAcrossM", "captureBandBottomM", "captureBandTopM",
        "uprightTiltDeg", "uprightAboveM", "uprightRampM",
        "approachDecelMs2", "approachEndSpeedMs",
    };

    /// <summary>
    /// Only these keys are read from a [[fitting]] table. The comparer is ordinal, so 'PointX' is
    /// an unknown key and pointX then counts as absent.
    /// </summary>
    private static readonly HashSet<string> KnownFittingKeys = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "part", "name", "pointX", "pointY", "pointZ", "lineX", "lineY", "lineZ",
    };

    /// <summary>
    /// The keys a [[keepOut]] table may hold. Like the other two sets, it is only checked after the
    /// box has been kept.
    /// </summary>
    private static readonly HashSet<string> KnownKeepOutKeys = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "part", "catch", "name", "centerX", "centerY", "centerZ", "upX", "upY", "upZ",
        "alongX", "alongY", "alongZ", "halfAlongM", "halfAcrossM", "halfUpM", "marginM",
    };

    /// <summary>
    /// Reads the lines of one catch point file into <paramref name="into"/>. <paramref name="source"/> is a
    /// display path only, used in every note.
    /// </summary>
    public static void Parse(IReadOnlyList<string> lines, string source, List<CatchPointSpec> into, List<string> notes)
    {
        // Fittings and keep-out boxes still go through their own flushes and may still add notes,
        // but they land in throwaway lists that the caller never sees.
        Parse(lines, source, into, new List<CatchFittingSpec>(), new List<KeepOutSpec>(), notes);
    }

    public static void Parse(IReadOnlyList<string> lines, string source, List<CatchPointSpec> into, List<CatchFittingSpec> fittings, List<string> notes)
    {
        // Same pattern: keep-out boxes are checked and noted but then dropped.
        Parse(lines, source, into, fittings, new List<KeepOutSpec>(), notes);
    }

    public static void Parse(IReadOnlyList<string> lines, string source, List<CatchPointSpec> into, List<CatchFittingSpec> fittings, List<KeepOutSpec> keepOuts, List<string> notes)
    {
        // The open table's keys, each with its raw text and the malformed flag from TrySplit. It
        // is null before the first table and after a foreign header, and every flush returns at
        // once on null.
        Dictionary<string, (string Value, bool Bad)> current = null;
        // Which table the open entry belongs to: 'fitting', 'keepOut', or else a [[catch]] point.
        string currentTable = "";
        // The line of the table header, so every note about an entry points at where the entry
        // begins rather than at the key that failed.
        int currentLine = 0;
        // Any table name other than fitting and keepOut, including the empty start value, goes to
        // Flush, which does nothing with a null entry.
        void FlushCurrent()
        {
            if (currentTable == "fitting") FlushFitting(current, currentLine, source, fittings, notes);
            else if (currentTable == "keepOut") FlushKeepOut(current, currentLine, source, keepOuts, notes);
            else Flush(current, currentLine, source, into, notes);
        }

        // Set by a table header that is not one of the three, so the keys under it are skipped
        // until the next known header.
        bool foreign = false;
        // Whether any table header has been seen yet. A leading format key is only let through
        // silently while this is still false.
        bool any = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = LandingSiteFile.StripComment(lines[i]).Trim();
            var at = i + 1;
            if (line.Length == 0) continue;
            // Spaces and tabs are removed so that '[[ catch ]]' opens a table just as '[[catch]]'
            // does. The match stays case-sensitive, so '[[Catch]]' is a foreign table.
            var squeezed = line.Replace(" ", "").Replace("\t", "");
            var tables = new[] { "[[catch]]", "[[fitting]]", "[[keepOut]]" };
            if (tables.Contains(squeezed))
            {
                FlushCurrent();
                current = new Dictionary<string, (string, bool)>(System.StringComparer.Ordinal);
                // Drops two characters from each end, so '[[keepOut]]' gives 'keepOut', the same
                // word FlushCurrent tests.
                currentTable = squeezed[2..^2];
                currentLine = at;
                // A known header ends any foreign stretch that came before it.
                foreign = false;
                any = true;
                continue;
            }
            if (line[0] == '[')
            {
                // Another table of some other kind: its keys belong to that table and must not leak into this one.
                FlushCurrent();
                current = null;
                foreign = true;
                any = true;
                continue;
            }
            if (foreign) continue;
            if (current == null)
            {
                // A format line above the first table governs the file, not an entry, and nothing is said about it.
                if (any || !LandingSiteFile.TrySplit(line, out var head, out _, out _) || head != "format")
                    notes.Add($"{source}:{at}: a key outside any [[catch]], [[fitting]] or [[keepOut]] table is ignored.");
                continue;
            }
            // A line TrySplit cannot split is noted and skipped. One it splits but flags as
            // malformed is still stored, and Number later reports it as not a number.
            if (!LandingSiteFile.TrySplit(line, out var k, out var v, out var malformed))
            {
                notes.Add($"{source}:{at}: '{line}' is not key = value, so it is ignored.");
                continue;
            }
            // A repeated key is noted and then overwritten, so pointX = 1 followed by pointX = 2
            // leaves the entry with 2.
            if (current.ContainsKey(k)) notes.Add($"{source}:{at}: '{k}' is given twice in one {(currentTable == "fitting" ? "fitting" : currentTable == "keepOut" ? "keep-out box" : "catch point")}, the last value counts.");
            current[k] = (v, malformed);
        }
        // The last table has no header after it to close it, so it is flushed here.
        FlushCurrent();
    }

    /// <summary>
    /// Turns one [[catch]] table into a CatchPointSpec, or into a single note that lists every
    /// reason the point is left out.
    /// </summary>
    private static void Flush(Dictionary<string, (string Value, bool Bad)> entry, int line, string source,
        List<CatchPointSpec> into, List<string> notes)
    {
        if (entry == null) return;
        var where = $"{source}:{line}";
        var part = entry.TryGetValue("part", out var p) ? p.Value.Trim() : "";
        var label = part.Length > 0 ? "the catch point of '" + part + "'" : "a catch point";
        var problems = new List<string>();
        if (part.Length == 0) problems.Add("no part");
        // A missing point key gives 'no pointX'. A present but unparsable one gives NaN and its
        // own problem, so later checks see NaN rather than a made-up value.
        double x = Number(entry, "pointX", double.NaN, problems, required: true);
        double y = Number(entry, "pointY", double.NaN, problems, required: true);
        double z = Number(entry, "pointZ", double.NaN, problems, required: true);
        // 'required' only matters with a NaN fallback, so an absent upX silently becomes 1. An
        // entry with no up keys at all points along (1, 0, 0).
        double ux = Number(entry, "upX", 1.0, problems, required: true);
        double uy = Number(entry, "upY", 0.0, problems);
        double uz = Number(entry, "upZ", 0.0, problems);
        double un = System.Math.Sqrt((ux * ux) + (uy * uy) + (uz * uz));
        // A bad up component makes the length NaN, which is already a problem, so only a finite
        // length is tested. Up (0, 0, 0) gives 0 and is rejected.
        if (System.Double.IsFinite(un) && un < 1e-9) problems.Add("an up direction of zero length");
        double lo = Number(entry, "heightMin", double.NaN, problems);
        double hi = Number(entry, "heightMax", double.NaN, problems);
        // The heights are optional but come as a pair. Both absent leaves both NaN and passes, one
        // alone fails, and heightMin 5 with heightMax 2 fails the order test.
        if (System.Double.IsFinite(lo) != System.Double.IsFinite(hi)) problems.Add("only one of heightMin and heightMax");
        else if (System.Double.IsFinite(lo) && lo > hi) problems.Add("a heightMin above its heightMax");
        var (lx, ly, lz) = Line(entry, problems);
        if (problems.Count > 0)
        {
            notes.Add($"{where}: {label} is left out because it has {string.Join(", ", problems)}.");
            return;
        }

        // Unknown keys are only reported for a point that is kept; a rejected point gets just the
        // one note.
        var leftover = entry.Keys.Where(k => !KnownKeys.Contains(k)).ToList();
        if (leftover.Count > 0) notes.Add($"{where}: {label} has keys that AFC does not read: {string.Join(", ", leftover)}.");
        var nameKey = entry.TryGetValue("name", out var nk) ? nk.Value.Trim() : "";
        var divert = entry.TryGetValue("divertSite", out var dk) ? dk.Value.Trim() : "";
        // The up is divided by its length here. Approach projects the open side against the spec's
        // up and needs that unit length for the projection to be right.
        var spec = new CatchPointSpec(part, nameKey, x, y, z, ux / un, uy / un, uz / un, lo, hi, source)
        {
            LineX = lx, LineY = ly, LineZ = lz, DivertSiteId = divert,
        };
        // Approach may add notes and returns the spec with whichever optional groups passed. The
        // point itself is added even if every group fails.
        into.Add(Approach(entry, spec, where, label, notes));
    }

    // The approach keys: a group left out keeps what the spec already has; a group that is in the table
    // but has a bad value is this table's note and the spec keeps its own figures for that group.
    private static CatchPointSpec Approach(Dictionary<string, (string Value, bool Bad)> entry, CatchPointSpec spec,
        string where, string label, List<string> notes)
    {
        // One note per group that is left out, naming what was wrong with it.
        void Revert(string group, List<string> why) =>
            notes.Add($"{where}: {label} keeps its other keys, but its {group} is left out because it has {string.Join(", ", why)}.");

        // Whether any of a group's keys is present in this entry.
        bool Have(string[] keys) => keys.Any(entry.ContainsKey);

        // Example with up (1, 0, 0): open (1, 1, 0) has height 1 and leaves (0, 1, 0), of length
        // 1, against a full length of about 1.414. Since 1 is above 0.283, the open side becomes
        // (0, 1, 0). Open (1, 0.1, 0) leaves 0.1 against about 0.201 and is refused.
        if (Have(new[] { "openX", "openY", "openZ" }))
        {
            var problems = new List<string>();
            var ex = Number(entry, "openX", 0, problems);
            var ey = Number(entry, "openY", 0, problems);
            var ez = Number(entry, "openZ", 0, problems);
            // The component along the up is removed rather than a reason to say no.
            var height = (ex * spec.UpX) + (ey * spec.UpY) + (ez * spec.UpZ);
            var px = ex - (height * spec.UpX);
            var py = ey - (height * spec.UpY);
            var pz = ez - (height * spec.UpZ);
            var nh = System.Math.Sqrt((ex * ex) + (ey * ey) + (ez * ez));
            var np = System.Math.Sqrt((px * px) + (py * py) + (pz * pz));
            // The part left after removing the up component must be more than a fifth of the given
            // vector. The nh test also refuses (0, 0, 0), where dividing by np would give NaN.
            if (problems.Count == 0 && !(np > 0.2 * nh && nh > 1e-9)) problems.Add("an open side too near its up");
            if (problems.Count > 0) Revert("open side", problems);
            else spec = spec with { OpenX = px / np, OpenY = py / np, OpenZ = pz / np };
        }
        // This group runs after the open side group because it reads spec.HasOpen, and the block
        // above may just have set the open side.
        if (Have(new[] { "overflyM", "waveOffM", "waveOffAcrossM", "waveOffLateM", "waveOffHoverUpM", "waveOffHoverOutM" }))
        {
            var problems = new List<string>();
            if (!spec.HasOpen) problems.Add("no open side");
            var overfly = Number(entry, "overflyM", 0, problems);
            // 'waveOffM' may be left out: absent, it stays NaN without a note.
            var waveOff = Number(entry, "waveOffM", double.NaN, problems, required: false);
            var across = Number(entry, "waveOffAcrossM", 0, problems);
            var late = Number(entry, "waveOffLateM", spec.WaveOffLateM, problems);
            var hoverUp = Number(entry, "waveOffHoverUpM", spec.WaveOffHoverUpM, problems);
            var hoverOut = Number(entry, "waveOffHoverOutM", spec.WaveOffHoverOutM, problems);
            // A NaN waveOff compares false, so an absent waveOffM passes. An overflyM of -5 gives
            // 'a negative distance', and the whole group keeps the spec's own figures.
            if (overfly < 0 || waveOff < 0 || late < 0 || hoverUp < 0 || hoverOut < 0) problems.Add("a negative distance");
            if (problems.Count > 0) Revert("overfly and wave-off", problems);
            else spec = spec with
            {
                OverflyM = overfly, WaveOffM = waveOff, WaveOffAcrossM = across, WaveOffLateM = late,
                WaveOffHoverUpM = hoverUp, WaveOffHoverOutM = hoverOut,
            };
        }
        // The funnel is one group: all four of its main keys, an optional neck below the top, and a wall that flares.
        var funnelKeys = new[] { "funnelRadiusM", "funnelSlope", "funnelTopM", "funnelRadiusTopM" };
        // funnelNeckM alone also opens the group, so a neck with no funnel is reported rather than
        // ignored.
        if (Have(funnelKeys) || Have(new[] { "funnelNeckM" }))
        {
            var problems = new List<string>();
            // The main keys are read with required false because a missing one is already covered
            // by the 'only some' problem and should not be reported twice.
            if (!funnelKeys.All(entry.ContainsKey)) problems.Add("only some of funnelRadiusM, funnelSlope, funnelTopM and funnelRadiusTopM");
            var radius = Number(entry, "funnelRadiusM", double.NaN, problems, required: false);
            var slope = Number(entry, "funnelSlope", double.NaN, problems, required: false);
            var neck = Number(entry, "funnelNeckM", 0, problems);
            var top = Number(entry, "funnelTopM", double.NaN, problems, required: false);
            var radiusTop = Number(entry, "funnelRadiusTopM", double.NaN, problems, required: false);
            // Range checks run only on clean values, since a NaN from a missing key would fail
            // each of them and pile up notes. Example: funnelTopM 10 with funnelNeckM 10 fails,
            // because the neck must be under the top. An absent neck reads as 0 and passes.
            if (problems.Count == 0)
            {
                if (!(radius > 0.0)) problems.Add("a funnelRadiusM that is not above 0");
                if (!(slope >= 0.0)) problems.Add("a negative funnelSlope");
                if (!(top > 0.0)) problems.Add("a funnelTopM that is not above 0");
                if (!(neck >= 0.0 && neck < top)) problems.Add("a funnelNeckM not from 0 to under funnelTopM");
            }
            // Built even when there are problems, but its C is only read, and the funnel only
            // stored, while the list is still empty.
            var funnel = new CatchFunnelSpec(radius, slope, neck, top, radiusTop);
            if (problems.Count == 0 && !(funnel.C >= 0.0))
                problems.Add("a wall that does not flare (c < 0: funnelRadiusTopM under funnelRadiusM + funnelSlope * funnelTopM)");
            if (problems.Count > 0) Revert("funnel", problems);
            else spec = spec with { Funnel = funnel };
        }
        var captureKeys = new[] { "captureAlongM", "captureAcrossM", "captureBandBottomM", "captureBandTopM" };
        if (Have(captureKeys))
        {
            var problems = new List<string>();
            // Same rule as the funnel: a partial set is one problem, and the missing keys add no
            // 'no' problems of their own.
            if (!captureKeys.All(entry.ContainsKey)) problems.Add("only some of captureAlongM, captureAcrossM, captureBandBottomM and captureBandTopM");
            var along = Number(entry, "captureAlongM", double.NaN, problems, required: false);
            var across = Number(entry, "captureAcrossM", double.NaN, problems, required: false);
            var bottom = Number(entry, "captureBandBottomM", double.NaN, problems, required: false);
            var top = Number(entry, "captureBandTopM", double.NaN, problems, required: false);
            if (problems.Count == 0 && !(along > 0.0 && across > 0.0)) problems.Add("a capture half-width that is not above 0");
            // Example: captureBandBottomM 5 with captureBandTopM 5 fails, since the top must be
            // strictly higher. Both half-widths must also be above 0.
            if (problems.Count == 0 && !(top > bottom)) problems.Add("a band whose top is not above its bottom");
            if (problems.Count > 0) Revert("capture box", problems);
            else spec = spec with { Capture = new CatchCaptureSpec(along, across, bottom, top) };
        }
        var uprightKeys = new[] { "uprightTiltDeg", "uprightAboveM", "uprightRampM" };
        if (Have(uprightKeys))
        {
            var problems = new List<string>();
            // uprightTiltDeg is not marked required, but an absent tilt stays NaN and fails the
            // range test, so the group cannot pass without it. A tilt of exactly 45 is refused.
            var tilt = Number(entry, "uprightTiltDeg", double.NaN, problems, required: false);
            var above = Number(entry, "uprightAboveM", 0, problems);
            // The ramp falls back to the spec's own figure.
            var ramp = Number(entry, "uprightRampM", spec.UprightRampM, problems);
            if (problems.Count == 0 && !(tilt >= 0.0 && tilt < 45.0)) problems.Add("an uprightTiltDeg not from 0 to under 45");
            // An absent uprightAboveM reads as 0 and passes. A ramp of 0 is refused.
            if (problems.Count == 0 && !(above >= 0.0 && ramp > 0.0)) problems.Add("a negative uprightAboveM or an uprightRampM not above 0");
            if (problems.Count > 0) Revert("upright window", problems);
            else spec = spec with { UprightTiltDeg = tilt, UprightAboveM = above, UprightRampM = ramp };
        }
        var speedKeys = new[] { "approachDecelMs2", "approachEndSpeedMs" };
        if (Have(speedKeys))
        {
            var problems = new List<string>();
            // An absent approachDecelMs2 reads as 0 and passes. An approachEndSpeedMs of 0.4 fails
            // the 0.5 floor.
            var decel = Number(entry, "approachDecelMs2", 0, problems);
            // The end speed falls back to the spec's own figure.
            var end = Number(entry, "approachEndSpeedMs", spec.ApproachEndSpeedMs, problems);
            if (problems.Count == 0 && !(decel >= 0.0 && end >= 0.5)) problems.Add("a negative approachDecelMs2 or an approachEndSpeedMs under 0.5");
            if (problems.Count > 0) Revert("speed envelope", problems);
            else spec = spec with { ApproachDecelMs2 = decel, ApproachEndSpeedMs = end };
        }
        // Each accepted group replaced spec with a changed copy through 'with'. The result carries
        // every group that passed on top of the spec Flush built.
        return spec;
    }

    /// <summary>
    /// Turns one [[keepOut]] table into a KeepOutSpec. The box is a centre, a unit up, a unit along
    /// axis made perpendicular to the up, three half sizes and a margin.
    /// </summary>
    private static void FlushKeepOut(Dictionary<string, (string Value, bool Bad)> entry, int line, string source,
        List<KeepOutSpec> into, List<string> notes)
    {
        if (entry == null) return;
        var where = $"{source}:{line}";
        var part = entry.TryGetValue("part", out var p) ? p.Value.Trim() : "";
        var label = part.Length > 0 ? "the keep-out box of '" + part + "'" : "a keep-out box";
        var problems = new List<string>();
        if (part.Length == 0) problems.Add("no part");
        double cx = Number(entry, "centerX", double.NaN, problems, required: true);
        double cy = Number(entry, "centerY", double.NaN, problems, required: true);
        double cz = Number(entry, "centerZ", double.NaN, problems, required: true);
        double ux = Number(entry, "upX", 1.0, problems, required: true);
        double uy = Number(entry, "upY", 0.0, problems);
        double uz = Number(entry, "upZ", 0.0, problems);
        // Once any of the along keys is present, the missing ones default to zero rather than to 0, 1, 0.
        var hasAlong = entry.ContainsKey("alongX") || entry.ContainsKey("alongY") || entry.ContainsKey("alongZ");
        double ax = Number(entry, "alongX", 0.0, problems);
        // With no along keys the axis is (0, 1, 0). With alongX = 1 alone it is (1, 0, 0), because
        // alongY then defaults to 0.
        double ay = Number(entry, "alongY", hasAlong ? 0.0 : 1.0, problems);
        double az = Number(entry, "alongZ", 0.0, problems);
        double halfAlong = Number(entry, "halfAlongM", double.NaN, problems, required: true);
        double halfAcross = Number(entry, "halfAcrossM", double.NaN, problems, required: true);
        double halfUp = Number(entry, "halfUpM", double.NaN, problems, required: true);
        // An absent marginM silently takes DefaultKeepOutMarginM, 3 m. A present one must be 0 or
        // more.
        double margin = Number(entry, "marginM", DefaultKeepOutMarginM, problems);
        var upLength = System.Math.Sqrt((ux * ux) + (uy * uy) + (uz * uz));
        var alongLength = System.Math.Sqrt((ax * ax) + (ay * ay) + (az * az));
        double nx = double.NaN, ny = double.NaN, nz = double.NaN;
        var side = 0.0;
        // The geometry is only checked when every value parsed, so a NaN from a bad key does not
        // add a second, misleading note.
        if (problems.Count == 0)
        {
            if (!(upLength > 1e-9)) problems.Add("an up of zero length");
            else
            {
                // The up is normalised in place, so the spec stores a unit up and the projection
                // below subtracts the true component along it.
                ux /= upLength; uy /= upLength; uz /= upLength;
                var removedAlong = (ax * ux) + (ay * uy) + (az * uz);
                // Example with the default up (1, 0, 0) and along (0, 1, 0): the along part is 0,
                // side is 1 and the axis stays (0, 1, 0). With alongX = 1 alone, the along lies on
                // the up, side is 0 and the box is refused.
                nx = ax - (removedAlong * ux);
                ny = ay - (removedAlong * uy);
                nz = az - (removedAlong * uz);
                side = System.Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
                // The same 0.2 the catch point's open side keeps from its own up.
                if (!(alongLength > 1e-9 && side > 0.2 * alongLength)) problems.Add("an along axis of zero length or too near its up");
            }
            // A missing half size was already reported as 'no halfAlongM' or similar, because
            // Number treats half keys as required. Here a present one must be above 0.
            if (!(halfAlong > 0.0 && halfAcross > 0.0 && halfUp > 0.0)) problems.Add("a half size that is not above 0");
            if (!(margin >= 0.0)) problems.Add("a negative marginM");
        }
        if (problems.Count > 0)
        {
            notes.Add($"{where}: {label} is left out because it has {string.Join(", ", problems)}.");
            return;
        }

        var leftover = entry.Keys.Where(k => !KnownKeepOutKeys.Contains(k)).ToList();
        if (leftover.Count > 0) notes.Add($"{where}: {label} has keys that AFC does not read: {string.Join(", ", leftover)}.");
        var catchSite = entry.TryGetValue("catch", out var ck) ? ck.Value.Trim() : "";
        var nameKey = entry.TryGetValue("name", out var nk) ? nk.Value.Trim() : "";
        // The along axis is divided by side, its length after the up part was removed, so the
        // stored axis is a unit vector perpendicular to the up.
        into.Add(new KeepOutSpec(part, catchSite, nameKey, cx, cy, cz, ux, uy, uz,
            nx / side, ny / side, nz / side, halfAlong, halfAcross, halfUp, margin, source));
    }

    /// <summary>
    /// Turns one [[fitting]] table into a CatchFittingSpec: a required point and an optional unit
    /// line, with nothing else checked.
    /// </summary>
    private static void FlushFitting(Dictionary<string, (string Value, bool Bad)> entry, int line, string source,
        List<CatchFittingSpec> into, List<string> notes)
    {
        if (entry == null) return;
        var where = $"{source}:{line}";
        var part = entry.TryGetValue("part", out var p) ? p.Value.Trim() : "";
        var label = part.Length > 0 ? "the fitting of '" + part + "'" : "a fitting";
        var problems = new List<string>();
        if (part.Length == 0) problems.Add("no part");
        double x = Number(entry, "pointX", double.NaN, problems, required: true);
        double y = Number(entry, "pointY", double.NaN, problems, required: true);
        double z = Number(entry, "pointZ", double.NaN, problems, required: true);
        var (lx, ly, lz) = Line(entry, problems);
        if (problems.Count > 0)
        {
            notes.Add($"{where}: {label} is left out because it has {string.Join(", ", problems)}.");
            return;
        }

        var leftover = entry.Keys.Where(k => !KnownFittingKeys.Contains(k)).ToList();
        if (leftover.Count > 0) notes.Add($"{where}: {label} has keys that AFC does not read: {string.Join(", ", leftover)}.");
        var nameKey = entry.TryGetValue("name", out var nk) ? nk.Value.Trim() : "";
        into.Add(new CatchFittingSpec(part, nameKey, x, y, z, lx, ly, lz, source));
    }

    // The optional line direction, normalized. Absent it is NaN; a line of zero length is a problem.
    private static (double X, double Y, double Z) Line(Dictionary<string, (string Value, bool Bad)> entry, List<string> problems)
    {
        // With none of the three keys the line is simply absent: NaN and no problem. With any one
        // of them, the others default to 0, so lineX = 2 alone gives (1, 0, 0).
        if (!entry.ContainsKey("lineX") && !entry.ContainsKey("lineY") && !entry.ContainsKey("lineZ"))
        {
            return (double.NaN, double.NaN, double.NaN);
        }

        var x = Number(entry, "lineX", 0, problems);
        var y = Number(entry, "lineY", 0, problems);
        var z = Number(entry, "lineZ", 0, problems);
        var length = System.Math.Sqrt((x * x) + (y * y) + (z * z));
        // A component that failed to parse has already added its problem, so this return only ends
        // the work without adding another.
        if (!System.Double.IsFinite(length)) return (double.NaN, double.NaN, double.NaN);
        if (length < 1e-9)
        {
            problems.Add("a line of zero length");
            return (double.NaN, double.NaN, double.NaN);
        }

        return (x / length, y / length, z / length);
    }

    // A present key that does not parse to a finite number is a problem, never a silent default.
    // Underscores are dropped before parsing. An absent key gives the fallback; with a NaN fallback it is
    // a problem when 'required' says so, or, with 'required' unset, for the point, center and half keys.
    private static double Number(Dictionary<string, (string Value, bool Bad)> entry, string key, double fallback,
        List<string> problems, bool? required = null)
    {
        // Examples: an absent pointX with no flag is 'no pointX', an absent heightMin is silent,
        // and an absent upX is never a problem because its fallback of 1 is not NaN.
        if (!entry.TryGetValue(key, out var raw))
        {
            if (double.IsNaN(fallback) && (required ?? (key.StartsWith("point", System.StringComparison.Ordinal)
                || key.StartsWith("center", System.StringComparison.Ordinal) || key.StartsWith("half", System.StringComparison.Ordinal))))
                problems.Add("no " + key);
            return fallback;
        }
        // '1_000' parses as 1000. A value flagged as malformed, one that is not a number, and one
        // such as 1e400 that parses to infinity all give the same problem and NaN. Later range
        // checks compare NaN as false.
        if (raw.Bad || !double.TryParse(raw.Value.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            problems.Add(key + " '" + raw.Value + "', which is not a number");
            return double.NaN;
        }
        return value;
    }
}
