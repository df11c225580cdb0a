/*
 * Five states track one retry request through its life, from none through interrupted, offered and
 * requested to spent.
 */
namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The one bounded request each click gets, when time acceleration cancels while AFC waits.</summary>
internal enum ProbeWarpRetry
{
    None,
    Interrupted,
    Offered,
    Requested,
    Spent,
}
