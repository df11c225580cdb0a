/*
 * Turns the facts of each planned burn into the cells and colour marks of one row of a five-column
 * burn table, and holds the small decisions the list and its card share. Row builds the cells from
 * Label, In, Fmt.Dv and Who, plus a fuel text the caller has already made with EngineFuel or
 * RcsFuel. MarksOf adds the same row's ink marks to a list the caller owns. RcsTakes,
 * RcsPictureShows, Charge, EmptyNext and ListShowsWhileFlying are plain yes-or-no and value rules
 * with no state. WhoColumn and FuelColumn must stay in step with Heads: column 3 is BY and column
 * 4 is FUEL.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// What goes on one row of the burn options list.
/// </summary>
/// <remarks>
/// A row tells when a burn comes, what it takes, who runs it and what it costs in propellant.
/// The "who" is either the stock program, its engines fired on the clock, or the flight
/// computer's own reaction control system pass.
/// </remarks>
internal static class BurnList
{
    /// <summary>
    /// The "who" of a burn the stock program runs.
    /// </summary>
    public const string Stock = "STOCK AUTO";

    /// <summary>
    /// The "who" of a burn the own reaction control system runs.
    /// </summary>
    public const string Rcs = "AFC RCS";

    /// <summary>
    /// The column a swatch and its fuel colouring go on, one row at a time.
    /// </summary>
    private const int WhoColumn = 3;

    /// <summary>
    /// The fuel column.
    /// </summary>
    private const int FuelColumn = 4;

    /// <summary>
    /// The row a burn's payer and its decorations belong on, told apart by their ink.
    /// </summary>
    /// <param name="row">The row.</param>
    /// <param name="chosen">This burn is the one the computer flies.</param>
    /// <param name="rcs">The reaction control system runs this burn.</param>
    /// <param name="fuelShort">The payer has too little propellant for the burn.</param>
    /// <param name="marks">Where the row's marks go.</param>
    /// <remarks>
    /// The "who" column has the reaction control system's ink when the RCS runs the burn and the
    /// engine ink otherwise.
    /// </remarks>
    public static void MarksOf( int row, bool chosen, bool rcs, bool fuelShort,
        List<TableMark> marks )
    {
        // MarksOf only appends and never clears marks. Each call adds one who mark for the row,
        // plus one more when the fuel is short, so a caller building a whole table passes the same
        // list for every row.
        marks.Add( new TableMark( row, WhoColumn, rcs ? TableInk.Rcs : TableInk.Engine ) );

        // A short fuel column takes the selected ink on the row the computer flies, the warning
        // ink on every other row.
        if ( fuelShort )
        {
            // A payer with enough propellant gets no fuel mark, so that cell keeps the table's
            // plain ink.
            marks.Add( new TableMark( row, FuelColumn, chosen ? TableInk.Selected : TableInk.Warning ) );
        }
    }

    /// <summary>
    /// The column the engine swatches sit on, for locating a settled one over the table.
    /// </summary>
    public static int FuelSwatchColumn => FuelColumn;

    /// <summary>
    /// A row's name: "PASS n" for a pass, "NEXT" for the first row, "2" on up for the rest.
    /// </summary>
    /// <param name="index">The row's position, where zero is the next.</param>
    /// <param name="pass">The pass number of the row, one on up; zero for none.</param>
    public static string Label( int index, int pass ) =>
        pass > 0 ? $"PASS {pass.ToString( Fmt.Inv )}" : index == 0 ? "NEXT" : (index + 1).ToString( Fmt.Inv );

    /// <summary>
    /// How long until a burn.
    /// </summary>
    /// <param name="seconds">The time; zero or less for one already under way or past.</param>
    /// <param name="flies">The reaction control system runs this burn.</param>
    /// <remarks>
    /// A burn the reaction control system runs with no time left reads "NOW" rather than "PAST".
    /// </remarks>
    public static string In( double seconds, bool flies ) =>
        seconds > 0.0 ? Fmt.Time( seconds ) : flies ? "NOW" : "PAST";

    /// <summary>
    /// The "who" of a burn.
    /// </summary>
    /// <param name="rcs">The reaction control system runs it.</param>
    public static string Who( bool rcs ) => rcs ? Rcs : Stock;

    /// <summary>
    /// The "fuel" text of a burn a propulsion engine runs.
    /// </summary>
    /// <param name="stages">The vehicle's stages.</param>
    /// <param name="pay">The burn's stock pay.</param>
    /// <remarks>
    /// A shortfall of more than half a metre a second is shown in place of the paying stage.
    /// </remarks>
    public static string EngineFuel( StageFuel[] stages, in BurnPay pay )
    {
        // With no stages, the fuel cell is empty even when a shortfall is set.
        if ( stages.Length == 0 )
        {
            return "";
        }

        // A shortfall above 0.5 m/s comes first and is rounded to whole metres a second, so 12.4
        // reads "~12 m/s SHORT", while 0.4 is not shown. Without a shortfall, a FirstStage below
        // zero leaves the cell blank. Otherwise the cell names the payer from BurnBudget.Payer and
        // the propellant mass, as in "payer, ~mass".
        return pay.ShortMs > 0.5 ? string.Create( Fmt.Inv, $"~{pay.ShortMs:F0} m/s SHORT" ) :
            pay.FirstStage < 0 ? "" :
            $"{BurnBudget.Payer( stages, in pay )}, ~{Fmt.Mass( pay.PropellantKg )}";
    }

    /// <summary>
    /// The "fuel" text of a burn only reaction control runs, and what it costs in its own
    /// propellant.
    /// </summary>
    /// <param name="kg">
    /// What the burn would cost; a value that is not finite writes no cost at all.
    /// </param>
    public static string RcsFuel( double kg ) =>
        double.IsFinite( kg ) ? $"RCS, ~{Fmt.Mass( kg )}" : "RCS";

    /// <summary>
    /// A burn's list cells: when it comes, and what it costs in which propellant.
    /// </summary>
    /// <param name="index">The row's position, where zero is the next.</param>
    /// <param name="pass">The burst it is a pass of, one on up, zero none.</param>
    /// <param name="seconds">How long until it.</param>
    /// <param name="flies">The reaction control system flies it now.</param>
    /// <param name="dvMs">Its effective delta-V in metres per second.</param>
    /// <param name="rcs">The reaction control system runs it.</param>
    /// <param name="fuel">The "fuel" column's own text, already built.</param>
    public static string[] Row( int index, int pass, double seconds, bool flies, double dvMs, bool rcs, string fuel ) =>
        [ Label( index, pass ), In( seconds, flies ), Fmt.Dv( dvMs ), Who( rcs ), fuel ];

    /// <summary>
    /// The header's names, in the columns' order.
    /// </summary>
    public static readonly string[] Heads =
    [
        "BURN",
        "IN",
        "DV",
        "BY",
        "FUEL",
    ];

    /// <summary>
    /// Whether the reaction control system runs a burn, decided once for the list and the card.
    /// </summary>
    /// <param name="rcsFlies">The burn falls past the engines' reach and the RCS flies it.</param>
    /// <param name="rcsOnly">A resolved intent names the RCS as the only way the burn can be flown.</param>
    /// <param name="resolvesToRcs">The flown branch is the one that can spend RCS.</param>
    /// <param name="canTranslate">The craft translates in pitch and yaw at all, so RCS can steer it.</param>
    public static bool RcsTakes( bool rcsFlies, bool rcsOnly, bool resolvesToRcs, bool canTranslate ) =>
        rcsFlies || rcsOnly || ( resolvesToRcs && canTranslate );

    /// <summary>
    /// What a burn costs against the flight plan's time.
    /// </summary>
    /// <param name="seconds">How long until the burn; zero or less is under way now.</param>
    /// <param name="flies">The reaction control system runs the burn.</param>
    /// <param name="dvMs">The burn's effective delta-V.</param>
    /// <param name="toGoMs">The delta-V left to go on the whole correction.</param>
    /// <returns>
    /// The delta-V left to go for a burn the reaction control system runs, the burn's own
    /// delta-V for one still ahead, and nothing for one already under way.
    /// </returns>
    public static double Charge( double seconds, bool flies, double dvMs, double toGoMs )
    {
        // A burn the reaction control system runs is charged all that is left to go.
        if ( flies )
        {
            // seconds is not looked at on this path, so an RCS burn already under way is still
            // charged all that is left. An engine burn in the same spot is charged nothing.
            return toGoMs;
        }

        // An engine burn still ahead costs its own delta-V. At zero seconds or less it counts as
        // begun: seconds 0 with dvMs 120 gives 0.
        return seconds > 0.0 ? dvMs : 0.0;
    }

    /// <summary>
    /// Whether the list draws a burn's own attitude picture for the reaction control system.
    /// </summary>
    /// <param name="rcsFlies">The burn falls past the engines' reach.</param>
    /// <param name="resolvesToRcs">The flown branch is the one that can spend RCS.</param>
    /// <param name="canTranslate">The craft translates in pitch and yaw at all.</param>
    public static bool RcsPictureShows( bool rcsFlies, bool resolvesToRcs, bool canTranslate ) =>
        rcsFlies || ( resolvesToRcs && canTranslate );

    /// <summary>
    /// Where an empty list hands over to, by where the craft is.
    /// </summary>
    /// <param name="where">The craft's situation.</param>
    /// <remarks>
    /// On the ground it is the launch page, falling it is the landing page, escaping it is the
    /// transfer page, and anywhere else the orbit page.
    /// </remarks>
    public static ConsolePage EmptyNext( CraftSituation where ) => where switch
    {
        // Every situation not named in an arm below falls through the discard arm to the orbit
        // page.
        CraftSituation.Ground => ConsolePage.Launch,

        // Falling has no burn at all, with or without air.
        CraftSituation.FallingAir or CraftSituation.FallingNoAir => ConsolePage.Land,

        // A hyperbolic branch is how a leave has always been shown.
        CraftSituation.Escaping => ConsolePage.Transfer,

        _ => ConsolePage.Orbit,
    };

    /// <summary>
    /// Whether the list shows while the craft is flying: once there is more than one burn.
    /// </summary>
    /// <param name="rows">The number of burns the list holds.</param>
    /// <remarks>
    /// A flight plan of one burn shows its time alone; a list adds nothing to one row.
    /// </remarks>
    public static bool ListShowsWhileFlying( int rows ) => rows > 1;
}
