/*
 * Measures a vehicle's collider hull along its body axes about the centre of mass, both as the
 * parts sit now and with every landing-leg animation evaluated at its end. TryMeasure first
 * gathers the deployed local pose of each sub-part a leg animation drives. It then bounds every
 * collider twice: once at its current assembly placement, and once at the placement PoseOf
 * composes down the part hierarchy from those deployed poses. ColliderLowest reports heights along
 * the body z axis. TryMeasure turns them into depths relative to the centre of mass and gathers
 * them into extremes, foot points, footprints and sections.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Guidance.Scvx.SixDof;
using BepuPhysics.Collidables;
using BepuUtilities;
using Brutal.Numerics;
using KSA;
using System.Numerics;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// The vehicle's measured footprint: from the CURRENT part tree the lowest point of every collider,
/// and, for each landing leg, the body pose the animation will put it on when deployed. A leg's
/// animation evaluated at its end gives each sub-part's local pose in the deployed state, so
/// composing those down the hierarchy gives where each collider sits then.
/// </summary>
public static class KsaVehicleHeight
{
    /// <summary>
    /// Measures the craft about its centre of mass along its body axes, as it is now and with
    /// every landing leg deployed. False when there is nothing to measure.
    /// </summary>
    public static bool TryMeasure(Vehicle vehicle, out Result result)
    {
        // Every early false return leaves the result zeroed.
        result = default;
        PartTree tree = vehicle?.Parts;
        if (tree == null)
        {
            return false;
        }

        Span<ColliderModule> colliders = tree.Modules.Get<ColliderModule>();
        if (colliders.Length == 0)
        {
            return false;
        }

        // mz is the axis that all heights and depths are measured along, and mx and my span the
        // body plane that reach is measured in.
        KsaFrameBridge.BodyAxes(vehicle, out double3 mx, out double3 my, out double3 mz);
        float3 comF = vehicle.CenterOfMassAsmbF;
        double3 com = new(comF.X, comF.Y, comF.Z);
        // Every height below is subtracted from this value, so a point below the centre of mass
        // gives a positive depth: with comAlt 3 and a bottom at 0.5, the depth is 2.5.
        double comAlt = double3.Dot(com, mz);

        // Each leg's part poses in its deployed state, evaluated at the end of the animation even
        // when the vehicle was built at the launchpad with them stowed.
        var deployed = new Dictionary<Part, LocalPose>();
        int legs = 0, legsStowed = 0;
        Span<KeyframeAnimationModule> animations = tree.Modules.Get<KeyframeAnimationModule>();
        for (int i = 0; i < animations.Length; i++)
        {
            KeyframeAnimationModule animation = animations[i];
            // Animations that are not legs add no deployed poses, so the parts they move keep
            // their current placement in the deployed measurement.
            if (!KsaLandingLegs.IsLeg(animation))
            {
                continue;
            }
            legs++;
            // Legs are counted whether or not they are deployed, and legsStowed counts those
            // without a deploy command; both counts are only reported, never used in the geometry.
            if (!KsaLandingLegs.DeployCommanded(animation))
            {
                legsStowed++;
            }
            Part partParent = animation.Parent;
            for (int j = 0; j < partParent.SubParts.Length; j++)
            {
                Part sub = partParent.SubParts[j];
                // Only sub-parts that this animation drives receive a deployed pose.
                if (!animation.Shared.PartLookup.TryGetValue(sub.Id, out KeyframeAnimationData.AnimatedPart animated))
                {
                    continue;
                }
                float3 scale = default;
                floatQuat rot = default;
                float3 pos = default;
                // Evaluating at Duration samples the final keyframe state; the matrix is split
                // into scale, rotation and position so PoseOf can rebuild it in its own
                // scale-rotate-translate order.
                float4x4.Decompose(animation.Shared.EvaluateWorldMatrix(animated,
                        animation.Shared.Duration, false),
                    ref scale, ref rot, ref pos);
                // If two leg animations drive the same sub-part, the indexer keeps the pose from
                // the later one.
                deployed[sub] = new LocalPose(double3.Unpack(ref pos, default), doubleQuat.Unpack(ref rot, default), double3.Unpack(ref scale, default));
            }
        }

        // Every part's pose in the assembly, stowed or deployed. Jettisoned parts are roots of
        // their own, so an absent one falls to its placement in the vehicle.
        var pose = new Dictionary<Part, Pose>();
        // UpdateBounds reads the shape data from here for every collider, now and deployed.
        BepuPhysics.Collidables.Shapes shapes = ConstraintSim.ReadOnlyShapes;

        // The infinite starting values let the first finite bound win; they stay infinite only if
        // no collider counts.
        double lowest = double.PositiveInfinity;
        double hullLowest = double.PositiveInfinity;
        double hullTop = double.NegativeInfinity;
        double radius = 0d;
        int count = 0;
        // Every body's radial reach from the centre of mass and its depth below it, deployed.
        var perBody = new List<TouchdownContact.FootPoint>(colliders.Length);
        // Every shape's place in the body plane, its box extent and its depth, deployed.
        var footprints = new List<Footprint>(colliders.Length);
        // Every body's section -- where its bottom and top and lateral reach are -- as it is now
        // and as it will be deployed.
        var sections = new List<HullSection>(2 * colliders.Length);

        Span<ColliderModule> bodies = colliders;
        for (int idxColl = 0; idxColl < bodies.Length; idxColl++)
        {
            ColliderModule module = bodies[idxColl];
            // Colliders without a part or without a live shape handle are skipped and do not add
            // to count.
            if (module?.Parent == null || !module.Handle.Exists)
            {
                continue;
            }

            // The collider as it sits now. `PositionVehicleAsmb` is where its part is NOW.
            double bottom = ColliderLowest(shapes, module, module.PositionVehicleAsmb,
                module.Collider2VehicleAsmb, mx, my, mz,
                out double nowReach, out double halfX, out double halfY, out double highest);
            // The radial offset uses the current position, so RadiusM describes the craft as it is
            // now, not as deployed.
            double3 offset = module.PositionVehicleAsmb - com;
            double offsetX = double3.Dot(offset, mx);
            double offsetY = double3.Dot(offset, my);
            // The parent's pose comes from the recursive cache, with deployed leg poses
            // substituted wherever they exist.
            Pose parentPose = PoseOf(module.Parent, deployed, pose);
            // Where it will be, computed exactly as the game computes it: position and rotation
            // are Transformed by the parent's ROTATION ONLY, then offset by the parent's position
            // -- so an offset vector through the parent's full matrix is wrong whenever the
            // parent rescales during the deployment.
            double3 positionAfter = Double3Ex.Transform(module.PositionPartAsmb, parentPose.Rotation)
                                    + parentPose.Position;
            doubleQuat rotationAfter = QuaternionEx.Concatenate(module.Collider2PartAsmb, parentPose.Rotation);
            double bottomAfter = ColliderLowest(shapes, module, positionAfter, rotationAfter,
                mx, my, mz, out double reachAfter, out double halfXAfter, out double halfYAfter, out double highestAfter);

            // A collider counts only when both its current and its deployed bottoms are finite;
            // otherwise it adds to no extreme, list or count.
            if (double.IsFinite(bottom) && double.IsFinite(bottomAfter))
            {
                lowest = Math.Min(lowest, bottom);
                hullLowest = Math.Min(hullLowest, bottomAfter);
                if (double.IsFinite(highest))
                {
                    hullTop = Math.Max(hullTop, highest);
                }
                // Radius is the planar distance to the collider plus the diagonal of its box: an
                // offset of (3, 4) with a reach of 1 gives 6.
                radius = Math.Max(radius, Math.Sqrt(offsetX * offsetX + offsetY * offsetY) + nowReach);
                // The footprint in body axes for the orientation-aware touchdown estimate: where this
                // body's point sits in the body plane once deployed.
                double3 offsetAfter = positionAfter - com;
                double planeX = double3.Dot(offsetAfter, mx), planeY = double3.Dot(offsetAfter, my);
                // Sections are only recorded where the top is finite, so a body can add a deployed
                // section without a current one.
                if (double.IsFinite(highest))
                {
                    // Its section as it is now: bottom and top relative to the centre of mass, and
                    // the reach of its local box about the body axes.
                    sections.Add(new HullSection(bottom - comAlt, highest - comAlt,
                        FaceReach(offsetX, offsetY, halfX, halfY)));
                }
                if (double.IsFinite(highestAfter))
                {
                    sections.Add(new HullSection(bottomAfter - comAlt, highestAfter - comAlt,
                        FaceReach(planeX, planeY, halfXAfter, halfYAfter)));
                }
                // The foot point's radius is the deployed planar distance plus the box diagonal,
                // and its depth is measured below the centre of mass.
                double planeDistance = Math.Sqrt(planeX * planeX + planeY * planeY);
                perBody.Add(new TouchdownContact.FootPoint(planeDistance + reachAfter,
                    comAlt - bottomAfter));
                footprints.Add(new Footprint(planeX, planeY, halfXAfter, halfYAfter, comAlt - bottomAfter));
                count++;
            }
        }
        // With no measured colliders the result stays default.
        if (count == 0)
        {
            return false;
        }
        // Both depths are comAlt minus a bottom, so they are positive when the lowest point lies
        // below the centre of mass.
        result = new Result(comAlt - hullLowest, comAlt - lowest, count, legs, legsStowed, perBody.ToArray(), footprints.ToArray())
        {
            TopM = double.IsFinite(hullTop) ? hullTop - comAlt : 0d,
            RadiusM = radius,
            Sections = sections.ToArray(),
        };
        // The result is filled in even when this returns false because the deployed depth is not
        // positive.
        return double.IsFinite(result.DeployedM) && result.DeployedM > 0;
    }

    /// <summary>Axis-aligned shapes with yaw have local-axis extents as their convex support along a rotated world face normal.</summary>
    private static double FaceReach(double x, double y, double halfX, double halfY) =>
        Math.Max(Math.Max(Math.Abs(x - halfX), Math.Abs(x + halfX)),
                 Math.Max(Math.Abs(y - halfY), Math.Abs(y + halfY)));

    /// <summary>
    /// A collider's shape, bounded in the vehicle's body axes and carried to the assembly: the
    /// lowest point of its bounding box, the box's half-extents in x and y, the reach of their
    /// diagonal, and the box's highest point.
    /// </summary>
    private static double ColliderLowest(Shapes shapes, ColliderModule c, double3 positionAsmb,
        doubleQuat collider2Asmb, double3 mx, double3 my, double3 mz,
        out double lateralReach, out double halfX, out double halfY, out double highest)
    {
        // The collider's local axes are expressed in assembly coordinates.
        double3 xAxis = Double3Ex.Transform(new double3(1d, 0d, 0d), collider2Asmb);
        double3 yAxis = Double3Ex.Transform(new double3(0d, 1d, 0d), collider2Asmb);
        double3 zAxis = Double3Ex.Transform(new double3(0d, 0d, 1d), collider2Asmb);
        // Each row holds one collider axis projected onto the body axes, which gives the rotation
        // from collider-local space to body axes; the values are narrowed to float because the
        // shape bounds take System.Numerics types.
        var local2World = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            (float)double3.Dot(xAxis, mx), (float)double3.Dot(xAxis, my), (float)double3.Dot(xAxis, mz), 0f,
            (float)double3.Dot(yAxis, mx), (float)double3.Dot(yAxis, my), (float)double3.Dot(yAxis, mz), 0f,
            (float)double3.Dot(zAxis, mx), (float)double3.Dot(zAxis, my), (float)double3.Dot(zAxis, mz), 0f,
            0f, 0f, 0f, 1f)));
        BoundingBox local = default;
        // The bounds are taken at the origin, so the box is relative to the collider's own
        // position, in body axes.
        shapes.UpdateBounds(Vector3.Zero, local2World, c.Handle, ref local);
        // Half-extents take the larger side so an off-centre box is bounded symmetrically: with
        // Min.X -1 and Max.X 3, halfX is 3.
        halfX = Math.Max(Math.Abs(local.Min.X), Math.Abs(local.Max.X));
        halfY = Math.Max(Math.Abs(local.Min.Y), Math.Abs(local.Max.Y));
        lateralReach = Math.Sqrt(halfX * halfX + halfY * halfY);
        // The highest point of the collider's bound.
        highest = double3.Dot(positionAsmb, mz) + local.Max.Z;
        // The lowest point is the position's height along mz plus the box's minimum z.
        return double3.Dot(positionAsmb, mz) + local.Min.Z;
    }

    private static Pose PoseOf(Part part, Dictionary<Part, LocalPose> deployed, Dictionary<Part, Pose> cache)
    {
        // Each part is composed once per TryMeasure call; ancestors are resolved recursively and
        // cached before their children.
        if (cache.TryGetValue(part, out Pose pose))
        {
            return pose;
        }
        // Root parts always use their current vehicle placement, so deployed poses only ever move
        // sub-parts.
        if (!part.IsSubPart)
        {
            // Not parented: this part is where the game keeps it -- in the vehicle, or loose.
            pose = new Pose(part.PositionVehicleAsmb, part.Asmb2VehicleAsmb, part.MatrixAsmb2VehicleAsmb);
        }
        else
        {
            Pose parent = PoseOf(part.PartParent, deployed, cache);
            double3 position, scale;
            doubleQuat rotation;
            // A deployed pose replaces the part's placement relative to its parent.
            if (deployed.TryGetValue(part, out LocalPose local))
            {
                position = local.Position;
                rotation = local.Rotation;
                scale = local.Scale;
            }
            else
            {
                position = part.PositionParentAsmb;
                rotation = part.Asmb2ParentAsmb;
                scale = part.Scale;
            }
            // Row-vector order: scale first, then rotate, then translate, composed with the
            // parent's matrix on the right.
            double4x4 matrix = double4x4.CreateScale(scale) * double4x4.CreateFromQuaternion(rotation)
                                                            * double4x4.CreateTranslation(position);
            // Here the position goes through the parent's full matrix, including its scale, while
            // rotations are concatenated separately.
            pose = new Pose(Double3Ex.Transform(position, parent.Matrix),
                doubleQuat.Concatenate(rotation, parent.Rotation), matrix * parent.Matrix);
        }
        cache[part] = pose;
        return pose;
    }

    /// <summary>One shape: where it sits in the body plane, its half-extents there, and its depth below the centre of mass.</summary>
    public readonly record struct Footprint(double X, double Y, double HalfX, double HalfY, double DepthM);

    /// <param name="footPoints">Per body, its radial distance from the centre of mass and its depth there.</param>
    /// <param name="footprints">Per shape: where it sits, its half-extents, and its depth.</param>
    public readonly struct Result(double deployedM, double currentM, int colliders, int deployables,
        int stowed, TouchdownContact.FootPoint[] footPoints, Footprint[] footprints)
    {
        public readonly TouchdownContact.FootPoint[] FootPoints = footPoints;
        public readonly Footprint[] Footprints = footprints;
        /// <summary>Metres the craft's lowest point lies below its centre of mass once the legs are down.</summary>
        public readonly double DeployedM = deployedM;
        /// <summary>The same at the moment it was measured -- legs up or down as found.</summary>
        public readonly double CurrentM = currentM;
        /// <summary>
        /// Colliders whose current and deployed bottoms were both finite.
        /// </summary>
        public readonly int Colliders = colliders;
        /// <summary>
        /// Landing-leg animations found.
        /// </summary>
        public readonly int Deployables = deployables;
        /// <summary>
        /// Legs without a deploy command at the time of measurement.
        /// </summary>
        public readonly int Stowed = stowed;
        /// <summary>
        /// How far the craft's COLLIDER HULL reaches above its centre of mass, metres. Collider
        /// shapes are the game's collision boundaries: the whole craft's, NOT the visible parts'.
        /// </summary>
        public double TopM { get; init; }
        /// <summary>The collider hull's radius about the centre of mass -- the collider, not the visible vehicle.</summary>
        public double RadiusM { get; init; }
        /// <summary>
        /// Every body's section -- where its bottom, top and lateral reach are relative to
        /// the centre of mass: bodies, not the whole-craft radius above.
        /// </summary>
        public HullSection[] Sections { get; init; }
    }

    /// <summary>A part's pose in the assembly: position, rotation, and the world-from-local matrix.</summary>
    private readonly struct Pose(double3 position, doubleQuat rotation, double4x4 matrix)
    {
        public readonly double3 Position = position;
        public readonly doubleQuat Rotation = rotation;
        /// <summary>
        /// Unlike Rotation, this matrix carries scale.
        /// </summary>
        public readonly double4x4 Matrix = matrix;
    }

    /// <summary>A part's pose in the state it is deploying toward.</summary>
    private readonly struct LocalPose(double3 position, doubleQuat rotation, double3 scale)
    {
        public readonly double3 Position = position;
        public readonly doubleQuat Rotation = rotation;
        /// <summary>
        /// Scale decomposed from the animation's final matrix.
        /// </summary>
        public readonly double3 Scale = scale;
    }
}
