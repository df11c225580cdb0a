/*
 * The slice of GuidanceWindow the two entry controllers use: the orbital entry's phases, named as
 * OrbitalEntryGuidance.Phases names them. The take-over to TOUCHDOWN (EntryTakeOver) and the
 * airless check (EntryBodyAirless) live with the head and the LAND page.
 */
namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>The orbital entry's phases, in the order it flies them.</summary>
    internal enum OrbitalEntryPhase
    {
        /// <summary>The craft is measured belly first (KsaAeroSweep) and the entry's trim is read.</summary>
        Sweep,
        /// <summary>The entry plan is flown, banking to hold the plan's drag, with reversals towards the site.</summary>
        Entry,
        /// <summary>Past the hand-over without bellyflop: the entry attitude is held (or the chutes armed).</summary>
        Hold,
        /// <summary>Bellyflop falls belly first onto the site.</summary>
        Bellyflop,
    }
}
