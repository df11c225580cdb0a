/*
 * Builds the belly-flop descent model from sampled simulation data: gravity parameter, site
 * radius, body rotation, atmosphere, the vehicle's mass and a body aero table. Build checks that
 * the sweep produced both a table and an atmosphere, then shifts the atmosphere to heights
 * measured from the site radius. Coefficients wraps the table in a function of Mach, angle of
 * attack and sideslip, expressed on nose, span and belly axes. AnglesNow reads the same axes from
 * the vehicle's current attitude so they can be compared with the model's state.
 */
namespace AdvancedFlightComputer.Features.Guidance;

using AdvancedFlightComputer.Guidance.Numerics.Flight;
using AdvancedFlightComputer.Guidance.Scvx.Bellyflop;
using Brutal.Numerics;
using KSA;

/// <summary>
/// The vehicle's true atmosphere, mass and aerodynamics behind one grid.
/// 
/// <para>
/// Every field here is a <i>sample</i> of the real simulation, never a re-derivation from the vehicle's shape.
/// The table is the belly-first body table from the aero sweep and the atmosphere is the sweep's own; the mass
/// and the rotation rate are KSA's.
/// </para>
/// 
/// <para>
/// <b>Held statics, on purpose.</b> The model's mass and rotation rate are frozen at whatever the vehicle weighed
/// and where it was when the model was built.
/// </para>
/// </summary>
internal static class KsaBellyflopSetup
{
    /// <summary>
    /// Builds the belly-flop model from the site frame, the vehicle's mass and the aero sweep. Null, with a reason,
    /// when there is no belly-first body table or atmosphere.
    /// </summary>
    public static BellyflopModel? Build(
        Vehicle vehicle, IParentBody parent, KsaFrameBridge.SiteFrame frame, double siteRadius,
        KsaAeroSweep.Result? aero, double3 bearingLocal, double forceScale, out System.String why)
    {
        // Stays empty when a model is returned.
        why = "";
        BodyAeroTable? table = aero?.BellyBodyAero;
        AtmosphereModel? atmosphere = aero?.Atmosphere;
        // A null aero result leaves both fields null and lands here as well.
        if (table is null || atmosphere is null) { why = "no belly-first body table"; return null; }

        // Model heights count from the site radius. For example, a site 100 m above the mean
        // radius makes h = 0 query the atmosphere at 100 m.
        double siteAltitude = siteRadius - parent.MeanRadius;
        // The body's rotation is expressed in the site frame, so the model's Coriolis and
        // centrifugal terms match the site axes.
        double3 omegaLocal = frame.VecToLocal(parent.GetAngularVelocityCci());

        // The downrange direction with a zero out-of-plane component; +X when it has none.
        double3 bearing = Double3Ex.NormalizeOrZero(new double3(bearingLocal.X, bearingLocal.Y, 0));
        // Any near-zero result after dropping the out-of-plane component falls back to +X.
        if (bearing.Length() < 0.5) bearing = new double3(1, 0, 0);

        // aero is non-null here because table came from it. Mass is floored at 1 so a zero mass
        // cannot be divided into. SpeedOfSound is passed unshifted, whereas SpeedOfSoundAt is
        // shifted by the site altitude.
        return new BellyflopModel
        {
            Mu = parent.Mu,
            BodyRadius = siteRadius,
            OmegaX = omegaLocal.X, OmegaY = omegaLocal.Y, OmegaZ = omegaLocal.Z,
            Density = h => atmosphere.Density(h + siteAltitude),
            SpeedOfSound = atmosphere.SpeedOfSound,
            SpeedOfSoundAt = h => atmosphere.SpeedOfSoundAt(h + siteAltitude),
            Mass = System.Double.Max(vehicle.TotalMass, 1.0),
            ReferenceArea = aero!.ReferenceArea,
            Coefficients = Coefficients(table),
            BearingX = bearing.X,
            BearingY = bearing.Y,
            ForceScale = forceScale,
        };
    }

