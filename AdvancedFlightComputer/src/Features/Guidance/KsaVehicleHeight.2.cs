/*
 * Measures how far a vehicle's lowest collider point lies below its center of mass along the body
 * vertical axis, both as currently posed and with every deployable animation at its end time.
 * TryMeasure first records end-of-animation local poses for animated subparts. It then takes each
 * collider's lowest point twice: once from its current placement and once from a placement rebuilt
 * through the memoized, recursive PoseOf.
 */
using System;
using System.Collections.Generic;
using BepuUtilities;
using Brutal.Numerics;
using KSA;
namespace AdvancedFlightComputer.Features.Guidance;

public static class KsaVehicleHeight
{
	public readonly struct Result
	{
		public readonly double DeployedM;

		public readonly double CurrentM;

		public readonly int Colliders;

		public readonly int Deployables;

		public readonly int Stowed;

		public Result(double deployedM, double currentM, int colliders, int deployables, int stowed)
		{
			DeployedM = deployedM;
			CurrentM = currentM;
			Colliders = colliders;
			Deployables = deployables;
			Stowed = stowed;
		}
	}

	private readonly struct Pose
	{
		public readonly double3 Position;

		public readonly doubleQuat Rotation;

		public readonly double4x4 Matrix;

		public Pose(double3 position, doubleQuat rotation, double4x4 matrix)
		{
			Position = position;
			Rotation = rotation;
			Matrix = matrix;
		}
	}

	private readonly struct LocalPose
	{
		public readonly double3 Position;

		public readonly doubleQuat Rotation;

		public readonly double3 Scale;

		public LocalPose(double3 position, doubleQuat rotation, double3 scale)
		{
			Position = position;
			Rotation = rotation;
			Scale = scale;
		}
	}

	/// <summary>
	/// Returns false with a default result when there are no parts, no collider modules or no
	/// usable colliders. Otherwise it fills result and returns true only for a finite, positive
	/// deployed height, so a filled result can still come back with false.
	/// </summary>
	public static bool TryMeasure(Vehicle vehicle, out Result result)
	{
		result = default(Result);
		PartTree parts = vehicle?.Parts;
		if (parts == null)
		{
			return false;
		}
		Span<ColliderModule> colliderModules = parts.Modules.Get<ColliderModule>();
		if (colliderModules.Length == 0)
		{
			return false;
		}
		KsaFrameBridge.BodyAxes(vehicle, out var x, out var y, out var z);
		float3 centerOfMassAsmbF = vehicle.CenterOfMassAsmbF;
		// Heights are dot products with the body z axis. For example, comHeight 3.0 and a lowest
		// point at -1.5 give a height of 4.5.
		double comHeight = double3.Dot(new double3((double)centerOfMassAsmbF.X, (double)centerOfMassAsmbF.Y, (double)centerOfMassAsmbF.Z), z);
		Dictionary<Part, LocalPose> deployed = new Dictionary<Part, LocalPose>();
		int deployables = 0;
		int stowed = 0;
		foreach (KeyframeAnimationModule animation in parts.Modules.Get<KeyframeAnimationModule>())
		{
			// Only animations that show deploy/retract, have no Extension and have a positive
			// duration count as deployables.
			if (animation.ShowDeployRetract && animation.Extension == null && animation.Shared != null && !(animation.Shared.Duration <= 0f))
			{
				deployables++;
				// A goal time short of the full duration means the animation is not headed to full
				// extension.
				if (animation.TimeGoal < animation.Shared.Duration)
				{
					stowed++;
				}
				ReadOnlySpan<Part> subParts = ((ModuleBase)animation).Parent.SubParts;
				foreach (Part part in subParts)
				{
					// Only subparts this animation tracks get a deployed pose; PoseOf gives every
					// other part its stored pose.
					if (animation.Shared.PartLookup.TryGetValue(part.Id, out var animatedPart))
					{
						float4x4.Decompose(animation.Shared.EvaluateWorldMatrix(animatedPart, (double)animation.Shared.Duration, false), out var translation, out var rotation, out var scale);
						deployed[part] = new LocalPose(double3.Unpack(translation), doubleQuat.Unpack(rotation), double3.Unpack(scale));
					}
				}
			}
		}
		// Shared by all colliders in this call, so each part chain is resolved once.
		Dictionary<Part, Pose> cache = new Dictionary<Part, Pose>();
		BepuPhysics.Collidables.Shapes readOnlyShapes = ConstraintSim.ReadOnlyShapes;
		double currentLowest = double.PositiveInfinity;
		double deployedLowest = double.PositiveInfinity;
		int colliders = 0;
		foreach (ColliderModule collider in colliderModules)
		{
			if (((ModuleBase)collider)?.Parent != null && collider.Handle.Exists)
			{
				double currentLow = ColliderLowest(readOnlyShapes, collider, collider.PositionVehicleAsmb, collider.Collider2VehicleAsmb, x, y, z);
				Pose pose = PoseOf(((ModuleBase)collider).Parent, deployed, cache);
				double3 positionAsmb = KSA.Double3Ex.Transform(collider.PositionPartAsmb, pose.Rotation) + pose.Position;
				doubleQuat collider2Asmb = KSA.QuaternionEx.Concatenate(collider.Collider2PartAsmb, pose.Rotation);
				double deployedLow = ColliderLowest(readOnlyShapes, collider, positionAsmb, collider2Asmb, x, y, z);
				// A collider counts only when both heights are finite; otherwise it affects
				// neither minimum nor the count.
				if (double.IsFinite(currentLow) && double.IsFinite(deployedLow))
				{
					currentLowest = Math.Min(currentLowest, currentLow);
					deployedLowest = Math.Min(deployedLowest, deployedLow);
					colliders++;
				}
			}
		}
		if (colliders == 0)
		{
			return false;
		}
		result = new Result(comHeight - deployedLowest, comHeight - currentLowest, colliders, deployables, stowed);
		return double.IsFinite(result.DeployedM) && result.DeployedM > 0.0;
	}

