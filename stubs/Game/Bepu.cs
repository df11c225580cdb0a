// Stand-in for the game: namespaces of the game's physics library that the 6-DoF landing files import,
// declared so that the imports resolve, and the little of it the vehicle-height measure reads: the
// shape store with box shapes and their rotated bounds.
namespace BepuPhysics
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }
}

namespace BepuPhysics.CollisionDetection
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }
}

namespace BepuPhysics.Collidables
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }

    // land (deorbit2): KsaVehicleHeight bounds the craft's colliders through the shape store.
    /// <summary>Names one shape in the store: its index; a default index names none.</summary>
    public readonly record struct TypedIndex(int Index)
    {
        /// <summary>Whether the index names a shape (the store numbers them from 1).</summary>
        public bool Exists => Index > 0;
    }

    /// <summary>A box by its half-extents along its own axes (m).</summary>
    public readonly record struct Box(float HalfWidth, float HalfHeight, float HalfLength);

    /// <summary>The store of collision shapes: the stand-in's shapes are boxes.</summary>
    public sealed class Shapes
    {
        private readonly List<Box> _boxes = new();

        /// <summary>Keeps <paramref name="box"/> and names it.</summary>
        public TypedIndex Add(in Box box)
        {
            _boxes.Add(box);
            return new TypedIndex(_boxes.Count);
        }

        /// <summary>
        /// The axis-aligned bounds of the shape turned by <paramref name="orientation"/> and placed at
        /// <paramref name="position"/>: each half-extent is the sum of the box's half-extents along the
        /// turned axes' components.
        /// </summary>
        public void UpdateBounds(System.Numerics.Vector3 position, System.Numerics.Quaternion orientation, TypedIndex shapeIndex,
            ref BepuUtilities.BoundingBox bounds)
        {
            Box box = _boxes[shapeIndex.Index - 1];
            var m = System.Numerics.Matrix4x4.CreateFromQuaternion(orientation);
            var half = new System.Numerics.Vector3(
                Math.Abs(m.M11) * box.HalfWidth + Math.Abs(m.M21) * box.HalfHeight + Math.Abs(m.M31) * box.HalfLength,
                Math.Abs(m.M12) * box.HalfWidth + Math.Abs(m.M22) * box.HalfHeight + Math.Abs(m.M32) * box.HalfLength,
                Math.Abs(m.M13) * box.HalfWidth + Math.Abs(m.M23) * box.HalfHeight + Math.Abs(m.M33) * box.HalfLength);
            bounds.Min = position - half;
            bounds.Max = position + half;
        }
    }
}

namespace BepuUtilities
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }

    // land (deorbit2): KsaVehicleHeight reads a collider's bounds.
    /// <summary>An axis-aligned box by its lowest and highest corners.</summary>
    public struct BoundingBox
    {
        public System.Numerics.Vector3 Min, Max;
    }
}
