/*
 * The commit slice of GuidanceWindow: the press of a guidance page's commit button. The view the
 * page resolved says whether the press may act, whether it takes over the running guidance, and
 * whether it can only end what flies; the hub then dispatches to the mode's registered controller
 * or refuses with the reason.
 */
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>
    /// Commits <paramref name="mode"/> on the vehicle as <paramref name="view"/> resolved it;
    /// <paramref name="running"/> is the stop of the guidance flying now and
    /// <paramref name="registered"/> the registered mode that is live, if any.
    /// </summary>
    internal static void Commit(Vehicle vehicle, GuidanceModeId mode, CommitView view, StopTarget running,
        GuidanceModeId? registered)
    {
        if (!view.Enabled)
        {
            Refuse(vehicle, mode, view.Reason.Length > 0 ? view.Reason : view.Verb + " IS OFF");
            return;
        }
        CommitMode(vehicle, mode, running, view.NeedsTakeOver, view.PressEnds, registered);
    }
}