	/// <summary>
	/// Returns the height along mz of the collider's lowest point, given its center and orientation
	/// in vehicle assembly space.
	/// </summary>
	private static double ColliderLowest(BepuPhysics.Collidables.Shapes shapes, ColliderModule c, double3 positionAsmb, doubleQuat collider2Asmb, double3 mx, double3 my, double3 mz)
	{
		double3 axisX = KSA.Double3Ex.Transform(new double3(1.0, 0.0, 0.0), collider2Asmb);
		double3 axisY = KSA.Double3Ex.Transform(new double3(0.0, 1.0, 0.0), collider2Asmb);
		double3 axisZ = KSA.Double3Ex.Transform(new double3(0.0, 0.0, 1.0), collider2Asmb);
		// Each row is one collider axis expressed in the body axes, which turns the orientation
		// into the body frame before narrowing to float.
		System.Numerics.Matrix4x4 matrix = new System.Numerics.Matrix4x4((float)double3.Dot(axisX, mx), (float)double3.Dot(axisX, my), (float)double3.Dot(axisX, mz), 0f, (float)double3.Dot(axisY, mx), (float)double3.Dot(axisY, my), (float)double3.Dot(axisY, mz), 0f, (float)double3.Dot(axisZ, mx), (float)double3.Dot(axisZ, my), (float)double3.Dot(axisZ, mz), 0f, 0f, 0f, 0f, 1f);
		System.Numerics.Quaternion orientation = System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.CreateFromRotationMatrix(matrix));
		BoundingBox bounds = default(BoundingBox);
		// Bounds are taken at the origin, so Min.Z is the lowest extent along body z relative to
		// the collider center.
		shapes.UpdateBounds(System.Numerics.Vector3.Zero, orientation, c.Handle, ref bounds);
		// For example, a center at -1.0 with Min.Z -0.5 gives -1.5.
		return double3.Dot(positionAsmb, mz) + bounds.Min.Z;
	}

	/// <summary>
	/// Root parts use their vehicle-assembly pose directly, while subparts compose a local
	/// transform onto their parent's pose.
	/// </summary>
	private static Pose PoseOf(Part part, Dictionary<Part, LocalPose> deployed, Dictionary<Part, Pose> cache)
	{
		if (cache.TryGetValue(part, out var cached))
		{
			return cached;
		}
		Pose pose;
		if (!part.IsSubPart)
		{
			pose = new Pose(part.PositionVehicleAsmb, part.Asmb2VehicleAsmb, part.MatrixAsmb2VehicleAsmb);
		}
		else
		{
			Pose parentPose = PoseOf(part.PartParent, deployed, cache);
			if (deployed.TryGetValue(part, out var local))
			{
				// The product applies scale, then rotation, then translation, and multiplying by
				// the parent matrix on the right applies the local transform first.
				double4x4 localMatrix = double4x4.CreateScale(local.Scale) * double4x4.CreateFromQuaternion(local.Rotation) * double4x4.CreateTranslation(local.Position);
				pose = new Pose(KSA.Double3Ex.Transform(local.Position, parentPose.Matrix), doubleQuat.Concatenate(local.Rotation, parentPose.Rotation), localMatrix * parentPose.Matrix);
			}
			else
			{
				double4x4 localMatrix = double4x4.CreateScale(part.Scale) * double4x4.CreateFromQuaternion(part.Asmb2ParentAsmb) * double4x4.CreateTranslation(part.PositionParentAsmb);
				pose = new Pose(KSA.Double3Ex.Transform(part.PositionParentAsmb, parentPose.Matrix), doubleQuat.Concatenate(part.Asmb2ParentAsmb, parentPose.Rotation), localMatrix * parentPose.Matrix);
			}
		}
		// Caching lets sibling subparts and later colliders reuse this pose.
		cache[part] = pose;
		return pose;
	}
}
