/*
 * Keeps the player's named engine groups and ties them to live engines through address strings
 * built from the part tree. PartAddress and AddressStep build a path down from the root, and
 * EngineAddress adds the sub-part and module fields. Controllers maps every engine on the vehicle
 * to its address, Resolve turns a group into controllers through that map, and Activate switches
 * the engines. Rebase uses a map built before a split to rewrite every address against the tree
 * that remains. Every address begins with the root's template id, so a map only matches addresses
 * that were built against the same root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSA;
using Brutal.Numerics;
using StarMap.API;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// A named set of engine addresses. Engines are part addresses (see PartAddress), never indices or
/// template ids, so neither a reorder of the tree nor two look-alike engines can pick the wrong ones.
/// </summary>
internal sealed record LandingEngineGroup(string Name, string[] Engines);

/// <summary>
/// One deliberate engine change: the engines it concerns and, when set, the active state for a single engine.
/// </summary>
internal sealed record ManualEngineChange(string[] Engines, bool? EnableSingle);

/// <summary>
/// The player's engine groups and the name of the selected one (empty when none is selected).
/// </summary>
internal sealed record LandingEngineGroups(LandingEngineGroup[] Groups, string Selected)
{
    /// <summary>The sub-part field of an address for an engine that is not on a sub-part.</summary>
    internal const string CraftScope = "";

    /// <summary>A group name's UTF-8 length limit.</summary>
    internal const int NameLimit = 64;

    internal static readonly LandingEngineGroups Empty = new([], CraftScope);

    /// <summary>The selected group, or <c>null</c> if no group carries the selected name.</summary>
    internal LandingEngineGroup Chosen => Array.Find(Groups, group => group.Name == Selected);

    /// <summary>
    /// Whether the set as a whole holds together: every group has a unique, non-blank, bounded name without
    /// control characters and a non-empty list of distinct, non-blank engine addresses, and the selection is
    /// either empty or names an existing group.
    /// </summary>
    internal bool IsValid()
    {
        // Null arrays can come from deserialised data, so they fail the check instead of throwing
        // later.
        if (Groups == null || Selected == null) return false;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (LandingEngineGroup group in Groups)
        {
            // Any single broken group fails the whole set; a repeated name fails because names.Add
            // returns false for it.
            if (group == null || string.IsNullOrWhiteSpace(group.Name) || !names.Add(group.Name)
                || System.Text.Encoding.UTF8.GetByteCount(group.Name) > NameLimit || group.Name.Any(char.IsControl)
                || group.Engines == null || group.Engines.Length == 0 || group.Engines.Any(string.IsNullOrWhiteSpace)
                || group.Engines.Distinct(StringComparer.Ordinal).Count() != group.Engines.Length) return false;
        }
        // The selection is checked only after the loop, so names holds every group's name by then.
        return Selected.Length == 0 || names.Contains(Selected);
    }

    /// <summary>
    /// A part's address from the root: the root's escaped template id, then one step per part down to this
    /// one, joined by '/'. Returns <c>null</c> if the part is not on the root's tree.
    /// </summary>
    internal static string PartAddress(Part part, Part root)
    {
        var up = new Stack<string>();                     // outermost first so children come after their parents
        // Walks up through TreeParent from the part, so each pushed step lies nearer the root than
        // the one before it.
        for (Part node = part; node != null; node = node.TreeParent)
        {
            // The root itself takes no AddressStep, so passing the root as the part gives only its
            // escaped template id.
            if (node == root)
            {
                // Example: root R, child A and engine part E push E's step, then A's, then R, and
                // the join yields "R/A@…/E@…".
                up.Push(Uri.EscapeDataString(root.Template.Id));
                return string.Join("/", up);
            }
            up.Push(AddressStep(node));
        }
        return null;                                      // not on that tree
    }

    /// <summary>
    /// One part's step within its parent: the escaped template id, then either "@parent connector:own connector"
    /// when a connector links it to its tree parent, or "@x:y:z" of its position relative to the parent,
    /// rounded to millimetres.
    /// </summary>
    private static string AddressStep(Part part)
    {
        // Escaping keeps '/', '|', '@' and ':' out of the id, so these characters can only appear
        // as separators.
        string name = Uri.EscapeDataString(part.Template.Id);
        // Prefers a connector link to the tree parent, so the step does not depend on where the
        // part sits exactly.
        foreach (Part.Connector own in part.Connectors)
        {
            if (own.Connection is { } connection
                && connection.OtherConnector(own) is Part.Connector neighbour
                && neighbour.Parent == part.TreeParent)
            {
                return $"{name}@{Uri.EscapeDataString(neighbour.Id)}:{Uri.EscapeDataString(own.Id)}";
            }
        }
        // Used only when no connector joins the part to its tree parent.
        double3 position = part.PositionParentAsmb;
        // Example: a position of 0.1234 m on X becomes 123. The invariant format keeps the
        // separator and the minus sign independent of the player's culture.
        return FormattableString.Invariant($"{name}@{Math.Round(1000 * position.X)}:{Math.Round(1000 * position.Y)}:{Math.Round(1000 * position.Z)}");
    }

    /// <summary>
    /// One engine as "part|subpart|engine": the address of its full part, the escaped sub-part id (empty when
    /// not on a sub-part) and its escaped module template id; null if the part is not on the root's tree.
    /// </summary>
    internal static string EngineAddress(EngineController engine, Part root)
    {
        Part part = engine.Parent;
        // Engines on a sub-part are addressed through the full part that holds it, and the
        // sub-part's own id goes in the middle field.
        string anchor = PartAddress(part.FullPart, root);
        if (anchor == null) return null;
        // Every module on a part that is not a sub-part has the same middle field here, so two
        // engines with the same template id on one such part get the same key.
        string sub = part.IsSubPart ? Uri.EscapeDataString(part.Id) : CraftScope;
        return $"{anchor}|{sub}|{Uri.EscapeDataString(engine.TemplateId)}";
    }

    /// <summary>The craft's engines by address, an address shared by several engines mapping to null; <paramref name="allowed"/> (when not null) keeps only these parts.</summary>
    internal static Dictionary<string, EngineController> Controllers(Vehicle vehicle, Part root, HashSet<Part> allowed = null)
    {
        // Ordinal comparison matches the ordinal checks in IsValid.
        var byKey = new Dictionary<string, EngineController>(StringComparer.Ordinal);
        foreach (EngineController engine in vehicle.Parts.Modules.Get<EngineController>())
        {
            // Filters on the full part, so a sub-part's engines count when their full part is
            // allowed.
            if (allowed != null && !allowed.Contains(engine.Parent.FullPart)) continue;
            string key = EngineAddress(engine, root);
            if (key != null && !byKey.TryAdd(key, engine)) byKey[key] = null;      // a collision is no match
        }
        return byKey;
    }

    /// <summary>Resolves the <paramref name="group"/>'s engine addresses against the craft's engines; returns false if any address is missing or ambiguous. The resolved engines keep the group's order.</summary>
    internal static bool Resolve(LandingEngineGroup group, Dictionary<string, EngineController> candidates, out EngineController[] engines)
    {
        // Gives the out parameter a value on every early return.
        engines = [];
        var resolved = new List<EngineController>(group.Engines.Length);
        foreach (string key in group.Engines)
        {
            // A null entry marks an address shared by several engines, so an ambiguous address
            // fails the same way as a missing one.
            if (!candidates.TryGetValue(key, out EngineController engine) || engine == null) return false;
            resolved.Add(engine);
        }
        engines = resolved.ToArray();
        // Also rejects a group with no engines.
        return engines.Length > 0;
    }

    /// <summary>With <paramref name="enableSingle"/> set, sets only the first engine's active state to it; otherwise the listed engines on, the rest off.</summary>
    internal static void Activate(Vehicle vehicle, EngineController[] engines, bool? enableSingle = null)
    {
        // The single-engine path needs at least one engine and ignores every engine after the
        // first.
        if (enableSingle != null)
        {
            engines[0].SetIsActive(vehicle, enableSingle.Value);
            return;
        }
        // Walks every engine on the vehicle rather than only the listed ones, so engines outside
        // the group are switched off.
        foreach (EngineController engine in vehicle.Parts.Modules.Get<EngineController>())
        {
            bool active = Array.IndexOf(engines, engine) >= 0;
            // Calls SetIsActive only when the state has to change.
            if (active != engine.IsActive) engine.SetIsActive(vehicle, active);
        }
    }

    /// <summary>
    /// Every address re-rooted against <paramref name="newTree"/> after a split: an engine still on that tree
    /// gets its new address, any other becomes "missing|" followed by its old address.
    /// </summary>
    internal LandingEngineGroups Rebase(Dictionary<string, EngineController> beforeSplit, PartTree newTree) => this with
    {
        Groups = [.. Groups.Select(group => group with
        {
            Engines = [.. group.Engines.Select(key =>
            {
                // The lookup must use the map from before the split, because the old addresses
                // were built against the old root.
                if (!beforeSplit.TryGetValue(key, out EngineController engine) || engine == null) return $"missing|{key}";
                // Picks the first module on the same part with the same template id that has an
                // address under the new root.
                if (engine.Parent.Tree == newTree)
                    foreach (EngineController candidate in engine.Parent.Modules.Get<EngineController>())
                        if (candidate.TemplateId == engine.TemplateId
                            && EngineAddress(candidate, newTree.Root) is { } sameAddress) return sameAddress;
                // A real address has exactly two '|' because every field is escaped, while a
                // "missing|" entry has three, so it never resolves and its group fails Resolve.
                return $"missing|{key}";                  // the engine departed on the other fragment
            })],
        })],
    };
}

/// <summary>
/// One engine with its address, its controller, its X/Y position and its thrust, flow and gimbal figures.
/// </summary>
internal sealed record LandingEngineDot(string Key, EngineController Engine, float X, float Y,
    double ThrustMaxN, double ThrustMinN, double FlowMaxKgS, bool Gimballed, bool AftPlane);
