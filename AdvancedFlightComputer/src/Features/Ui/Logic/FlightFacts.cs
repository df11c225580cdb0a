/*
 * Gathers the game facts that page choice needs into one value and turns them into the console's
 * opening page without reading the game itself.
 */
using Brutal.ImGui;

namespace AdvancedFlightComputer.Features.Ui.Logic;

using Brutal.Numerics;

/// <summary>
/// Everything page choice reads from the game, gathered in one place.
/// </summary>
internal readonly record struct FlightFacts
    (bool Editor,
    StopTarget Running,
    bool Landed,
    bool HasEngines,
    bool InOrbit,
    bool CelestialTargetNotParent,
    bool TransferPasses = false,
    GuidanceModeId? RegisteredMode = null,
    CraftSituation Situation = CraftSituation.Unknown);

/// <summary>First-page rule: the editor opens Staging; else the running stop's page; else the craft's situation decides.</summary>
internal static class FlightContext
{
    /// <summary>
    /// The page the console opens at for these facts.
    /// </summary>
    public static ConsolePage FirstPage(in FlightFacts f)
    {
        // The editor check comes first, so even a running stop never moves the editor off Staging.
        if (f.Editor) return ConsolePage.Staging;
        // A running stop's page wins; otherwise landed with engines gives Launch, falling gives
        // Land, orbit with a non-parent target gives Transfer, and orbit-like situations give
        // Orbit, with Launch last.
        return ConsolePages.PageOf(f.Running, f.TransferPasses, f.RegisteredMode)
            ?? (f.Landed && f.HasEngines ? ConsolePage.Launch
            : SituationText.IsFalling(f.Situation) ? ConsolePage.Land
            : f.InOrbit && f.CelestialTargetNotParent ? ConsolePage.Transfer
            : f.InOrbit || f.Situation is CraftSituation.Orbit or CraftSituation.CoastingUp or CraftSituation.Escaping ? ConsolePage.Orbit : ConsolePage.Launch);
    }
}
