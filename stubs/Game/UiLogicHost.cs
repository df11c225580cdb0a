// Stand-in for the game: namespaces of the game that the console's Ui.Logic files import but use
// nothing from (Brutal.Text, Brutal.ImGui, KSA.Guidance.Types). Each holds one empty anchor type, so
// the import resolves; the game's real contents of these namespaces are not needed by the mod.
namespace Brutal.Text
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }
}

namespace Brutal.ImGui
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }
}

namespace KSA.Guidance.Types
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }
}

// HandFlying imports Brutal.Localization and uses nothing from it.
namespace Brutal.Localization
{
    /// <summary>Anchors the namespace; nothing of it is called.</summary>
    public static class NamespaceAnchor { }
}
