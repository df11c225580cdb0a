using AdvancedFlightComputer.Features.Guidance.Modes;
using AdvancedFlightComputer.Features.Ui.State;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The facts that decide which page a flight opens on: the editor, the running stop, the craft's
/// landed/engine/orbit state, a celestial target other than the parent, multi-pass transfers, a
/// registered mode and the craft's situation.
/// </summary>
internal readonly record struct FlightFacts(bool Editor,
                                            StopTarget Running,
                                            bool Landed,
                                            bool HasEngines,
                                            bool InOrbit,
                                            bool CelestialTargetNotParent,
                                            bool TransferPasses = false,
                                            GuidanceModeId? RegisteredMode = null,
                                            CraftSituation Situation = CraftSituation.Unknown);

/// <summary>
/// The FlightFacts consumer: the page a flight first opens on.
/// </summary>
internal static class FlightContext {
    /// <summary>The first page a flight opens on: the editor opens staging; a running stop opens its
    /// own page; a landed craft with engines opens launch; a falling craft opens land; an orbit with a
    /// celestial target other than the parent opens transfer; an orbit, coast up or escape opens the
    /// maneuver page; anything else launch.</summary>
    public static ConsolePage FirstPage(in FlightFacts f) {
        if (f.Editor) return ConsolePage.Staging;
        // a registered mode resolves to its own page, like any running stop
        if (ConsolePages.PageOf(f.Running, f.TransferPasses, f.RegisteredMode) is { } page) return page;
        if (f.Landed && f.HasEngines) return ConsolePage.Launch;
        if (SituationText.IsFalling(f.Situation)) return ConsolePage.Land;
        if (f.InOrbit && f.CelestialTargetNotParent) return ConsolePage.Transfer;
        return f.InOrbit || f.Situation is CraftSituation.Orbit or CraftSituation.CoastingUp or CraftSituation.Escaping
            ? ConsolePage.Orbit
            : ConsolePage.Launch;
    }
}