    /// <summary>
    /// The table's coefficients as a function of Mach, angle of attack and sideslip, projected onto the nose, span
    /// and belly axes.
    /// </summary>
    public static BellyCoefficients Coefficients(BodyAeroTable table)
    {
        var f = table.Frame;
        double3 nose = new(f.AX, f.AY, f.AZ);
        double3 belly = new(f.LX, f.LY, f.LZ);
        // Span is belly × nose, which completes the axis set used in both the forward and the
        // reverse direction.
        double3 span = double3.Cross(belly, nose);
        return new BellyCoefficients((m, alpha, beta, out cn, out cs, out b) =>
        {
            double ta = double.Tan(alpha), tb = double.Tan(beta);
            // Builds a unit direction with components (tan α, tan β, 1) on nose, span and belly.
            // For α = 45° and β = 0, that is (nose + belly)/√2.
            double s = 1.0 / double.Sqrt(ta * ta + tb * tb + 1);
            double3 dir = ta * s * nose + tb * s * span + s * belly;
            // The table is indexed by its own angle convention, so the direction is converted back
            // through the table's frame.
            BodyAeroTable.Angles(f, dir.X, dir.Y, dir.Z, out double a, out double beta2);
            // Mach is held within the table's range rather than extrapolated.
            table.Coefficients(double.Clamp(m, table.MachMin, table.MachMax), a, beta2, out double nrm, out double sid, out double ax);
            double3 coeff = new(nrm, sid, ax);
            // The table's three coefficients are treated as one body-axis vector and projected
            // onto the model's axes.
            cn = double3.Dot(coeff, nose); cs = double3.Dot(coeff, span); b = double3.Dot(coeff, belly);
        });
    }

    /// <summary>
    /// The table frame's L components, taken as the belly axis, the same axis Coefficients uses.
    /// </summary>
    public static double3 BellyAxisBody(BodyAeroTable table)
    { var f = table.Frame; return new double3(f.LX, f.LY, f.LZ); }

    /// <summary>
    /// What the vehicle's own body axes say about angle of attack, sideslip and roll now.
    /// 
    /// <para>
    /// <b>Roll is the model's yaw</b>: the angle of the model's lift about the airstream, measured from the part of
    /// the nose that lies across the airstream, less the angle the model's own nose lies off its lift at the same
    /// flow angles; zero when the model has no axes or the nose is along the airstream.
    /// </para>
    /// </summary>
    public static (double AlphaRad, double BetaRad, double RollRad) AnglesNow(
        Vehicle vehicle, KsaFrameBridge.SiteFrame frame, BellyflopModel model, double3 bellyBody, System.ReadOnlySpan<double> x)
    {
        doubleQuat bodyToCci = KsaFrameBridge.BodyToCci(vehicle);
        // Body +X is taken as the nose and carried through CCI into the site frame; the belly
        // comes from bellyBody in the same way.
        double3 nose = Double3Ex.NormalizeOrZero(frame.VecToLocal(Double3Ex.Transform(double3.UnitX, bodyToCci)));
        double3 belly = Double3Ex.NormalizeOrZero(frame.VecToLocal(Double3Ex.Transform(bellyBody, bodyToCci)));
        double3 span = double3.Cross(belly, nose);
        V3 vel = new(x[3], x[4], x[5]);
        var (alpha, beta) = BellyflopModel.AnglesOf(vel, ToV3(nose), ToV3(span), ToV3(belly));

        double roll = 0;
        // Roll stays zero unless the model yields its lift axis and a speed.
        if (model.Axes(x, 0, 0, 0, out V3 lift, out _, out _, out double speed))
        {
            // The nose's part across the airstream, and the lift signed about the airstream from it.
            V3 airstream = vel / speed;
            // Removes the nose's component along the airstream.
            V3 across = ToV3(nose) - airstream * V3.Dot(ToV3(nose), airstream);
            // Less the angle the model's own nose lies off its lift at these flow angles (the turn that
            // carries the airstream onto the belly leans it when both are pitched and banked), so that
            // roll reads the model's yaw.
            double ta = double.Tan(alpha), tb = double.Tan(beta);
            if (across.Length > 1.0e-6)
                roll = double.Atan2(V3.Dot(V3.Cross(lift, across), airstream), V3.Dot(lift, across))
                    - double.Atan2(-ta * tb, double.Sqrt(ta * ta + tb * tb + 1) + 1 + tb * tb);
        }
        return (alpha, beta, roll);
    }

    /// <summary>
    /// Component-wise copies between the two vector types.
    /// </summary>
    public static V3 ToV3(double3 v) => new(v.X, v.Y, v.Z);
    public static double3 ToDouble3(V3 v) => new(v.X, v.Y, v.Z);
}
