/*
 * Names what sets the legs clock, and the wait, deploy or rearm step; None and Wait are the
 * defaults.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum LegsClock
{
    None,
    TouchdownPlan,
    EntryPlan,
    GfoldPlan,
    TouchdownStandby,
    Impact,
    Fall,
}

internal enum LegsStep
{
    Wait,
    Deploy,
    Rearm,
}
