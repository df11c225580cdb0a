/*
 * Gathers the captions of the console's foldable sections in one place, so every use of a fold
 * shows the same label. All captions are upper case, and a new fold should follow that to match
 * the rest. Several constants show a caption unlike their name, so a search for on-screen text
 * finds the value, not the identifier.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal static class FoldNames
{
    public const string Plane = "PLANE";
    public const string Insertion = "INSERTION";
    public const string Turn = "TURN";
    /// <summary>
    /// The name says convex plan but the caption reads SOLVED; code refers to the name while users
    /// see the caption.
    /// </summary>
    public const string ConvexPlan = "SOLVED";
    public const string InMap = "SHOW IN MAP";
    public const string VehicleHeight = "COM";
    public const string Approach = "APPROACH";
    public const string Burn = "BURN";
    public const string Glide = "GLIDE";
    public const string BurnLimit = "BURN LIMIT";
    public const string HoverLimits = "HOVER LIMITS";
    public const string InWorld = "SHOW IN WORLD";
    public const string Search = "SEARCH";
    public const string Site = "SITE";
    public const string Passes = "PASSES";
    public const string Split = "PER PASS";
    public const string CraftTarget = "CRAFT TARGET";
    public const string FlightTime = "TOF";
    public const string Flyby = "FLYBY";
    public const string Allocator = "THRUSTER MIX";
    public const string Attitude = "ATTITUDE";
    /// <summary>
    /// The two craft folds differ: ThisCraft heads the per-craft switches, while NewCraft heads the
    /// defaults for craft not yet set up.
    /// </summary>
    public const string ThisCraft = "GNC SWITCHES";
    public const string NewCraft = "DEFAULTS FOR NEW CRAFT";
    public const string FlightPlan = "FLIGHT PLAN";
    public const string Distance = "DISTANCE";
    public const string Terrain = "TERRAIN";
    public const string TelemetryLog = "TELEMETRY LOG";
    public const string Impact = "IMPACT";
    public const string Feasibility = "FEASIBILITY";
    public const string Deorbit = "DEORBIT";
    public const string Bank = "BANK";
    public const string EntryAim = "ENTRY AIM";
}
