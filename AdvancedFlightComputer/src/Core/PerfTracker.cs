/*
 * Profiling hooks that do nothing: Gap, the Scope constructor and Scope.Dispose have empty bodies,
 * so calls have no effect.
 */
namespace AdvancedFlightComputer.Core;

/// <summary>
/// Profiling hooks of the per-frame work, currently without effect.
/// </summary>
internal static class PerfTracker
{
    public static void Gap(string name)
    {
    }

    /// <summary><c>using (new PerfTracker.Scope("label")) { ... }</c> marks one section.</summary>
    internal readonly ref struct Scope
    {
        public Scope(string name) { }
        public void Dispose() { }
    }
}
