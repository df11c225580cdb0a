/*
 * Reads each mod's catch-point file into three tables keyed by part template id: catch points,
 * rope fittings and keep-out boxes. It then places those declarations on loaded vehicles as
 * positions and directions in the rotating-body (Ccf) frame. LoadFrom builds new dictionaries and
 * swaps them in under one lock. Each reader copies the reference it needs under that lock and
 * walks the copy without holding it, so a reload never changes a table mid-walk. Lookups match a
 * vehicle's parts by template id and pass part-local coordinates through the part, vehicle and
 * body transforms. Until Load or LoadFrom has run, or after Reset, every query comes back empty.
 */
using AdvancedFlightComputer.Core;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// The named spots on an attached part where it can be caught, plus any fitting a part offers for a rope
/// to use, declared in AfcCatchPoints.toml next to each mod's dll. The point and its direction rotate with the
/// part on the pad, so a part tied in at an angle still presents its rope or hook in the vehicle's frame.
///
/// A point here is only declared, not proven: the spot and the direction have to agree with the part's real
/// geometry, or a catch aims somewhere the part does not offer one.
/// </summary>
internal static class CatchPointRegistry
{
    // A keep-out declared in the file only applies to the vehicle carrying its part within this distance of the
    // point being scored.
    internal const double KeepOutRangeM = 2000;

    // Subparts can hold subparts: the configs nest to at most a few levels, so anything below this is a cycle.
    private const int MaxSubpartDepth = 8;

    // Any thread may read. Loading and clearing swap whole dictionaries under the lock.
    private static readonly object _gate = new();
    /// <summary>
    /// Ordinal keys make ids that differ only in case different parts; each array keeps the points
    /// in the order the files declared them, files taken in the order the folders arrive.
    /// </summary>
    private static Dictionary<string, CatchPointSpec[]> _byPart = new(StringComparer.Ordinal);
    private static Dictionary<string, CatchFittingSpec[]> _fittingsByPart =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Read only by KeepOutsNear; a box with an empty catch name applies to every catch point on
    /// its part.
    /// </summary>
    private static Dictionary<string, KeepOutSpec[]> _keepOutsByPart = new(StringComparer.Ordinal);

    /// <summary>Catch points in use.</summary>
    internal static int Count
    {
        // Counts entries, not parts: a part template with three declared points adds three.
        get { lock (_gate) { return _byPart.Values.Sum(specs => specs.Length); } }
    }

    /// <summary>Rope fittings in use.</summary>
    internal static int FittingCount
    {
        get { lock (_gate) { return _fittingsByPart.Values.Sum(specs => specs.Length); } }
    }

    /// <summary>Reads every enabled mod folder for AfcCatchPoints.toml, replacing any read before.</summary>
    internal static void Load()
    {
        LoadFrom(LandingSiteRegistry.EnabledModFolders());
    }

