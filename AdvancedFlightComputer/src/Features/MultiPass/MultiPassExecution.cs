/*
 * One running split burn of one craft in one save: what it flies to (the intent), how the burn is
 * split, how many passes it has and which one is next, and the stock burn node of the pass that is
 * queued now. Between a pass's end and the next pass's node CurrentBurn is null.
 */
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>A split burn that is being flown, pass by pass.</summary>
internal sealed class MultiPassExecution
{
    /// <summary>The save the run belongs to.</summary>
    public string SaveId { get; init; } = "";

    /// <summary>The craft that flies the passes.</summary>
    public string VehicleId { get; init; } = "";

    /// <summary>What the passes reach; it plans each pass from the orbit the last one left.</summary>
    public IManeuverIntent Intent { get; init; } = null!;

    public SplitMode Mode { get; init; }

    /// <summary>How many passes the burn is split into.</summary>
    public int PassCountTotal { get; init; }

    /// <summary>The pass that is queued or planned next, from 0.</summary>
    public int PassIndex { get; set; }

    /// <summary>The stock burn node of the current pass; null between passes.</summary>
    public Burn? CurrentBurn { get; private set; }

    /// <summary>Makes <paramref name="burn"/> the current pass's node (null: the pass has ended).</summary>
    public void AssignCurrentBurn(Burn? burn) => CurrentBurn = burn;
}
