/*
 * The Dual lookup of a body-axis coefficient table: the same spline as the plain lookup, with
 * each coefficient's derivative carried through Mach and both angles.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

public sealed partial class BodyAeroTable
{
    /// <summary>
    /// The three body-axis coefficients at a Mach number and the angles, with their derivatives
    /// through the inputs' D parts.
    /// </summary>
    public void Coefficients(Dual mach, Dual alphaRad, Dual betaRad,
        out Dual cx, out Dual cy, out Dual cz)
    {
        // The input order matches the fit's axes: Mach, α, β.
        Span<Dual> x = stackalloc Dual[3] { mach, alphaRad, betaRad };
        Span<Dual> o = stackalloc Dual[3];
        _c.Evaluate(x, o);
        cx = o[0];
        cy = o[1];
        cz = o[2];
    }
}
