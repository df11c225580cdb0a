/*
 * Lists the land ways in their drawn order with their labels, and picks a way either from the
 * craft's situation or from a change in the live landing phase. Labels is built once from
 * DisplayOrder, so its entries line up index for index with DisplayIndex.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

using System;

/// <summary>The land ways in their on-screen order, the names they go by, and where the craft is by itself.</summary>
internal static class LandWays
{
    /// <summary>
    /// Any way not listed, not only Hover, reads HOVER.
    /// </summary>
    public static string Label(LandWay way) => way switch
    {
        LandWay.FromOrbit => "DEORBIT",
        LandWay.Boostback => "BOOSTBACK",
        LandWay.Entry => "ENTRY/BRAKING",
        LandWay.Glide => "GLIDE",
        LandWay.FromHere => "LAND NOW",
        _ => "HOVER",
    };

    /// <summary>Where the ways are drawn.</summary>
    public static readonly LandWay[] DisplayOrder = { LandWay.FromOrbit, LandWay.Boostback, LandWay.Entry, LandWay.Glide, LandWay.FromHere, LandWay.Hover };
    /// <summary>
    /// Static field order matters: DisplayOrder is declared above, so it is already filled when
    /// this conversion runs.
    /// </summary>
    public static readonly string[] Labels = Array.ConvertAll(DisplayOrder, Label);

    /// <summary>
    /// Gives -1 for a way missing from DisplayOrder, which is not a valid index into Labels.
    /// </summary>
    public static int DisplayIndex(LandWay way) => Array.IndexOf(DisplayOrder, way);

    /// <summary>
    /// Only deorbit and boostback have a solver strip under them.
    /// </summary>
    public static bool HasSolver(LandWay way) => way is LandWay.FromOrbit or LandWay.Boostback;

    /// <summary>
    /// The land way that fits where the craft is now; nothing where none does.
    /// </summary>
    public static LandWay? FitsNow(CraftSituation where, bool hasAir, bool belowBrakingStart) => where switch
    {
        // Coasting up picks Entry with air and FromOrbit without; falling without air picks
        // Boostback only below the braking start. Situations not listed give null.
        CraftSituation.Orbit => LandWay.FromOrbit,
        CraftSituation.CoastingUp => hasAir ? LandWay.Entry : LandWay.FromOrbit,
        CraftSituation.FallingAir => LandWay.FromHere,
        CraftSituation.FallingNoAir => belowBrakingStart ? LandWay.Boostback : LandWay.FromOrbit,
        _ => null,
    };

    /// <summary>
    /// The way to open when the live landing phase changes; nothing when it has not changed or no way follows.
    /// </summary>
    public static LandWay? Follow(LiveLanding previous, LiveLanding live) =>
        live == previous ? null
            : live switch
            {
                LiveLanding.Boostback => LandWay.Boostback,
                LiveLanding.Entry when previous == LiveLanding.Boostback => LandWay.FromHere,
                LiveLanding.Touchdown or LiveLanding.Gfold => LandWay.FromHere,
                LiveLanding.Hover => LandWay.Hover,
                _ => null,
            };
}
