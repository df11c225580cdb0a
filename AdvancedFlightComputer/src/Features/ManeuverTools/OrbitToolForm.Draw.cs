/*
 * The drawing half of the MANEUVER form: the selected tool's input rows under the tool chooser (the
 * target apse in km, the target inclination in degrees, the target craft or body, the node to burn
 * at), the form's problem line, the current orbit's numbers for the page's numbers fold, and the
 * CRAFT TARGET row of match inclination, which also makes the target the craft's stock target.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.ManeuverTools;

internal static partial class OrbitToolForm
{
    private static readonly string[] NodeLabels = { "ASC NODE", "DESC NODE" };
    private static readonly List<string> _targetNames = [];

    /// <summary>The input rows of the tool <paramref name="key"/>, then its problem or its burn.</summary>
    internal static void DrawInline(string key, Vehicle source, PlanningBasis basis, OrbitManeuvers.ManeuverResult? maneuver)
    {
        switch (key)
        {
            case OrbitToolCatalog.KeySetPeriapsis:
            case OrbitToolCatalog.KeySetApoapsis:
            {
                bool setPe = key == OrbitToolCatalog.KeySetPeriapsis;
                double km = TargetAltitude / 1000.0;
                if (ConsoleUi.InputDoubleRow(setPe ? "TARGET PE" : "TARGET AP", setPe ? "##AfcOrbitTargetPe" : "##AfcOrbitTargetAp",
                        ref km, 10, 100, "%.1f", "The altitude the burn puts this apse at.", "km"))
                    TargetAltitude = km * 1000.0;
                break;
            }
            case OrbitToolCatalog.KeySetInclination:
            {
                double deg = TargetInclinationRad * 180.0 / Math.PI;
                if (ConsoleUi.InputDoubleRow("TARGET INC", "##AfcOrbitTargetInc", ref deg, 1, 5, "%.2f",
                        "The inclination to the equator after the burn, 0 to 180 deg.", "deg"))
                    TargetInclinationRad = deg * Math.PI / 180.0;
                DrawNodeRow();
                break;
            }
            case OrbitToolCatalog.KeyMatchInclination:
                DrawTargetRow();
                DrawNodeRow();
                break;
        }

        if (Problem.Length > 0)
            ConsoleUi.Warning(Problem);
        else if (maneuver is { } burn)
            ConsoleUi.Readout("BURN", Fmt.Dv(burn.DvCci.Length()));
    }

    /// <summary>The current orbit's numbers for the page's numbers fold.</summary>
    internal static FoldPart[] DetailParts() =>
    [
        new FoldPart("ORBIT NOW", true, DrawOrbitNow,
            "PE " + Fmt.Km(_peKm) + ", AP " + Fmt.Km(_apKm) + ", INC " + Fmt.Deg(CurrentInclinationDeg)),
    ];

    /// <summary>Match inclination's CRAFT TARGET row: the target also becomes the stock target.</summary>
    internal static void DrawSetTargetRow(Vehicle source)
    {
        bool current = SetsCraftTarget;
        if (ConsoleUi.CheckboxRow("SET AS CRAFT TARGET", "AfcOrbitSetTarget", ref current,
                "Sets the match target as the stock target, as SET TARGET does in the stock planner."))
        {
            SetsCraftTarget = current;
            // Unchecking queues a null target, which clears the craft target.
            InputEvents.ChangeTargetBuffer.Add(new InputEvents.ChangeTargetData
                { Vehicle = source, Target = current ? GetSelectedTargetOrbiter() : null });
        }
    }

    private static void DrawOrbitNow()
    {
        ConsoleUi.Readout("PE", Fmt.Km(_peKm));
        ConsoleUi.Readout("AP", Fmt.Km(_apKm));
        ConsoleUi.Readout("INC", Fmt.Deg(CurrentInclinationDeg));
    }

    private static void DrawNodeRow()
    {
        int picked = ConsoleUi.ChoiceRow("BURN AT", "AfcOrbitNode", NodeLabels, UseDescendingNode ? 1 : 0);
        if (picked >= 0)
            UseDescendingNode = picked == 1;
    }

    private static void DrawTargetRow()
    {
        _targetNames.Clear();
        int active = -1;
        for (int i = 0; i < _targets.Count; i++)
        {
            string id = _targets[i].GetKey();
            _targetNames.Add(id);
            if (id == _targetId)
                active = i;
        }
        if (_targetNames.Count == 0)
            return;
        int picked = ConsoleUi.ComboRow("TARGET", "##AfcOrbitTarget", active, _targetNames);
        if (picked >= 0)
            _targetId = _targets[picked].GetKey();
    }
}
