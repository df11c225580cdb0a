/*
 * The running split burns, one per craft and save. Lookups by craft id read the current save, so
 * a run of another save stays registered but is not seen there; the snapshot lists every save's.
 */
using AdvancedFlightComputer.Core;

namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>The running split burns, keyed by save and craft.</summary>
internal static class MultiPassRegistry
{
    private static readonly Dictionary<(string SaveId, string CraftId), MultiPassExecution> _runs = new();

    /// <summary>Whether the craft has a running split burn in the current save.</summary>
    public static bool Has(string id) => _runs.ContainsKey((SaveLoadObserver.CurrentSaveId, id));

    /// <summary>The craft's running split burn in the current save.</summary>
    public static bool TryGet(string id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MultiPassExecution? execution)
        => _runs.TryGetValue((SaveLoadObserver.CurrentSaveId, id), out execution);

    /// <summary>Registers a run under its own save and craft; it replaces one already there.</summary>
    public static void Add(MultiPassExecution execution) => _runs[(execution.SaveId, execution.VehicleId)] = execution;

    /// <summary>Ends the craft's run in the current save; false when it had none.</summary>
    public static bool Remove(string id) => _runs.Remove((SaveLoadObserver.CurrentSaveId, id));

    /// <summary>Every run of every save, copied so a caller may end runs while it walks them.</summary>
    public static IEnumerable<KeyValuePair<(string SaveId, string CraftId), MultiPassExecution>> Snapshot => _runs.ToArray();
}
