/*
 * Draws an ImGui window that lists landing targets grouped by celestial body, and lets the player
 * aim the craft's guidance at one of them. Each frame, Draw fetches the catch points once, orders
 * the bodies with Bodies, then calls DrawBody for each body. DrawBody splits that body's registry
 * sites into pads and custom points, filters the catches to the body, and draws every target with
 * DrawRow; DrawAdd draws the fields for a new point. Messages from SET, DELETE and ADD go through
 * Report into shared static state and appear only under the body they concern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.LandingSites;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using static Brutal.ImGuiApi.ImGui;

namespace AdvancedFlightComputer.Features.Ui.Console;

/// <summary>
/// Everything the game knows how to land on: pads, catches and the player's own points.
/// <para>
/// A point the game does not declare can be added here and is saved to its own file in the
/// mod folder.
/// </para>
/// </summary>
internal static class TargetsWindow
{
    /// <summary>
    /// The part after ### is the ImGui identity, so the visible title could change without losing
    /// the window's position or size.
    /// </summary>
    private const string WindowId = "AFC TARGETS###AfcTargets";

    /// <summary>
    /// Capacity given to each body's name input buffer.
    /// </summary>
    private const int NameCapacity = 64;

    /// <summary>
    /// Set by the menu item and cleared by the window's close button; Draw does nothing while it is
    /// false.
    /// </summary>
    internal static bool Shown;

    /// <summary>Fields shown for a new point, kept from one frame to the next.</summary>
    private sealed class AddRow
    {
        internal readonly ImInputString Name = new(NameCapacity);
        /// <summary>
        /// NaN means no coordinate has been entered yet; ADD stays disabled until both are finite.
        /// </summary>
        internal double Lat = double.NaN;
        internal double Lon = double.NaN;
    }

    /// <summary>
    /// One row per body Id, so text typed for one body survives across frames and doesn't leak into
    /// another; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, AddRow> _addRows = new(StringComparer.Ordinal);

    /// <summary>
    /// Single message for the whole window, kept until the next Report overwrites it; empty shows
    /// nothing.
    /// </summary>
    private static string _status = "";
    private static string _statusBody = "";

    /// <summary>
    /// Must be called for the TARGETS entry to exist; AfcMenu then draws DrawMenu.
    /// </summary>
    internal static void Register() =>
        AfcMenu.Register(20, "targets", DrawMenu);

    private static void DrawMenu()
    {
        // MenuItem needs a ref, so Shown is copied and only written back on a click; the item is
        // disabled while the console is off or the editor is open.
        bool show = Shown;
        if (MenuItem("TARGETS", "", ref show, AfcConsole.Enabled && !Program.IsEditorOpen))
            Shown = show;
        TextDisabled("Pads, catches and your own targets.");
    }

    internal static void Draw()
    {
        if (!Shown)
            return;

        // Returning before Begin means no End is owed on this path.
        CelestialSystem? sys = Universe.CurrentSystem;
        if (sys is null)
            return;

        Vehicle? craft = Program.ControlledVehicle;
        // Null when there is no controlled craft or it has no orbit parent; then no body counts as
        // here and every SET is disabled.
        IParentBody? craftBody = craft?.Orbit?.Parent;

        float fontSize = GetFontSize();
        float2 size = new(fontSize * 30f, fontSize * 26f);
        // FirstUseEver applies the 30 by 26 font-height size only the first time, so later user
        // resizing is kept.
        SetNextWindowSize(size, ImGuiCond.FirstUseEver);

        bool open = true;
        bool visible = Begin(WindowId, ref open);

        // ImGui requires End after every Begin, even when Begin returns false, so the finally
        // covers the early returns too.
        try
        {
            if (!open)
            {
                Shown = false;
                return;
            }
            if (!visible)
                return;

            // Fetched once per frame and shared by Bodies and every DrawBody call.
            List<CatchTarget> catches = CatchPointRegistry.InSession();
            List<IParentBody> bodies = Bodies(sys, craftBody, catches);
            if (bodies.Count == 0)
            {
                TextDisabled("No body has targets yet.");
                return;
            }
            foreach (IParentBody body in bodies)
                DrawBody(body, craft, craftBody, catches);
        }
        finally
        {
            End();
        }
    }

    /// <summary>
    /// The bodies that have anything to show: the one the craft is around first, then the rest
    /// by name.
    /// </summary>
    private static List<IParentBody> Bodies(
        CelestialSystem system,
        IParentBody? craftBody,
        List<CatchTarget> catches)
    {
        // The seen set drops repeats by Id, since several sites or catches can name the same body.
        List<IParentBody> bodies = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        void Add(IParentBody? body)
        {
            if (body is null || !seen.Add(body.Id))
                return;
            bodies.Add(body);
        }

        List<IParentBody> others = [];
        // Sites whose body does not resolve to an IParentBody in this system are skipped.
        foreach (LandingSite s in LandingSiteRegistry.All)
            if (system.Get(s.Body) is IParentBody b && LandingSiteRegistry.On(b).Count > 0)
                others.Add(b);
        foreach (CatchTarget c in catches)
            others.Add(c.Body);

        // Added before the sorted rest so the craft's body heads the list; later repeats of it are
        // dropped by seen. Example: craft around Moon, sites on Earth and Moon gives Moon, Earth.
        Add(craftBody);
        foreach (IParentBody b in others.OrderBy(b => b.Id, StringComparer.OrdinalIgnoreCase))
            Add(b);

        return bodies;
    }

    /// <summary>One body: its pads, its catches, and what the player added.</summary>
    private static void DrawBody(
        IParentBody body,
        Vehicle? craft,
        IParentBody? craftBody,
        List<CatchTarget> catches)
    {
        // Interface operands compare by reference, not by Id.
        bool here = body == craftBody;
        string title = body.Id.ToUpperInvariant() + (here ? "  (CRAFT IS HERE)" : "");

        // The ### suffix keys the header on the body Id, so adding or removing "(CRAFT IS HERE)"
        // keeps its open state; only the craft's body starts open.
        if (!CollapsingHeader(title + "###AfcTargetsBody"
                + body.Id, here ? ImGuiTreeNodeFlags.DefaultOpen
                : ImGuiTreeNodeFlags.None))
        {
            return;
        }

        // Scopes the ###pads, ###catches, ###custom and row IDs to this body so identical labels
        // under different bodies don't collide; PopID runs in the finally.
        PushID("AfcTargets" + body.Id);
        try
        {
            (double fromLat, double fromLon) = here && craft is not null
                ? GuidanceWindow.CraftLatLon(craft)
                : (double.NaN, double.NaN);

            IReadOnlyList<LandingSite> all = LandingSiteRegistry.On(body);
            List<LandingSite> pads = all.Where(s => !LandingSiteRegistry.IsCustom(s)).ToList();
            List<LandingSite> custom = all.Where(LandingSiteRegistry.IsCustom).ToList();
            List<CatchTarget> fitted = catches.Where(c => c.Body == body).ToList();

            if (TreeNodeEx($"PADS ({pads.Count})###pads", ImGuiTreeNodeFlags.DefaultOpen))
            {
                if (pads.Count == 0)
                    TextDisabled("No mod declares a pad here.");
                // Holds the previous pad's group; because pads are sorted by group, a group header
                // prints once per run. Empty groups sort first and print no header.
                string? group = null;

                foreach (LandingSite pad in pads
                    .OrderBy(p => p.Group, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (pad.Group.Length > 0 && pad.Group != group)
                        TextDisabled(ConsoleUi.EscapeFormat(pad.Group));
                    group = pad.Group;
                    DrawRow(pad.Id, pad.Name, "", pad.LatDeg, pad.LonDeg, body, craft,
                        here, fromLat, fromLon, null);
                }
                TreePop();
            }

            if (TreeNodeEx($"CATCHES ({fitted.Count})###catches",
                ImGuiTreeNodeFlags.DefaultOpen))
            {
                // Tells apart no catch points declared at all from points declared but none fitted
                // on this body.
                if (fitted.Count == 0 && CatchPointRegistry.Count == 0)
                    TextDisabled("No mod declares a catch point.");
                else if (fitted.Count == 0)
                    TextDisabled("No vehicle here has a catch point.");

                foreach (CatchTarget c in fitted)
                {
                    // F0 rounds, so a range of 12.4 to 30.6 shows as "catch 12-31 m up"; invariant
                    // culture keeps the separators fixed.
                    string detail = double.IsFinite(c.Spec.HeightMinM)
                        ? FormattableString.Invariant(
                            $"{c.Vehicle.Id}, catch {c.Spec.HeightMinM:F0}-{c.Spec.HeightMaxM:F0} m up")
                        : c.Vehicle.Id;
                    // Built from vehicle, part and point coordinates so two catch points on one
                    // part still get distinct IDs.
                    DrawRow($"catch{c.Vehicle.Id}.{c.PartId}.{c.Spec.PointX},"
                        + $"{c.Spec.PointY},{c.Spec.PointZ}", c.Name, detail,
                        c.LatDeg, c.LonDeg, body, craft,
                        here, fromLat, fromLon, null, c);
                }
                TreePop();
            }

            if (TreeNodeEx($"CUSTOM ({custom.Count})###custom", ImGuiTreeNodeFlags.DefaultOpen))
            {
                foreach (LandingSite site in custom)
                {
                    DrawRow(site.Id, site.Name, "", site.LatDeg, site.LonDeg,
                        body, craft, here, fromLat, fromLon, site);
                }
                // The add fields live inside the CUSTOM node, so they are hidden while it is
                // collapsed.
                DrawAdd(body, craft, here);
                TreePop();
            }

            if (_status.Length > 0 && _statusBody == body.Id)
                TextDisabled(ConsoleUi.EscapeFormat(_status));
        }
        finally
        {
            PopID();
        }
    }

    /// <summary>One target: its name, role, place, set button and, for the player's own, delete.</summary>
    private static void DrawRow(
        string id,
        string name,
        string detail,
        double latDeg,
        double lonDeg,
        IParentBody body,
        Vehicle? craft,
        bool here,
        double fromLat,
        double fromLon,
        LandingSite? custom,
        CatchTarget? catchTarget = null)
    {
        PushID(id);
        try
        {
            // Disabled off this body or without a craft, so the craft! dereferences below run only
            // with a craft present.
            BeginDisabled(!here || craft is null);
            if (SmallButton("SET"))
            {
                string msg = catchTarget is not null
                    ? GuidanceWindow.SetCatchFromTargets(craft!, catchTarget)
                    : GuidanceWindow.SetLandSiteFromTargets(craft!, body, latDeg, lonDeg);
                // A non-empty reply is shown as is; an empty one means success, e.g. "LAND AT SET:
                // ALPHA".
                Report(body, msg.Length > 0 ? msg
                    : (catchTarget is not null ? "CATCH" : "LAND AT") + " SET: " + name.ToUpperInvariant());
            }
            EndDisabled();
            // Refers to the SET button; AllowWhenDisabled lets the tooltip show while it is
            // disabled.
            if (!here && IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
            {
                SetTooltip(ConsoleUi.EscapeFormat("The craft is not at " + body.Id
                    + ", so its LAND AT cannot be here."));
            }
            else if (here && catchTarget is not null
                && IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
            {
                SetTooltip("Lands the craft on this catch point by its catch fitting: the plan ends"
                    + " with the fitting just above the point, lined up with the catch, braking"
                    + " gently at the end.");
            }

            if (custom is not null)
            {
                SameLine();
                if (SmallButton("DELETE"))
                {
                    IParentBody removedFrom = body;
                    string removed = LandingSiteRegistry.RemoveCustom(custom.Id);
                    // Same pattern as SET: a non-empty return is the message, otherwise a DELETED
                    // confirmation.
                    Report(removedFrom, removed != null && removed.Length > 0 ? removed
                        : "DELETED: " + custom.Name.ToUpperInvariant());
                }
            }

            SameLine();
            // here implies craftBody and so craft are non-null. The suffix reads CATCH only when
            // this row is a catch and guidance is aiming at a catch; otherwise a matching land
            // site reads LAND AT.
            bool lands = here && GuidanceWindow.LandSiteIs(craft!, latDeg, lonDeg);
            string text = name + (lands
                ? (catchTarget is not null && GuidanceWindow.AimsAtCatch(craft!)
                    ? "  (CATCH)" : "  (LAND AT)")
                : "");
            if (lands)
                TextColored(ConsoleStyle.Positive, ConsoleUi.EscapeFormat(text));
            else
                Text(ConsoleUi.EscapeFormat(text));

            SameLine();
            string place = Fmt.LatLon(latDeg, lonDeg);
            // fromLat is NaN except on the craft's body, so the distance, on a sphere of the
            // body's mean radius, is only shown there.
            if (double.IsFinite(fromLat))
            {
                place += ", " + Fmt.Distance(LandingSiteRules.DistanceM(
                    fromLat, fromLon, latDeg, lonDeg, body.MeanRadius));
            }
            if (detail.Length > 0)
                place = detail + ", " + place;
            TextDisabled(ConsoleUi.EscapeFormat(place));
        }
        finally
        {
            PopID();
        }
    }

    /// <summary>The fields for a point the player adds, and the button that adds it.</summary>
    private static void DrawAdd(IParentBody body, Vehicle? craft, bool here)
    {
        // Rows are created lazily the first time a body's CUSTOM node is drawn.
        if (!_addRows.TryGetValue(body.Id, out AddRow? row))
            _addRows[body.Id] = row = new AddRow();

        float fontSize = GetFontSize();
        SetNextItemWidth(fontSize * 9f);
        InputText("NAME##add", row.Name);
        SameLine();

        SetNextItemWidth(fontSize * 6f);
        // An unset NaN displays as 0 but stays NaN until the field is edited or HERE is pressed.
        // Latitude is clamped, so 95 becomes 90.
        double lat = double.IsFinite(row.Lat) ? row.Lat : 0d;
        if (InputDouble("LAT##add", ref lat, format: "%.5f"))
            row.Lat = Math.Clamp(lat, -90d, 90d);
        SameLine();

        SetNextItemWidth(fontSize * 6f);
        double lon = double.IsFinite(row.Lon) ? row.Lon : 0d;
        if (InputDouble("LON##add", ref lon, format: "%.5f"))
            row.Lon = LandingSiteFile.NormalizeLonDeg(lon);

        BeginDisabled(!here || craft is null);
        if (SmallButton("HERE"))
            (row.Lat, row.Lon) = GuidanceWindow.CraftLatLon(craft!);
        EndDisabled();
        // Refers to the HERE button, since EndDisabled adds no item.
        if (IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
            SetTooltip("The point under the craft.");
        SameLine();

        BeginDisabled(!double.IsFinite(row.Lat) || !double.IsFinite(row.Lon));
        if (SmallButton("ADD"))
        {
            // Re-read here; an empty Id is passed if there is no current system.
            string system = Universe.CurrentSystem?.Id ?? "";
            LandingSite site = CustomTargetFile.Make(
                row.Name.ToString(), system, body.Id, row.Lat, row.Lon,
                LandingSiteRegistry.All, "afc-custom-targets.toml");
            string error = LandingSiteRegistry.AddCustom(site);
            Report(body, error.Length > 0 ? error : "SAVED: " + site.Name.ToUpperInvariant());
            // Fields are cleared whether AddCustom succeeded or reported an error.
            row.Name.Clear();
            row.Lat = row.Lon = double.NaN;
        }
        EndDisabled();
        if (IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
        {
            SetTooltip(ConsoleUi.EscapeFormat(
                "Adds the target and saves it to afc-custom-targets.toml"
                + " in the AFC mod folder."));
        }
    }

    /// <summary>
    /// Records the message and its body so only that body's section shows it.
    /// </summary>
    private static void Report(IParentBody body, string text)
    {
        _status = text;
        _statusBody = body.Id;
    }
}
