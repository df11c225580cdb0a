namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>One interval over which the set of firing engines does not change. The hold at the
/// minimum throttle is folded in: <see cref="LiquidThrust"/> and <see cref="LiquidMassFlow"/> here
/// are what the liquid stack actually delivers and burns, with the engines flooring at
/// <see cref="LiquidThrottleMin"/>. <see cref="Throttleable"/> tells whether the engines burning
/// through the interval can be throttled at all.</summary>
public sealed class AscentPhase
{
    /// <summary>Liquid thrust delivered, newtons.</summary>
    public double LiquidThrust { get; init; }

    /// <summary>Liquid propellant flow, kilograms per second.</summary>
    public double LiquidMassFlow { get; init; }

    /// <summary>Thrust of each liquid engine at its own chamber pressure across the burn, newtons,
    /// one entry per <see cref="LiquidEngines"/>. Null or empty for a coast, for an engine that
    /// cannot be throttled, and where the flow was fixed rather than chosen.</summary>
    public double[]? LiquidThrustAtPressure { get; init; }

    /// <summary>The engines' throttle floor.</summary>
    public double LiquidThrottleMin { get; init; }

    /// <summary>Longest the interval persists, seconds.</summary>
    public required double Duration { get; init; }

    /// <summary>Stack mass at its start, kilograms.</summary>
    public required double StartMass { get; init; }

    /// <summary>Stack mass at its end, kilograms.</summary>
    public required double EndMass { get; init; }

    /// <summary>Indices into the stack of solid motors burning during the interval.</summary>
    public int[] Solids { get; init; } = [];

    /// <summary>Indices into the stack of lit liquid engines during the interval.</summary>
    public int[] LiquidEngines { get; init; } = [];

    /// <summary>Whether any liquid propellant flows during the interval.</summary>
    public bool HasLiquid => LiquidMassFlow > 0.0;

    /// <summary>Whether the engines burning through the interval can respond to throttle commands.</summary>
    public bool Throttleable { get; init; } = true;
}
