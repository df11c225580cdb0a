// Stand-in for the game: namespaces of the game's physics library that the 6-DoF landing files import
// but use nothing of here, declared so that the imports resolve; the library itself is not needed.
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
}

namespace BepuUtilities
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }
}
