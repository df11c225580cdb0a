/*
 * Measures a booster, given as a root part and a part set, by the box that encloses its colliders
 * in the root's orientation. That box goes into the vehicle's properties so drag can be recomputed
 * for the booster alone. Subtree gathers the default part set, and TryProperties asks TryBox for
 * the union of collider bounds before writing the extents, bounding box and geometric centre and
 * calling RecomputeAerodynamicProperties. TryBox reads bounds from the game's shared physics
 * shapes, so it only sees colliders whose physics handle currently exists.
 */
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuPhysics.Constraints;
using BepuPhysics.Trees;

using BepuUtilities;
using BepuUtilities.Collections;
using BepuUtilities.Memory;

namespace AdvancedFlightComputer.Features.Guidance;

internal static class KsaBoosterGeometry {
    // The part's whole subtree, so everything hung on the booster rides along in the bounds.
    internal static HashSet<KSA.Part> Subtree(KSA.Part root) {
        // Depth-first walk over TreeChildren that includes subparts. The set check skips a part
        // reached twice, so its children are not pushed again.
        var parts = new HashSet<KSA.Part>();
        Stack<KSA.Part> stack = [];
        stack.Push(root);
        while (stack.Count > 0) {
            var part = stack.Pop();
            if (!parts.Add(part)) {
                continue;
            }
            foreach (var child in part.TreeChildren) {
                stack.Push(child);
            }
        }
        return parts;
    }

    /// <summary>
    /// Uses the root's whole subtree as the part set.
    /// </summary>
    internal static bool TryProperties(KSA.Vehicle vehicle,
                                       KSA.Part root,
                                       out KSA.VehicleProperties props,
                                       out Brutal.Numerics.double3 extents,
                                       out string error)
        => TryProperties(vehicle, root, Subtree(root), out props, out extents, out error);

    internal static bool TryProperties(KSA.Vehicle? vehicle,
                                       KSA.Part? root,
                                       HashSet<KSA.Part> parts,
                                       out KSA.VehicleProperties props,
                                       out Brutal.Numerics.double3 extents,
                                       out string error) {
        props = default;
        extents = default;
        error = "";
        // Null checks stay here because this overload accepts a null vehicle or root.
        if (vehicle?.Parts == null || root == null) {
            error = "no booster to measure";
            return false;
        }
        if (!TryBox(vehicle, root, parts, out var min, out var max, out var colliders)) {
            // The message separates "no usable collider" from every other failure, including a box
            // that is flat along some axis.
            error = colliders == 0 ? "the booster has no colliders to bound" : "the booster's bounds are not finite";
            return false;
        }
        // Only the size is kept. The box's position never leaves TryBox, so a frame offset that
        // would shift min and max together does not change the result.
        extents = max - min;
        props = vehicle.Props;
        props.BoundingBoxAsmb = new Box((float)extents.X, (float)extents.Y, (float)extents.Z);
        // Use the CoM as geometric center and recompute drag from the new extents.
        props.GeometricCenterAsmb = props.CenterOfMassAsmb;
        props.RecomputeAerodynamicProperties();
        return true;
    }

