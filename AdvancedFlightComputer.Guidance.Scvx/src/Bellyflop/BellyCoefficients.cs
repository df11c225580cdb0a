namespace AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

/// <summary>The table lookup the descent evaluates against: returns the three axial coefficients
/// at a Mach and the flow angles, ready to accept the exact function or an interpolant over the
/// same table.</summary>
public delegate void BellyCoefficients(double mach, double alphaRad, double betaRad,
    out double cNose, out double cSpan, out double cBelly);
