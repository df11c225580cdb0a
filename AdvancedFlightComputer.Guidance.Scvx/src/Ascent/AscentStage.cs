/*
 * One stage of the ascent stack as flown: the propellant it burns, the mass it drops when it is
 * spent, its liquid engines' thrust and flow, an optional solid motor and the area its air loads
 * act on. With builds a copy with the propellant, jettison and carry-over changed, sharing the
 * solid motor by reference.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>One stage of the stack: what it burns, what it drops and what pushes it.</summary>
public sealed record AscentStage
{
    /// <summary>Propellant the stage burns, kilograms.</summary>
    public double PropellantMass { get; init; }

    /// <summary>Mass dropped when the stage is spent, kilograms.</summary>
    public double JettisonMass { get; init; }

    /// <summary>True when the stage's unburnt liquid load is handed on to the stage above it.</summary>
    public bool LiquidCarriesOver { get; init; }

    /// <summary>Vacuum thrust of the stage's liquid engines at full throttle, newtons.</summary>
    public double LiquidThrust { get; init; }

    /// <summary>Liquid propellant flow at full throttle, kilograms per second.</summary>
    public double LiquidMassFlow { get; init; }

    /// <summary>The stage's solid motor, or null when it has none.</summary>
    public AscentSolidMotor? Solid { get; init; }

    /// <summary>True when the stack is held on the pad until this stage's burn lifts it.</summary>
    public bool IsPinned { get; init; }

    /// <summary>The area the stage's air loads act on, square metres.</summary>
    public double ReferenceArea { get; init; }

    /// <summary>Whether any liquid propellant flows while the stage burns.</summary>
    public bool HasLiquid => LiquidMassFlow > 0.0;

    /// <summary>A stage with no engine of either kind: the stack coasts through it.</summary>
    public bool IsCoast => !HasLiquid && Solid is null;

    /// <summary>The same stage with another propellant load, jettison mass and carry-over.</summary>
    public AscentStage With(double propellantMass, double jettisonMass, bool liquidCarriesOver) =>
        this with { PropellantMass = propellantMass, JettisonMass = jettisonMass, LiquidCarriesOver = liquidCarriesOver };
}