    /// <summary>
    /// Reads the catch points declared in <paramref name="folders"/>, replacing any read before. No file in a
    /// folder is not an error; a malformed entry is skipped and noted.
    /// </summary>
    internal static void LoadFrom(IEnumerable<(string ModKey, string Folder)> folders)
    {
        // Everything is gathered into local lists first, so a load that throws before the swap
        // leaves the previous tables in use.
        var specs = new List<CatchPointSpec>();
        var fittings = new List<CatchFittingSpec>();
        var keepOuts = new List<KeepOutSpec>();
        var notes = new List<string>();
        int filesRead = 0;
        foreach (var (modKey, folder) in folders)
        {
            string file = Path.Combine(folder, "AfcCatchPoints.toml");
            // A folder without the file is skipped quietly and does not count towards filesRead.
            if (!File.Exists(file))
            {
                continue;
            }
            filesRead++;
            try
            {
                // Parse appends into the shared lists, so entries from every mod land in one pool
                // before grouping; the source label carries the mod key into any note.
                CatchPointFile.Parse(File.ReadAllLines(file), $"{modKey}/AfcCatchPoints.toml",
                    specs, fittings, keepOuts, notes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only read failures become notes; any other exception leaves the method before
                // the swap, so the earlier tables stay.
                notes.Add($"{modKey}/AfcCatchPoints.toml could not be read: {ex.Message}");
            }
        }
        foreach (string note in notes)
        {
            DefaultCategory.Log.Warning("[AFC] Catch points: " + note);
        }
        // The summary is logged only when at least one file existed, so a session without
        // catch-point mods stays silent.
        if (filesRead > 0)
        {
            DefaultCategory.Log.Info(
                $"[AFC] Catch points: {specs.Count} catch point(s), {fittings.Count} fitting(s) and " +
                $"{keepOuts.Count} keep-out box(es) read from {filesRead} mod file(s).");
        }
        // Whole dictionaries are replaced, not edited, so a reader still holding an earlier
        // reference keeps walking a table that no longer changes.
        lock (_gate)
        {
            _byPart = specs.GroupBy(spec => spec.PartId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            _fittingsByPart = fittings.GroupBy(spec => spec.PartId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            _keepOutsByPart = keepOuts.GroupBy(spec => spec.PartId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        }
    }

    /// <summary>Removes every catch point, fitting and keep-out box.</summary>
    internal static void Reset()
    {
        lock (_gate)
        {
            // New empty dictionaries rather than Clear, so references readers already took stay
            // intact.
            _byPart = new Dictionary<string, CatchPointSpec[]>(StringComparer.Ordinal);
            _fittingsByPart = new Dictionary<string, CatchFittingSpec[]>(StringComparer.Ordinal);
            _keepOutsByPart = new Dictionary<string, KeepOutSpec[]>(StringComparer.Ordinal);
        }
    }

    // Each in-session vehicle's declared points, at their place this instant. The part's pose is captured with
    // the point so a later probe prices a catch at the place it observed even after the part has turned.
    internal static List<CatchTarget> InSession()
    {
        var found = new List<CatchTarget>();
        Dictionary<string, CatchPointSpec[]> byPart;
        lock (_gate)
        {
            // Only the reference is taken under the lock; the vehicle walk below runs outside it
            // against this snapshot.
            byPart = _byPart;
        }
        if (byPart.Count == 0)
        {
            return found;
        }
        foreach (Astronomical astro in LoadedVehicles.All)
        {
            // KittenEva entries, disposed vehicles and anything without a parent body are passed
            // over, since a point needs a body frame to be placed in.
            if (astro is not Vehicle vehicle || astro is KittenEva || vehicle.IsDisposed || vehicle.Orbit?.Parent is not { } body)
            {
                continue;
            }
            foreach (Part part in AllParts(vehicle))
            {
                // A part without a template cannot be matched and is skipped.
                if (part.Template == null || !byPart.TryGetValue(part.Template.Id, out var specs))
                {
                    continue;
                }
                foreach (CatchPointSpec spec in specs)
                {
                    // Each declared point is located separately, so a part with two points yields
                    // two targets; KeepOuts is filled in only by TryLocate, not here.
                    found.Add(Where(vehicle, body, part, spec));
                }
            }
        }
        return found;
    }

    /// <summary>Where the point is now, for the catch chosen before re-evaluation.</summary>
    internal static bool TryLocate(Vehicle vehicle, uint partId, CatchPointSpec spec, out CatchTarget target)
    {
        // The null only satisfies the out parameter; target is meaningful only when the method
        // returns true.
        target = null!;
        if (vehicle == null || vehicle.IsDisposed || vehicle.Orbit?.Parent is not { } body)
        {
            return false;
        }
        foreach (Part part in AllParts(vehicle))
        {
            // Both the instance id and the template id must match, so a part of a different kind
            // that carries the same instance id is not taken.
            if (part.InstanceId != partId || part.Template == null || part.Template.Id != spec.PartId)
            {
                continue;
            }
            target = Where(vehicle, body, part, spec);

            // The box may sit on another part than the one the mouth is on (a capsule's box around a detached
            // chute): boxes declared for this catch on any vehicle in range around the same body count.
            target = target with { KeepOuts = KeepOutsNear(body, target) };
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gathers every box that applies to target's catch from vehicles around the same body, each
    /// box placed at this instant; the target's own vehicle is included when it passes the same
    /// tests.
    /// </summary>
    private static IReadOnlyList<LocatedBox> KeepOutsNear(IParentBody body, CatchTarget target)
    {
        Dictionary<string, KeepOutSpec[]> byPart;
        lock (_gate)
        {
            byPart = _keepOutsByPart;
        }
        if (byPart.Count == 0)
        {
            return [];
        }
        var found = new List<LocatedBox>();
        foreach (Astronomical astro in LoadedVehicles.All)
        {
            if (astro is not Vehicle vehicle || astro is KittenEva || vehicle.IsDisposed ||
                vehicle.Orbit?.Parent != body)
            {
                continue;
            }
            // The range test uses each vehicle's orbital position, carried into the body frame,
            // and not the box centre. For example, a vehicle 1500 m from the catch point is
            // searched and one 2500 m away is not, however large its boxes are.
            if ((Double3Ex.Transform(vehicle.Orbit.StateVectors.PositionCci, body.GetCci2Ccf()) - target.PointCcf).Length() > KeepOutRangeM)
            {
                continue;
            }
            foreach (Part part in AllParts(vehicle))
            {
                if (part.Template == null || !byPart.TryGetValue(part.Template.Id, out var boxes))
                {
                    continue;
                }
                foreach (KeepOutSpec spec in boxes)
                {
                    // An empty catch name applies the box to every catch; otherwise the name must
                    // equal the target's point name exactly, case included.
                    if (spec.CatchName.Length > 0 &&
                        !string.Equals(spec.CatchName, target.Spec.Name, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    double3 centre = PointCcf(vehicle, body, part, new double3(spec.CenterX, spec.CenterY, spec.CenterZ));
                    double3 up = DirectionCcf(vehicle, body, part, new double3(spec.UpX, spec.UpY, spec.UpZ));
                    double3 along = DirectionCcf(vehicle, body, part, new double3(spec.AlongX, spec.AlongY, spec.AlongZ));
                    // up and along are both unit length, so the length of their cross product is
                    // the sine of the angle between them.
                    double3 across = double3.Cross(up, along);
                    // DirectionCcf returns NaN in all three components together, so testing X is
                    // enough for up and along. A box whose up and along lie within 30 degrees of
                    // parallel (sine below 0.5) is dropped, since those axes cannot frame a box.
                    if (!double.IsFinite(centre.X) || !double.IsFinite(up.X) || !double.IsFinite(along.X) ||
                        across.Length() < 0.5)
                    {
                        continue;
                    }
                    // Only across is normalised here; up and along already come back unit length
                    // from DirectionCcf.
                    found.Add(new LocatedBox(spec.Label, centre, up, along, double3.Normalize(across),
                        spec.HalfAlongM, spec.HalfAcrossM, spec.HalfUpM, spec.MarginM));
                }
            }
        }
        return found;
    }

    /// <summary>The rope fitting an in-session vehicle carries, the first one found on its parts.</summary>
    internal static bool FittingOf(Vehicle vehicle, out Part part, out CatchFittingSpec fitting)
    {
        part = null!;
        fitting = null!;
        Dictionary<string, CatchFittingSpec[]> byPart;
        lock (_gate)
        {
            byPart = _fittingsByPart;
        }
        // Returns false when the vehicle is gone or no part template declares a fitting.
        if (vehicle == null || vehicle.IsDisposed || byPart.Count == 0)
        {
            return false;
        }
        foreach (Part candidate in AllParts(vehicle))
        {
            if (candidate.Template != null && byPart.TryGetValue(candidate.Template.Id, out var specs)
                && specs.Length > 0)
            {
                part = candidate;
                // Part-tree order decides which part wins, and only the first fitting declared for
                // that template is ever returned.
                fitting = specs[0];
                return true;
            }
        }
        return false;
    }

    /// <summary>A fitting's mouth, and its axis when it declares one, in the vehicle's frame.</summary>
    internal static (double3 Point, double3 Line) FittingInVehicle(Part part, CatchFittingSpec fitting)
    {
        // Stays in the vehicle's frame: unlike PointCcf, no centre-of-mass shift and no body
        // transform is applied.
        double3 point = part.PositionVehicleAsmb +
            Double3Ex.Transform(new double3(fitting.PointX, fitting.PointY, fitting.PointZ),
                part.Asmb2VehicleAsmb);
        // The axis is rotated but not normalised; NaN in every component marks a fitting that
        // declares no axis.
        double3 line = fitting.HasLine
            ? Double3Ex.Transform(new double3(fitting.LineX, fitting.LineY, fitting.LineZ),
                part.Asmb2VehicleAsmb)
            : new double3(double.NaN, double.NaN, double.NaN);
        return (point, line);
    }

    // The vehicle's part tree, depth-first, subparts included wherever the configuration has them.
    private static IEnumerable<Part> AllParts(Vehicle vehicle)
    {
        // Pushing children in reverse keeps declared order on the way out. For example, roots [A,
        // B] with A holding [A1] yield A, A1, B.
        var stack = new Stack<(Part Part, int Depth)>();
        Part[] roots = vehicle.Parts.Parts.ToArray();
        for (int i = roots.Length - 1; i >= 0; i--)
        {
            stack.Push((roots[i], 0));
        }
        while (stack.Count > 0)
        {
            (Part part, int depth) = stack.Pop();
            yield return part;
            // A part at the depth limit is still yielded but its subparts are not, so a cycle ends
            // after a bounded number of steps.
            if (depth >= MaxSubpartDepth)
            {
                continue;
            }
            Part[] subparts = part.SubParts.ToArray();
            for (int i = subparts.Length - 1; i >= 0; i--)
            {
                stack.Push((subparts[i], depth + 1));
            }
        }
    }

    // The catch as it stands now: its point with latitude, longitude and height over the mean radius, and its
    // directions, all in the rotating-body frame.
    private static CatchTarget Where(Vehicle vehicle, IParentBody body, Part part, CatchPointSpec spec)
    {
        double3 pointCcf = PointCcf(vehicle, body, part, spec);
        // lla.X is taken as latitude and lla.Y as longitude below, the longitude normalised by the
        // landing-site rules.
        double3 lla = body.GetLlaFromCcf(pointCcf);
        double3 upCcf = DirectionCcf(vehicle, body, part, new double3(spec.UpX, spec.UpY, spec.UpZ));
        // Line and open directions are optional; NaN in every component marks one the spec does
        // not declare.
        double3 lineCcf = spec.HasLine
            ? DirectionCcf(vehicle, body, part, new double3(spec.LineX, spec.LineY, spec.LineZ))
            : new double3(double.NaN, double.NaN, double.NaN);
        // Height is the distance from the body's centre less its mean radius. For example,
        // 6,371,100 m from the centre over a 6,371,000 m mean radius gives 100 m.
        return new CatchTarget(vehicle, spec, part.InstanceId, body, lla.X,
            LandingSiteFile.NormalizeLonDeg(lla.Y), pointCcf.Length() - body.MeanRadius)
        {
            PointCcf = pointCcf,
            UpCcf = upCcf,
            LineCcf = lineCcf,
            OpenCcf = spec.HasOpen
                ? DirectionCcf(vehicle, body, part, new double3(spec.OpenX, spec.OpenY, spec.OpenZ))
                : new double3(double.NaN, double.NaN, double.NaN),
        };
    }

    // A direction stated in a part's own axes, rotated into the rotating-body frame the planner works in. The
    // result is normalised so a direction is not scaled by the transforms' own scale error; one too short to
    // normalise comes back as NaN.
    private static double3 DirectionCcf(Vehicle vehicle, IParentBody body, Part part, double3 local)
    {
        // Three rotations in turn (part axes to vehicle, vehicle to Cci, Cci to the body frame)
        // and no translation, since a direction has no position.
        double3 ccf = Double3Ex.Transform(
            Double3Ex.Transform(Double3Ex.Transform(local, part.Asmb2VehicleAsmb), vehicle.GetAsmb2Cci()),
            body.GetCci2Ccf());
        double length = ccf.Length();
        // For example, a rotated result of length 0.9998 is scaled back to unit length, while a
        // zero local direction gives NaN.
        return length > 1e-12 ? ccf * (1.0 / length) : new double3(double.NaN, double.NaN, double.NaN);
    }

    private static double3 PointCcf(Vehicle vehicle, IParentBody body, Part part, CatchPointSpec spec)
        => PointCcf(vehicle, body, part, new double3(spec.PointX, spec.PointY, spec.PointZ));

    // A point in a part's own axes: into the vehicle's frame, minus the vehicle's centre of mass, by asmb2Cci
    // onto the vehicle's position, then Cci->CCF.
    private static double3 PointCcf(Vehicle vehicle, IParentBody body, Part part, double3 local)
    {
        // The part's position and rotation place the local point in the vehicle frame. Subtracting
        // the centre of mass then makes the offset relative to the point the vehicle's orbital
        // position is added back to.
        double3 vehicleAsmb = part.PositionVehicleAsmb + Double3Ex.Transform(local, part.Asmb2VehicleAsmb);
        float3 com = vehicle.CenterOfMassAsmbF;
        double3 cciOffset = Double3Ex.Transform(
            vehicleAsmb - new double3(com.X, com.Y, com.Z), vehicle.GetAsmb2Cci());
        return Double3Ex.Transform(
            vehicle.Orbit.StateVectors.PositionCci + cciOffset, body.GetCci2Ccf());
    }
}