    // Union of the selected parts' collider boxes, in the root's vehicle-asmb frame.
    private static bool TryBox(KSA.Vehicle vehicle,
                               KSA.Part root,
                               HashSet<KSA.Part> parts,
                               out Brutal.Numerics.double3 min,
                               out Brutal.Numerics.double3 max,
                               out int colliders) {
        // Infinite starting bounds mean the first collider that is counted sets min and max
        // outright.
        min = new Brutal.Numerics.double3(double.PositiveInfinity);
        max = new Brutal.Numerics.double3(double.NegativeInfinity);
        colliders = 0;
        // The root's axes, expressed in vehicle-assembly coordinates; the box is aligned to these.
        var stackToBooster = root.Asmb2VehicleAsmb;
        var xAxis = KSA.Double3Ex.Transform(new Brutal.Numerics.double3(1, 0, 0), stackToBooster);
        var yAxis = KSA.Double3Ex.Transform(new Brutal.Numerics.double3(0, 1, 0), stackToBooster);
        var zAxis = KSA.Double3Ex.Transform(new Brutal.Numerics.double3(0, 0, 1), stackToBooster);
        var shapes = KSA.ConstraintSim.ReadOnlyShapes;
        foreach (var collider in vehicle.Parts.Modules.Get<KSA.ColliderModule>()) {
            // A collider counts if its physics handle exists and its owning full part is in the
            // set, so colliders on subparts come in through their full part.
            if (collider?.Parent == null || !collider.Handle.Exists || parts.Contains(collider.Parent.FullPart) == false) {
                continue;
            }
            var colliderToBooster = collider.Collider2VehicleAsmb;
            var colliderXAxis = KSA.Double3Ex.Transform(new Brutal.Numerics.double3(1, 0, 0), colliderToBooster);
            var colliderYAxis = KSA.Double3Ex.Transform(new Brutal.Numerics.double3(0, 1, 0), colliderToBooster);
            var colliderZAxis = KSA.Double3Ex.Transform(new Brutal.Numerics.double3(0, 0, 1), colliderToBooster);
            // Each entry is the dot product of a collider axis with a root axis, which makes this
            // matrix the collider's rotation as seen from the root frame.
            var orientation = System.Numerics.Quaternion.Normalize(
                System.Numerics.Quaternion.CreateFromRotationMatrix(new System.Numerics.Matrix4x4(
                    (float)Brutal.Numerics.double3.Dot(colliderXAxis, xAxis),
                    (float)Brutal.Numerics.double3.Dot(colliderXAxis, yAxis),
                    (float)Brutal.Numerics.double3.Dot(colliderXAxis, zAxis),
                    0f,
                    (float)Brutal.Numerics.double3.Dot(colliderYAxis, xAxis),
                    (float)Brutal.Numerics.double3.Dot(colliderYAxis, yAxis),
                    (float)Brutal.Numerics.double3.Dot(colliderYAxis, zAxis),
                    0f,
                    (float)Brutal.Numerics.double3.Dot(colliderZAxis, xAxis),
                    (float)Brutal.Numerics.double3.Dot(colliderZAxis, yAxis),
                    (float)Brutal.Numerics.double3.Dot(colliderZAxis, zAxis),
                    0f,
                    0f,
                    0f,
                    0f,
                    1f)));
            BoundingBox local = default;
            // Bounds of the shape alone, turned into the root frame and placed at the origin, so
            // min and max are offsets from the collider's own position.
            shapes.UpdateBounds(System.Numerics.Vector3.Zero, orientation, collider.Handle, ref local);
            var position = collider.PositionVehicleAsmb;
            // The collider's vehicle-assembly position projected onto the root axes, giving its
            // centre in the same frame as the local bounds.
            var center = new Brutal.Numerics.double3(
                Brutal.Numerics.double3.Dot(position, xAxis),
                Brutal.Numerics.double3.Dot(position, yAxis),
                Brutal.Numerics.double3.Dot(position, zAxis));
            // Example: a centre of (0,10,0) with local bounds from -1 to 1 on each axis gives lo
            // (-1,9,-1) and hi (1,11,1).
            var lo = new Brutal.Numerics.double3(
                center.X + local.Min.X,
                center.Y + local.Min.Y,
                center.Z + local.Min.Z);
            var hi = new Brutal.Numerics.double3(
                center.X + local.Max.X,
                center.Y + local.Max.Y,
                center.Z + local.Max.Z);
            // Summing the six values lets one check catch any NaN or infinity. Such a collider is
            // skipped and does not add to the count.
            if (!double.IsFinite(lo.X + lo.Y + lo.Z + hi.X + hi.Y + hi.Z)) {
                continue;
            }
            min = new Brutal.Numerics.double3(Math.Min(min.X, lo.X), Math.Min(min.Y, lo.Y), Math.Min(min.Z, lo.Z));
            max = new Brutal.Numerics.double3(Math.Max(max.X, hi.X), Math.Max(max.Y, hi.Y), Math.Max(max.Z, hi.Z));
            colliders++;
        }
        var size = max - min;
        // Every axis must have positive size, so a box that stays flat along any axis fails even
        // when colliders were found.
        return colliders > 0
               && size.X > 0
               && size.Y > 0
               && size.Z > 0
               && double.IsFinite(size.X + size.Y + size.Z);
    }
}
