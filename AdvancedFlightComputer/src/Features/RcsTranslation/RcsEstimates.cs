/*
 * What an RCS burn would cost: the propellant and time with the attitude held (the thrusters push
 * along the burn from wherever the craft points) and with the craft aligned so its strongest
 * thruster axis faces the burn (the turn onto it and the burn). A default value is not valid and
 * feasible in neither way.
 */
namespace AdvancedFlightComputer.Features.RcsTranslation;

internal struct RcsEstimates
{
    public bool Valid;
    public bool HoldFeasible;
    public bool AlignFeasible;
    public double HoldPropellantKg;
    public double AlignTotalPropellantKg;
    public double HoldDurationSec;
    public double AlignDurationSec;
    /// <summary>The body axis Align turns onto the burn (see <see cref="RcsExecutor.AxisName"/>).</summary>
    public int AlignAxis;

    /// <summary>
    /// The propellant the burn needs with <paramref name="strategy"/>; Auto takes the feasible one of
    /// Hold and Align that needs less. Infinite when the strategy cannot fly the burn.
    /// </summary>
    public readonly double RequiredPropellantKg(RcsAttitudeStrategy strategy) =>
        Resolve(strategy) switch
        {
            RcsAttitudeStrategy.Hold => HoldFeasible ? HoldPropellantKg : double.PositiveInfinity,
            _ => AlignFeasible ? AlignTotalPropellantKg : double.PositiveInfinity,
        };

    /// <summary>The strategy actually flown for <paramref name="strategy"/>: Auto becomes whichever feasible one of Hold and Align needs less propellant, Hold on a tie.</summary>
    internal readonly RcsAttitudeStrategy Resolve(RcsAttitudeStrategy strategy) =>
        strategy != RcsAttitudeStrategy.Auto ? strategy
        : AlignFeasible && (!HoldFeasible || AlignTotalPropellantKg < HoldPropellantKg) ? RcsAttitudeStrategy.Align : RcsAttitudeStrategy.Hold;
}
