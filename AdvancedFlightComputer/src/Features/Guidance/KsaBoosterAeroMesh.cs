/*
 * Turns a selected set of booster parts into a game aero mesh held by a standalone part tree,
 * along with a geometry hash that changes when the included colliders change. TryGather walks the
 * root's subtree and moves every collider of the selected full parts into a frame that cancels the
 * root's attachment rotation. It feeds the accepted shapes to the aero shape builder and folds
 * part ids, collider counts and poses into an FNV-1a style hash. TryBuildHolder then runs the
 * game's aerodynamics builder on that source and moves the result into a new PartTree that the
 * caller owns and must dispose.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;

using BepuUtilities.Memory;

namespace AdvancedFlightComputer.Features.Guidance;

internal static class KsaBoosterAeroMesh {
    /// <summary>
    /// Runs TryGather and then TryBuildHolder, and stops at the first one that fails. On failure
    /// holder stays null and error holds that step's message. The geometry hash is still reported
    /// if gathering succeeded but the build failed.
    /// </summary>
    internal static bool TryBuild(KSA.Part root,
                                  IReadOnlySet<KSA.Part> parts,
                                  [NotNullWhen(true)] out KSA.PartTree? holder,
                                  out ulong geometryHash,
                                  out string error) {
        holder = null;
        return TryGather(root, parts, out KSA.Aero.AeroMeshSource? source, out geometryHash, out error)
               && TryBuildHolder(source, out holder, out error);
    }

    /// <summary>
    /// Succeeds only if every part in the set is reached from root by the children iterator and is
    /// a full part, and at least one collider is accepted by the shape builder. Any exception
    /// becomes an error message rather than escaping to the caller.
    /// </summary>
    internal static bool TryGather(KSA.Part root,
                                   IReadOnlySet<KSA.Part> parts,
                                   [NotNullWhen(true)] out KSA.Aero.AeroMeshSource? source,
                                   out ulong geometryHash,
                                   out string error) {
        source = null;
        geometryHash = 0;
        error = "";
        // Root must be a full part inside the set, because its position and attachment rotation
        // define the frame that every collider is placed in.
        if (root.IsSubPart || !parts.Contains(root)) {
            error = "the booster selection needs a full root part";
            return false;
        }
        try {
            var shapes = new KSA.Aero.AeroShapeSetBuilder();
            // The index of an id in this list is the partId passed with each shape, so ids must be
            // appended in the same order the parts are visited.
            List<string> ids = new(parts.Count);
            var origin = root.PositionParentAsmb;
            var stackToBooster = KSA.QuaternionEx.Inverse(root.Asmb2ParentAsmb);
            // FNV-1a 64-bit offset basis, seeded with the root instance and the selection size, so
            // the same colliders under a different root or selection hash differently.
            var runningHash = Mix(Mix(14695981039346656037, root.InstanceId), (uint)parts.Count);
            var iter = new KSA.PartTreeChildrenIterator(root);
            // Visits root first, then its descendants. Subparts and parts outside the set are
            // skipped here and are not added to ids.
            for (var part = root; part != null; part = iter.GetNextNode()) {
                if (part.IsSubPart || !parts.Contains(part)) {
                    continue;
                }
                var partId = ids.Count;
                ids.Add(part.Template!.Id);
                var colliders = part.SubtreeModules.Get<KSA.ColliderModule>();
                // The collider count is hashed before shapes are filtered, so a change in
                // colliders the builder rejects still changes the hash.
                runningHash = Mix(Mix(runningHash, part.InstanceId), (uint)colliders.Length);
                foreach (var collider in colliders) {
                    var template = collider.ShapeTemplate;
                    var scale = (float)collider.Scale;
                    GetColliderPose(collider, origin, stackToBooster, out var rotation, out var position);
                    // A single bad pose fails the whole gather rather than dropping one collider.
                    // A negative, zero or NaN scale fails the first test.
                    if (!(scale > 0f)
                        || !float.IsFinite(scale)
                        || !float.IsFinite(rotation.LengthSquared())
                        || !float.IsFinite(position.LengthSquared())) {
                        error = "the booster has an invalid collider pose or scale";
                        return false;
                    }
                    // Shapes the builder does not accept are skipped without error, and their pose
                    // is left out of the hash.
                    if (!shapes.TryAdd(template, scale, rotation, position, partId)) {
                        continue;
                    }
                    // RuntimeHelpers.GetHashCode gives the template object's identity hash, so two
                    // equal but distinct template objects hash differently.
                    runningHash = Mix(runningHash, (uint)RuntimeHelpers.GetHashCode(template));
                    runningHash = MixFloat(runningHash, scale);
                    runningHash = MixFloat(runningHash, rotation.X);
                    runningHash = MixFloat(runningHash, rotation.Y);
                    runningHash = MixFloat(runningHash, rotation.Z);
                    runningHash = MixFloat(runningHash, rotation.W);
                    runningHash = MixFloat(runningHash, position.X);
                    runningHash = MixFloat(runningHash, position.Y);
                    runningHash = MixFloat(runningHash, position.Z);
                }
            }
            var set = shapes.Build();
            // A count mismatch means some selected parts were never reached from root as full
            // parts. That case is reported ahead of an empty shape set.
            if (ids.Count != parts.Count || set.Count == 0) {
                error = ids.Count != parts.Count
                            ? "the booster selection contains parts outside its full-part subtree"
                            : "the booster has no supported aero colliders";
                return false;
            }
            // Zero is mapped to 1, so a successful gather never reports the zero that geometryHash
            // holds on failure.
            var hash = runningHash == 0 ? 1UL : runningHash;
            source = new KSA.Aero.AeroMeshSource(set, [.. ids], hash, (BufferPool?)null);
            geometryHash = hash;
            return true;
        } catch (Exception ex) {
            error = "could not gather the booster aero mesh (" + ex.Message + ")";
            return false;
        }
    }

    /// <summary>
    /// Ownership of the new PartTree passes to the caller only on success; on every failure path it
    /// is disposed here.
    /// </summary>
    internal static bool TryBuildHolder(KSA.Aero.AeroMeshSource source,
                                        [NotNullWhen(true)] out KSA.PartTree? holder,
                                        out string error) {
        holder = null;
        error = "";
        // Kept outside the try so that finally can dispose a half-built tree after an early return
        // or an exception.
        KSA.PartTree? partial = null;
        try {
            using var builder = new KSA.Aero.AerodynamicsBuilder();
            partial = new KSA.PartTree();
            builder.Start(source, null, null, null);
            if (!builder.TryTakeFinished(out var aero)) {
                error = "the game could not build the aero mesh";
                return false;
            }
            // The aero result is handed to the tree before the face check, so an empty mesh is
            // released together with the tree in finally.
            partial.ExchangeAerodynamics(aero);
            if (aero.Mesh.Surface.FaceCount == 0) {
                error = "the aero mesh has no faces";
                return false;
            }
            holder = partial;
            // Clearing partial hands ownership to holder, so finally no longer disposes the tree
            // being returned.
            partial = null;
            return true;
        } catch (Exception ex) {
            error = "could not build the aero mesh (" + ex.Message + ")";
            return false;
        } finally {
            partial?.Dispose();
        }
    }

    // This mirrors AerodynamicsBuilder's collider-local to vehicle-asmb construction, then removes
    // the root's vehicle pose. KSA's local rotations are orthonormal; normalize defensively so the
    // aero shape builder's quaternion precondition cannot be broken by root-frame floating error.
    private static void GetColliderPose(KSA.ColliderModule collider,
                                        Brutal.Numerics.double3 origin,
                                        Brutal.Numerics.doubleQuat stackToBooster,
                                        out Quaternion rotation,
                                        out Vector3 position) {
        // The rows of the part's assembly-to-vehicle matrix are its axes, and M41 to M43 are its
        // translation. The axes are read here in the vehicle-assembly frame before the root's
        // rotation is removed.
        var matrix = collider.Parent!.ComputeMatrixAsmb2VehicleAsmb();
        var vehicleXAxisGame = new Brutal.Numerics.double3(matrix.M11, matrix.M12, matrix.M13);
        var vehicleYAxisGame = new Brutal.Numerics.double3(matrix.M21, matrix.M22, matrix.M23);
        var vehicleZAxisGame = new Brutal.Numerics.double3(matrix.M31, matrix.M32, matrix.M33);
        var vehicleXAxis = Vector3.Normalize(
            KSA.Double3Ex.Transform(vehicleXAxisGame, stackToBooster).ToBepu());
        var vehicleYAxis = Vector3.Normalize(
            KSA.Double3Ex.Transform(vehicleYAxisGame, stackToBooster).ToBepu());
        var vehicleZAxis = Vector3.Normalize(
            KSA.Double3Ex.Transform(vehicleZAxisGame, stackToBooster).ToBepu());
        // The three rotated, normalized axes form the rows of a rotation matrix. The quaternion is
        // normalized again because float rounding can leave the axes slightly non-orthogonal.
        var vehicleRotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            vehicleXAxis.X, vehicleXAxis.Y, vehicleXAxis.Z, 0f,
            vehicleYAxis.X, vehicleYAxis.Y, vehicleYAxis.Z, 0f,
            vehicleZAxis.X, vehicleZAxis.Y, vehicleZAxis.Z, 0f,
            0f, 0f, 0f, 1f)));
        var vehiclePosition = new Brutal.Numerics.double3(matrix.M41, matrix.M42, matrix.M43);
        // Quaternion.Concatenate(a, b) applies a first, so the collider's own rotation within its
        // part is applied before the part's rotation into the booster frame.
        rotation = Quaternion.Concatenate(collider.Collider2PartAsmb.ToBepu(), vehicleRotation);
        // The part position is rotated about the root's position, not about the vehicle origin.
        // With origin (0,5,0), part at (0,7,0) and stackToBooster a half turn about X, the offset
        // (0,2,0) becomes (0,-2,0) and the result is (0,3,0). The collider's own offset is then
        // added, turned by the part's rotation.
        position = (origin + KSA.Double3Ex.Transform(vehiclePosition - origin, stackToBooster))
                       .ToBepu()
                   + Vector3.Transform(collider.PositionPartAsmb.ToBepu(), vehicleRotation);
    }

    /// <summary>
    /// One FNV-1a step over a whole 32-bit word: XOR the value in, then multiply by the 64-bit FNV
    /// prime.
    /// </summary>
    private static ulong Mix(ulong hash, uint value) => (hash ^ value) * 1099511628211UL;

    /// <summary>
    /// Hashes the raw float bits, so 0f and -0f, or NaNs with different payloads, hash differently.
    /// </summary>
    private static ulong MixFloat(ulong hash, float value) => Mix(hash, BitConverter.SingleToUInt32Bits(value));
}
