namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>One phase of a solid motor: its mass flow and the thrust that flow produces, tabulated
/// against burn time measured from the moment the grain lights. The phase is inert until its ignition.</summary>
public sealed class AscentSolidMotor
{
    /// <summary>A name for error messages.</summary>
    public required string Name { get; init; }

    /// <summary>Seconds from grain ignition, strictly increasing, starting at zero.</summary>
    public required double[] Time { get; init; }

    /// <summary>Propellant flow, kilograms per second, one sample per <see cref="Time"/> entry.</summary>
    public required double[] MassFlow { get; init; }

    /// <summary>Vacuum thrust, newtons, one sample per <see cref="Time"/> entry.</summary>
    public required double[] Thrust { get; init; }

    /// <summary>Length of the burn, seconds.</summary>
    public double BurnTime => Time[^1];
}
