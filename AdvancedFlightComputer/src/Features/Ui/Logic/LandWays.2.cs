using System;
using AdvancedFlightComputer.Features.Ui.State;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The LAND page's ways of getting down -- the display order, the labels, the fits-now mapping,
/// and the auto-follow decision. Pure and stateless.
/// </summary>
internal static class LandWays {
    /// <summary>The ways in display order; the index is the way's numeric identity.</summary>
    public static readonly LandWay[] DisplayOrder = [LandWay.FromOrbit, LandWay.Boostback, LandWay.FromHere, LandWay.Hover];

    /// <summary>The way's display word.</summary>
    public static string Label(LandWay way) => way switch {
        LandWay.FromOrbit => "DEORBIT",
        LandWay.Boostback => "BOOSTBACK",
        LandWay.FromHere => "LAND NOW",
        _ => "HOVER"
    };

    /// <summary>The way's index in <see cref="DisplayOrder"/> (its numeric identity).</summary>
    public static int DisplayIndex(LandWay way) => Array.IndexOf(DisplayOrder, way);

    /// <summary>The way's word list in display order.</summary>
    public static readonly string[] Labels = Array.ConvertAll(DisplayOrder, Label);

    /// <summary>Whether the way has a live solver behind it: deorbit and boostback do.</summary>
    public static bool HasSolver(LandWay way) => way is LandWay.FromOrbit or LandWay.Boostback;

    /// <summary>The way a change of the live landing follows: nothing when the live landing holds,
    /// else the new landing's way; entry follows only when it comes from the boostback.</summary>
    public static LandWay? Follow(LiveLanding previous, LiveLanding live) => live == previous ? null : live switch {
        LiveLanding.Boostback => LandWay.Boostback,
        LiveLanding.Entry when previous == LiveLanding.Boostback => LandWay.FromHere,
        LiveLanding.Touchdown or LiveLanding.Gfold => LandWay.FromHere,
        LiveLanding.Hover => LandWay.Hover,
        _ => null
    };

    /// <summary>What the vehicle can fit right now, by situation alone (<see cref="CraftSituation"/>):
    /// orbit wants the deorbit; coasting up wants the hover with air, the deorbit without; falling
    /// with air lands from here; falling without air wants the boostback below its braking start
    /// altitude, the deorbit above it; any other situation fits nothing.</summary>
    public static LandWay? FitsNow(CraftSituation where, bool hasAir, bool belowBrakingStart) => where switch {
        CraftSituation.Orbit => LandWay.FromOrbit,
        CraftSituation.CoastingUp => hasAir ? LandWay.Hover : LandWay.FromOrbit,
        CraftSituation.FallingAir => LandWay.FromHere,
        CraftSituation.FallingNoAir => belowBrakingStart ? LandWay.Boostback : LandWay.FromOrbit,
        _ => null
    };
}
