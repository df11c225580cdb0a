/*
 * Chooses tick steps and tick positions for plot axes, and writes the tick labels as text. A
 * caller picks a step with NiceStep, or TimeStep on a time axis, may grow the range to whole ticks
 * with Outward, then lists the ticks with Fill. The altitude axis uses RootTicks or BrokenTicks
 * instead. The label helpers go through Number, which rounds to six places before showing up to
 * three. No state is kept; the two step tables are only read.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The weighted nice scale shared by every plot's axes.
/// </summary>
/// <remarks>
/// Steps are 1, 2, 5 or 10 times a power of ten, or a rung of the time ladder on a time axis.
/// Ticks fall on whole multiples of the step, with a tiny relative tolerance absorbing float
/// rounding, and numbers are written without a trailing ".0".
/// </remarks>
internal static class AxisTicks
{
    /// <summary>
    /// Seconds in one day: the last rung of the time ladder, and the unit of the day steps past it.
    /// </summary>
    private const double SecondsPerDay = 86400.0;

    /// <summary>
    /// The 1-2-5-10 step that puts at most <paramref name="most"/> ticks across <paramref name="span"/>.
    /// </summary>
    /// <param name="span">High minus low of the axis.</param>
    /// <param name="most">The most ticks the axis will carry.</param>
    /// <returns>The smallest nice step that still clears the span.</returns>
    public static double NiceStep( double span, int most )
    {
        // A span that is zero, negative or NaN, or a tick count under one, gets a step of 1. The
        // negated test is what sends NaN to this branch.
        if ( !( span > 0.0 ) || most < 1 )
        {
            return 1.0;
        }

        // The smallest step that keeps the ticks within most: span 730 with most 5 wants 146.
        var wanted = span / most;

        // The power of ten at or below wanted: 146 gives 100.
        var magnitude = Math.Pow( 10.0, Math.Floor( Math.Log10( wanted ) ) );

        foreach ( var mantissa in Mantissas )
        {
            // The first mantissa whose step reaches wanted wins, with a relative hair of slack so
            // that float rounding just under it still counts. For 146 that is 2 × 100 = 200.
            if ( mantissa * magnitude >= wanted * ( 1.0 - 1e-9 ) )
            {
                return mantissa * magnitude;
            }
        }

        // Reached only if rounding leaves even mantissa 10 short of wanted.
        return 10.0 * magnitude;
    }

    /// <summary>
    /// The time ladder: whole seconds, then minutes, then hours, then whole days times a nice multiple.
    /// </summary>
    /// <param name="span">High minus low of the axis, in seconds.</param>
    /// <param name="most">The most ticks the axis will carry.</param>
    /// <returns>The smallest step from the ladder that clears the span.</returns>
    public static double TimeStep( double span, int most )
    {
        if ( !( span > 0.0 ) || most < 1 )
        {
            return 1.0;
        }

        var wanted = span / most;

        foreach ( var step in TimeSteps )
        {
            // Takes the first rung at least wanted: span 3600 with most 5 wants 720 and gets 900.
            if ( step >= wanted )
            {
                return step;
            }
        }

        // Past one day, the span in days gets a 1-2-5-10 step. A span of 30 days with most 4 wants
        // 7.5 days and gets 10 days, which is 864000 s.
        return SecondsPerDay * NiceStep( span / SecondsPerDay, most );
    }

    /// <summary>
    /// Every tick of the step a range holds, value zero written as zero.
    /// </summary>
    /// <param name="lo">The lowest value the range holds.</param>
    /// <param name="hi">The highest value the range holds.</param>
    /// <param name="step">The ladder step.</param>
    /// <param name="ticks">Where the ticks go; filling stops when it is full.</param>
    /// <returns>The number written; zero for no usable step or a bad range.</returns>
    /// <remarks>
    /// The first multiple and the top are found with a rounding of a hair, so a value that sits
    /// on a multiple but comes out one bit off is still ticked.
    /// </remarks>
    public static int Fill( double lo, double hi, double step, Span<double> ticks )
    {
        if ( !( step > 0.0 ) || !( hi >= lo ) || !double.IsFinite( lo ) || !double.IsFinite( hi ) )
        {
            return 0;
        }

        // The lowest multiple of step at or above lo. The hair keeps lo = 0.30000000000000004 with
        // step 0.1 at 0.3 instead of rounding it up to 0.4.
        var first = Math.Ceiling( lo / step - 1e-9 ) * step;

        var written = 0;

        // The span's length caps the count, so a wide range against a tiny step fills only what
        // fits, and no error is raised.
        while ( written < ticks.Length )
        {
            // Each tick comes from first by one multiplication rather than repeated addition, so
            // rounding error does not pile up along the axis.
            var value = first + written * step;

            // The top uses the same slack: lo 0, hi 1 and step 0.25 write 0, 0.25, 0.5, 0.75 and
            // 1.
            if ( value > hi + step * 1e-9 )
            {
                break;
            }

            // A value within a billionth of a step of zero is written as exactly 0.0, so its label
            // reads 0 rather than a tiny leftover.
            ticks[ written++ ] = Math.Abs( value ) < step * 1e-9 ? 0.0 : value;
        }

        return written;
    }

    /// <summary>
    /// The highest step multiple at or below the range's low end and the lowest at or above its high end.
    /// </summary>
    /// <param name="lo">The lowest value of the range.</param>
    /// <param name="hi">The highest value of the range.</param>
    /// <param name="step">The ladder step of the axis.</param>
    /// <returns>The range grown out to whole ticks; the range back for no usable step.</returns>
    public static ( double Lo, double Hi ) Outward( double lo, double hi, double step ) =>
        !( step > 0.0 ) ? (lo, hi) : (Math.Floor( lo / step + 1e-9 ) * step, Math.Ceiling( hi / step - 1e-9 ) * step);

    /// <summary>
    /// The four square-root ticks of the altitude broken axis.
    /// </summary>
    /// <param name="top">The top of the square-root scale, in metres.</param>
    /// <param name="ticks">Zero, a sixteenth, a quarter and the whole of the top.</param>
    /// <returns>Four, and zero for no usable top.</returns>
    public static int RootTicks( double top, Span<double> ticks )
    {
        // Without room for all four ticks, nothing is written rather than a partial set.
        if ( !( top > 0.0 ) || ticks.Length < 4 )
        {
            return 0;
        }

        ticks[ 0 ] = 0.0;
        // On a square-root scale, a sixteenth and a quarter of the top sit at a quarter and at
        // half of the axis. A top of 50000 gives 3125 and 12500, rounded to 3000 and 10000.
        ticks[ 1 ] = OneFigure( top / 16.0 );
        ticks[ 2 ] = OneFigure( top / 4.0 );
        ticks[ 3 ] = OneFigure( top );

        return 4;
    }

    /// <summary>
    /// The ticks of the altitude broken axis.
    /// </summary>
    /// <param name="near">The top of the linear part, in metres.</param>
    /// <param name="far">The top of the axis, in metres.</param>
    /// <param name="ticks">Where they go.</param>
    /// <returns>The linear part's nice ticks, then every power of ten above it up to the top.</returns>
    public static int BrokenTicks( double near, double far, Span<double> ticks )
    {
        if ( !( near > 0.0 ) )
        {
            return 0;
        }

        // The linear part gets at most three nice ticks from zero: near 2000 wants 666.7, gets a
        // step of 1000, and ticks 0, 1000 and 2000.
        var written = Fill( 0.0, near, NiceStep( near, most: 3 ), ticks );

        // The hair added before rounding up makes an exact power start one decade higher. Near
        // 1000 and near 2000 both start at 10000.
        var ten = Math.Pow( 10.0, Math.Ceiling( Math.Log10( near ) + 1e-9 ) );

        while ( ten <= far && written < ticks.Length )
        {
            // Only powers above the linear part are added: near 2000 with far 1e6 adds 10000,
            // 100000 and 1000000.
            if ( ten > near )
            {
                ticks[ written++ ] = ten;
            }

            ten *= 10.0;
        }

        return written;
    }

    /// <summary>
    /// A value rounded to one figure, so the square-root ticks carry no float noise.
    /// </summary>
    /// <param name="v">The value.</param>
    /// <returns>The value rounded to a figure, zero for none.</returns>
    private static double OneFigure( double v )
    {
        if ( !( v > 0.0 ) )
        {
            return 0.0;
        }

        var magnitude = Math.Pow( 10.0, Math.Floor( Math.Log10( v ) ) );

        // Rounds to one significant figure: 3125 has a magnitude of 1000 and becomes 3000.
        return Math.Round( v / magnitude ) * magnitude;
    }

    /// <summary>
    /// A number with no trailing zeros, up to three decimals.
    /// </summary>
    public static string Number( double v ) => Math.Round( v, 6 ).ToString( "0.###", Fmt.Inv );

    /// <summary>
    /// A length in kilometres, or zero.
    /// </summary>
    public static string Km( double km ) => km == 0.0 ? "0" : $"{Number( km )} km";

    /// <summary>
    /// A distance, in kilometres from a thousand metres up.
    /// </summary>
    public static string Distance( double meters ) =>
        meters == 0.0 ? "0" : Math.Abs( meters ) < 1000.0 ? $"{Number( meters )} m" : $"{Number( meters / 1000.0 )} km";

    /// <summary>
    /// A span of time, with a whole-unit value written bare.
    /// </summary>
    public static string Time( double seconds )
    {
        if ( seconds == 0.0 )
        {
            return "0";
        }

        var text = Fmt.Time( seconds );

        // Drops a four-character trailing " 00s" or " 00m", so a value whose last unit is zero is
        // written without it. Only the text is checked.
        return text.EndsWith( " 00s", StringComparison.Ordinal ) || text.EndsWith( " 00m", StringComparison.Ordinal )
            ? text[ ..^4 ]
            : text;
    }

    /// <summary>
    /// An angle in degrees.
    /// </summary>
    public static string Degrees( double deg ) => $"{Number( deg )} deg";

    /// <summary>
    /// A percentage.
    /// </summary>
    public static string Percent( double percent ) => $"{Number( percent )} %";

    /// <summary>
    /// Mantissa 10 is the last rung, so a wanted just under the next power of ten maps to that
    /// power.
    /// </summary>
    private static readonly double[] Mantissas = [ 1.0, 2.0, 5.0, 10.0 ];

    /// <summary>
    /// The rungs divide evenly into minutes, hours and the day: 15 and 30 s, then 5, 10, 15 and 30
    /// min, then 1, 2, 3, 6 and 12 h, ending at one day.
    /// </summary>
    private static readonly double[] TimeSteps =
    [
        1.0, 2.0, 5.0, 10.0, 15.0, 30.0, 60.0, 120.0, 300.0, 600.0, 900.0, 1800.0,
        3600.0, 7200.0, 10_800.0, 21_600.0, 43_200.0, SecondsPerDay,
    ];
}
