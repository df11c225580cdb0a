namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// Powered flight in planet-centered inertial axes: point-mass gravity,
/// thrust along a direction that varies linearly in time, constant mass
/// flow, and drag on the atmosphere-fixed velocity. The state is
/// [rx,ry,rz,vx,vy,vz,m]. The thrust direction is L + t·D, normalized;
/// the angle of attack for the drag lookup is the angle between that
/// direction and the atmosphere-fixed velocity.
/// </summary>
public struct PoweredBurnSystem : IOdeSystem
{
    public const int N = 7;

    public double Mu;
    public double OmegaZ;
    public double MeanRadius;
    public double ReferenceArea;
    public double Thrust;                 // thrust, N
    public double MassFlow;               // propellant flow dm/dt, kg/s
    public AeroTable? Table;              // drag coefficient CD(M, α)
    public AtmosphereModel? Atmosphere;
    public double GlideAlpha;              // glide angle of attack, rad
    public AeroTable? LiftTable;           // lift coefficient CL(M, α) for glide

    // Thrust direction law: L + t·D.
    public Dual Lx, Ly, Lz; // thrust direction at t = 0
    public Dual Dx, Dy, Dz; // rate of change of the thrust direction

    public readonly bool HasDrag => Table is not null && Atmosphere is not null;

    public readonly void Derivative(Dual t, System.ReadOnlySpan<Dual> x, System.Span<Dual> dx)
    {
        // State: x = [rx, ry, rz, vx, vy, vz, m] inertial.
        Dual rx = x[0], ry = x[1], rz = x[2];
        Dual vx = x[3], vy = x[4], vz = x[5];
        Dual mv = x[6];

        dx[0] = vx; dx[1] = vy; dx[2] = vz;

        // Point-mass gravity.
        Dual r2 = rx * rx + ry * ry + rz * rz + (Dual)1e-12;
        Dual r = Dual.Sqrt(r2);
        Dual mu_over_r3 = (Dual)(-Mu) / (r2 * r);
        dx[3] = mu_over_r3 * rx; dx[4] = mu_over_r3 * ry; dx[5] = mu_over_r3 * rz;

        // Thrust direction: linear in t, normalized.
        Dual tx = Lx + Dx * t;
        Dual ty = Ly + Dy * t;
        Dual tz = Lz + Dz * t;
        Dual tlen = Dual.Sqrt(tx * tx + ty * ty + tz * tz + (Dual)1e-18);
        tx /= tlen;
        ty /= tlen;
        tz /= tlen;

        // Thrust acceleration T/m along the thrust direction; mass
        // decreases at the constant flow rate.
        Dual acc = (Dual)Thrust / mv;
        dx[3] += acc * tx;
        dx[4] += acc * ty;
        dx[5] += acc * tz;
        dx[6] = new Dual(-MassFlow, 0.0);

        // Drag on the atmosphere-fixed velocity.
        if (!HasDrag) return;

        Dual fx = vx + (Dual)OmegaZ * ry;
        Dual fy = vy - (Dual)OmegaZ * rx;
        Dual fz = vz;
        Dual fv2 = fx * fx + fy * fy + fz * fz + (Dual)1e-18;
        Dual fl = Dual.Sqrt(fv2);
        Dual altitude = r - (Dual)MeanRadius;
        Dual rho = Atmosphere!.Density(altitude);
        if (rho.V == 0.0) return; // above the model cutoff: exactly the no-drag branch

        // Angle of attack between the thrust axis and the atmosphere-fixed
        // velocity, as atan2(|cross|, dot) of the two unit vectors.
        Dual ux = fx / fl, uy = fy / fl, uz = fz / fl;
        Dual cdotx = -(tx * ux + ty * uy + tz * uz);
        Dual cx = -(ty * uz - tz * uy);
        Dual cy = -(tz * ux - tx * uz);
        Dual cz = -(tx * uy - ty * ux);
        Dual alpha = Dual.Atan2(Dual.Sqrt(cx * cx + cy * cy + cz * cz + (Dual)1e-18), cdotx);

        Dual mach = fl / (Dual)Atmosphere.SpeedOfSound;
        Dual cd = Table!.Cd(mach, alpha);
        // Drag acceleration −½ρ|v|·CD·A/m along the atmosphere-fixed velocity.
        Dual drag = (Dual)(-0.5) * rho * Dual.Sqrt(fv2) * cd * (Dual)ReferenceArea / mv;
        dx[3] += drag * fx;
        dx[4] += drag * fy;
        dx[5] += drag * fz;
    }
}
