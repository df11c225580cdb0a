/*
 * Picks the altitude an ascent hands over at, from the coast altitude setting and the aim orbit's
 * two points, and tells whether the orbit decided it. CappedByPe calls AltitudeKm and compares the
 * result with the setting, so both follow one rule.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The coast altitude an ascent hands over at on its own, and when it has.
/// </summary>
/// <remarks>
/// The settings hold the coast altitude as an altitude, and an aim point as an orbit, so the
/// hand-over is held a little below the aim orbit's lowest point.
/// </remarks>
internal static class AscentHandover
{
    /// <summary>
    /// How much of the lowest orbit point the hand-over altitude is.
    /// </summary>
    public const double PeShare = 0.75;

    /// <summary>
    /// The altitude an ascent hands over at, in kilometres above the surface.
    /// </summary>
    /// <param name="settingKm">The coast altitude setting.</param>
    /// <param name="peKm">The aim orbit's lowest point above the surface; negative when below it.</param>
    /// <param name="apKm">The aim orbit's highest point above the surface.</param>
    /// <remarks>
    /// The lower of the setting and <see cref="PeShare"/> of the lower of the two orbit points. An
    /// orbit figure that is not finite or not above the surface leaves the setting as it is; a
    /// setting that is not finite gives the orbit's figure.
    /// </remarks>
    public static double AltitudeKm( double settingKm, double peKm, double apKm )
    {
        // The lower of the two points is used, so the same figure comes out whichever order they
        // are given in: pe 30 and ap 50 give 0.75 × 30 = 22.5 km.
        var low = PeShare * Math.Min( peKm, apKm );

        // A NaN or infinite point, or a low point at or under the surface, gives no usable figure,
        // and the setting stands.
        if ( !double.IsFinite( low ) || low <= 0.0 )
        {
            return settingKm;
        }

        if ( !double.IsFinite( settingKm ) )
        {
            return low;
        }

        // With setting 40 and the orbit above, the hand-over is 22.5 km. With setting 10 it stays
        // at 10.
        return Math.Min( settingKm, low );
    }

    /// <summary>
    /// Whether the aim orbit's low point is what gave the hand-over its altitude.
    /// </summary>
    /// <param name="settingKm">The coast altitude setting.</param>
    /// <param name="peKm">The aim orbit's lowest point above the surface; negative when below it.</param>
    /// <param name="apKm">The aim orbit's highest point above the surface.</param>
    /// <returns>True when the orbit, not the setting, is the lower figure.</returns>
    public static bool CappedByPe( double settingKm, double peKm, double apKm ) =>
        AltitudeKm( settingKm, peKm, apKm ) is var altKm
        && ( altKm < settingKm || ( !double.IsFinite( settingKm ) && double.IsFinite( altKm ) ) );
}
