/*
 * Whether the multi-pass feature writes its debug lines to the log; follows DebugConfig.MultiPass.
 */
using AdvancedFlightComputer.Core;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static class MultiPassDebug
{
    public static bool Enabled => DebugConfig.MultiPass;
}
