/*
 * Holds the timing and judging rules for a planned burn: when a warp ahead of STOCK AUTO's turn is
 * worth starting, the attitude error under which STOCK AUTO starts no turn from rest, the shortest
 * burn an engine can aim, and the lowest throttle. Classify takes the results of StallEdge and
 * MinimumBurnSeconds, along with the craft's steering facts. It returns a PointingCheck whose
 * Caution and Card text come back through Caution and Card here. Only one warning is reported: the
 * first one met in Classify's order.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// How a burn is warped to its turn, a craft is held on its aim, and a burn is judged.
/// </summary>
internal static class BurnTurnRules
{
	/// <summary>
	/// How long ahead of STOCK AUTO starting the craft's turn to the burn the warp to the turn
	/// stops.
	/// </summary>
	public const double WarpLeadSeconds = 30.0;

	/// <summary>
	/// The shortest warp worth starting, on top of the lead.
	/// </summary>
	public const double WarpMinimumSeconds = 60.0;

	/// <summary>
	/// Five degrees, the stall edge from which a warning is given, in radians.
	/// </summary>
	public const double StallBandWarnRadians = 5.0 * Math.PI / 180.0;

	/// <summary>
	/// How many times the rate of one pulse the stall edge reaches at least, past half the deadband.
	/// </summary>
	private const double TurnaroundRateDeadbands = 10.0;

	/// <summary>
	/// The verb of the warp ahead of STOCK AUTO's turn.
	/// </summary>
	public const string WarpVerb = "WARP TO TURN";

	/// <summary>
	/// The verb of stopping the warp the verb above started.
	/// </summary>
	public const string StopWarpVerb = "STOP WARP";

	/// <summary>
	/// What <see cref="WarpVerb"/> does, hover-only, for the card next to it.
	/// </summary>
	public const string WarpTip =
		"Warps to 30 s before STOCK AUTO starts to turn the craft, so the turn and the burn run at 1x. STOCK AUTO stays on. The stock WARP runs to the ignition and turns the craft under warp.";

	/// <summary>
	/// What <see cref="StopWarpVerb"/> does, hover-only.
	/// </summary>
	public const string StopWarpTip =
		"Stops the warp to the turn. STOCK AUTO stays on. A warp started elsewhere is not stopped here.";

	/// <summary>
	/// Whether the warp to the turn is worth starting.
	/// </summary>
	/// <param name="secondsToTurn">The seconds until the turn starts.</param>
	/// <remarks>
	/// Only when the turn is further off than the lead and the shortest warp together.
	/// </remarks>
	public static bool WarpWorthIt( double secondsToTurn ) =>
		secondsToTurn > WarpLeadSeconds + WarpMinimumSeconds;

	/// <summary>
	/// The attitude error below which STOCK AUTO does not start a turn from rest.
	/// </summary>
	/// <param name="deadband">The standing deadband of the attitude task, in radians.</param>
	/// <param name="rateBit">The attitude rate of one RCS pulse, in radians per second.</param>
	/// <param name="authority">The angular acceleration the manoeuvring thrusters give, in rad/s^2.</param>
	/// <remarks>
	/// Half the deadband, plus the larger of the pulse rate's square over the authority and
	/// <see cref="TurnaroundRateDeadbands"/> times the pulse rate. No usable rate or authority
	/// gives infinity.
	/// </remarks>
	public static double StallEdge( double deadband, double rateBit, double authority )
	{
		// A zero, negative, NaN or infinite pulse rate or authority gives infinity. Since infinity
		// is at least pi, Classify reads it as CannotTurn.
		if ( rateBit <= 0.0 || !double.IsFinite( rateBit ) || authority <= 0.0 || !double.IsFinite( authority ) )
		{
			return double.PositiveInfinity;
		}

		// The larger of rate squared over authority and ten pulse rates. A rate of 0.02 rad/s with
		// 0.001 rad/s² gives max(0.4, 0.2) = 0.4 rad.
		var stop = Math.Max( rateBit * rateBit / authority, TurnaroundRateDeadbands * rateBit );

		// With a deadband of 0.02 rad, the edge above is 0.01 + 0.4 = 0.41 rad, about 23.5
		// degrees.
		return 0.5 * deadband + stop;
	}

	/// <summary>
	/// The shortest an engine may run a burn whose aim is monitored.
	/// </summary>
	/// <param name="gimbalAuthority">The angular acceleration the gimbal gives, in rad/s^2.</param>
	/// <param name="pointingError">The allowed error, in radians.</param>
	/// <param name="settleSeconds">Seconds given up after stopping the turn.</param>
	/// <param name="throttle">The throttle the craft holds the engine at, of 1.</param>
	/// <remarks>
	/// Twice <c>sqrt( e / (0.5 * g * throttle) )</c>, where <c>g</c> is the gimbal's angular
	/// acceleration, <c>e</c> the allowed error and <c>0.5</c> the controller's position gain,
	/// plus twice the settle time. No usable authority, error or throttle leaves the settle time
	/// alone.
	/// </remarks>
	public static double MinimumBurnSeconds( double gimbalAuthority, double pointingError, double settleSeconds,
		double throttle = 1.0 ) =>
		( gimbalAuthority > 0.0 && pointingError > 0.0 && throttle > 0.0
			? 2.0 * Math.Sqrt( pointingError / ( 0.5 * gimbalAuthority * throttle ) )
			: 0.0 )
		+ ( settleSeconds / 0.5 );

	/// <summary>
	/// What an engine may not be throttled below when a burn's aim is monitored.
	/// </summary>
	/// <param name="plannedThrottle">The throttle the plan named, or none for the default.</param>
	/// <param name="minThrottle">The floor the engine has.</param>
	public static double LowestThrottle( float? plannedThrottle, float minThrottle )
	{
		// The engine's floor is first held within 0..1, so a floor of 1.3 forces full throttle.
		// With a floor of 0.4, a planned 0.2 gives 0.4, no plan gives 0.4, and a planned 1.5 gives
		// 1.
		var floor = Math.Clamp( minThrottle, 0.0f, 1.0f );

		// A planned throttle is kept, clamped between the engine's floor and full; without one the
		// floor is used.
		return Math.Clamp( plannedThrottle ?? floor, floor, 1.0f );
	}

	/// <summary>
	/// The seconds a burn of <c>fullThrottleSeconds</c> takes at an average throttle.
	/// </summary>
	/// <param name="fullThrottleSeconds">The burn's delivered impulse, in full-throttle seconds.</param>
	/// <param name="throttle">The average throttle, of 1.</param>
	public static double FlownSeconds( double fullThrottleSeconds, double throttle ) =>
		throttle > 0.0 ? fullThrottleSeconds / throttle : double.PositiveInfinity;

	/// <summary>
	/// Classifies a burn's pointing solution.
	/// </summary>
	/// <param name="gimbalSteers">The engine is gimballed and steers the craft in pitch and yaw.</param>
	/// <param name="rcsOnPitchAndYaw">RCS thrusters in pitch and yaw hold propellant and are started.</param>
	/// <param name="rcsSwitchedOff">RCS itself is switched off.</param>
	/// <param name="deadband">The game's attitude deadband, radians.</param>
	/// <param name="stallEdge">The error below which the turn does not start from rest, radians.</param>
	/// <param name="burnSeconds">The burn's length, in seconds.</param>
	/// <param name="minimumSeconds">The shortest a monitored engine may run it, in seconds.</param>
	public static PointingCheck Classify( bool gimbalSteers, bool rcsOnPitchAndYaw, bool rcsSwitchedOff,
		double deadband, double stallEdge, double burnSeconds, double minimumSeconds )
	{
		// A steering gimbal needs no RCS to aim, so the RCS and stall checks are skipped and only
		// the short-burn check applies.
		if ( !gimbalSteers )
		{
			if ( !rcsOnPitchAndYaw )
			{
				// When no pitch-and-yaw RCS is available, a switched-off RCS is reported in place
				// of a missing one.
				return new PointingCheck( rcsSwitchedOff ? PointingWarning.RcsOff : PointingWarning.NoRcs );
			}

			// A stall edge of half a turn or more means no turn starts at all.
			if ( stallEdge >= Math.PI )
			{
				return new PointingCheck( PointingWarning.CannotTurn, stallEdge );
			}

			// A stall band is reported only when the edge is both wider than the game's deadband
			// and at least five degrees. The 0.41 rad edge against a 0.02 rad deadband qualifies.
			if ( stallEdge > deadband && stallEdge >= StallBandWarnRadians )
			{
				return new PointingCheck( PointingWarning.StallBand, stallEdge );
			}
		}

		// A burn length of zero or less, or a minimum that is not finite, raises nothing here. A 3
		// s burn against a 5.2 s minimum gives ShortBurn.
		if ( burnSeconds > 0.0 && double.IsFinite( minimumSeconds ) && burnSeconds < minimumSeconds )
		{
			// The stall edge is left at zero, since this warning's texts read only the two times.
			return new PointingCheck( PointingWarning.ShortBurn, 0.0, burnSeconds, minimumSeconds );
		}

		// The shared reading with no warning, whose Caution and Card are empty strings.
		return PointingCheck.None;
	}

	/// <summary>
	/// The one line a caution holds.
	/// </summary>
	/// <param name="c">The reading.</param>
	public static string Caution( in PointingCheck c ) => c.Warning switch
	{
		PointingWarning.RcsOff => "RCS OFF: CRAFT DOES NOT TURN",
		PointingWarning.NoRcs => "NO RCS FOR PITCH AND YAW",
		PointingWarning.CannotTurn => "RCS TOO STRONG TO AIM",
		PointingWarning.StallBand => string.Create( Fmt.Inv, $"MAY NOT TURN FROM {Degrees( c.StallEdgeRadians ):F0} DEG OFF" ),
		PointingWarning.ShortBurn =>
			string.Create( Fmt.Inv, $"BURN {c.BurnSeconds:F1} s, AIM NEEDS {c.MinimumSeconds:F1} s" ),
		_ => "",
	};

	/// <summary>
	/// The mouseover card for a caution.
	/// </summary>
	/// <param name="c">The reading.</param>
	public static string Card( in PointingCheck c ) => c.Warning switch
	{
		PointingWarning.RcsOff =>
			"STOCK AUTO turns the craft to the burn with RCS before the engine lights. With RCS off the craft does not turn, and the engine lights on time pointed wherever the craft points. Turn RCS on.",
		PointingWarning.NoRcs =>
			"STOCK AUTO turns the craft to the burn with RCS before the engine lights. No thruster with propellant turns this craft in pitch and yaw, so the engine lights pointed wherever the craft points, or the burn waits.",
		PointingWarning.CannotTurn =>
			"One RCS pulse turns this light craft so fast that STOCK AUTO does not start the turn from rest, and the burn waits. Smaller thrusters or more mass fix it.",
		PointingWarning.StallBand =>
			string.Create( Fmt.Inv, $"From rest less than {Degrees( c.StallEdgeRadians ):F0} deg off the burn attitude, STOCK AUTO does not fire the RCS of this craft, and the burn waits until the craft drifts out. Point the craft farther away before the turn starts." ),
		PointingWarning.ShortBurn =>
			string.Create( Fmt.Inv, $"The engine needs about {c.MinimumSeconds:F1} s to settle its aim, and STOCK AUTO cannot stretch this burn further. The burn ends with an error in direction, so check the orbit after it." ),
		_ => "",
	};

	/// <summary>
	/// Radians as degrees.
	/// </summary>
	private static double Degrees( double radians ) => radians * ( 180.0 / Math.PI );
}
