/*
 * The share of a split burn given to one pass: the delta-v the pass may deliver. The forward
 * chain hands it to the pass step factory as the pass's capacity.
 */
namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>One pass's delta-v allocation, m/s.</summary>
internal readonly record struct PassAllocation(double DvCapMs);
