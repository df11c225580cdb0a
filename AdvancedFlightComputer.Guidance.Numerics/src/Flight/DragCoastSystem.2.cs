namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// Ballistic (or gliding) coast in planet-centered inertial axes — an
/// <see cref="IOdeSystem"/> the impact propagation runs RK4 on, evaluated
/// over <see cref="Dual"/> so one propagation yields the final state and
/// its sensitivity to a seeded input at once. Gravity: point mass. Drag:
/// on the atmosphere-fixed velocity (inertial minus ω×r, spin about the
/// z-axis). Optional glide: a lift force perpendicular to the relative
/// velocity, in the plane of that velocity and the radial direction.
/// </summary>
public struct DragCoastSystem : IOdeSystem
{
    public double Mu;                          // gravitational parameter, m³/s²
    public double OmegaZ;                      // planet spin rate, rad/s
    public double MeanRadius;
    public double AreaOverMass;                // A/m, m²/kg
    public double Alpha;                       // angle of attack (glide), rad
    public AeroTable? Table;                   // drag coefficient CD(M, α)
    public AtmosphereModel? Atmosphere;
    public AeroTable? LiftTable;               // lift coefficient CL(M, α), optional

    private const double LiftDirectionFloor = 0.05; // softening of the lift direction length

    public readonly bool HasDrag => Table is not null && Atmosphere is not null;

    public readonly void Derivative(Dual t, System.ReadOnlySpan<Dual> x, System.Span<Dual> dx)
    {
        // x = [rx,ry,rz,vx,vy,vz] inertial
        Dual rx = x[0], ry = x[1], rz = x[2];
        Dual vx = x[3], vy = x[4], vz = x[5];

        dx[0] = vx;
        dx[1] = vy;
        dx[2] = vz;

        // Point-mass gravity
        const double small = 1e-12;
        Dual r2 = rx * rx + ry * ry + rz * rz + (Dual)small;
        Dual r = Dual.Sqrt(r2);
        Dual mu_over_r3 = (Dual)(-Mu) / (r2 * r);

        dx[3] = mu_over_r3 * rx;
        dx[4] = mu_over_r3 * ry;
        dx[5] = mu_over_r3 * rz;
        if (!HasDrag) return;

        // Atmosphere-fixed velocity: inertial - ω × r
        Dual fx = vx + (Dual)OmegaZ * ry;
        Dual fy = vy - (Dual)OmegaZ * rx;
        Dual fz = vz;

        Dual fv2 = fx * fx + fy * fy + fz * fz + (Dual)1e-18;
        Dual fl = Dual.Sqrt(fv2);
        Dual altitude = r - (Dual)MeanRadius;
        Dual rho = Atmosphere!.Density(altitude);
        if (rho.V == 0.0) return; // above the model cutoff: exactly the no-drag branch

        Dual mach = fl / (Dual)Atmosphere.SpeedOfSound;
        Dual cd = Table!.Cd(mach, new Dual(Alpha, 0.0));
        Dual drag = (Dual)0.5 * rho * fl * cd * (Dual)AreaOverMass;
        dx[3] -= drag * fx;
        dx[4] -= drag * fy;
        dx[5] -= drag * fz;

        if (LiftTable is null || Alpha == 0.0)
        {
            return;
        }

        Dual liftMach = mach.V < LiftTable.MachMin ? new Dual(LiftTable.MachMin, 0.0)
                        : mach.V > LiftTable.MachMax ? new Dual(LiftTable.MachMax, 0.0) : mach;
        Dual cl = LiftTable.Cd(liftMach, new Dual(Alpha, 0.0));
        if (cl.V < 0.0) cl = -cl;

        Dual bx = rx / r, by = ry / r, bz = rz / r;
        Dual ux = fx / fl, uy = fy / fl, uz = fz / fl;
        Dual dotV = bx * ux + by * uy + bz * uz;
        Dual sx = bx - dotV * ux, sy = by - dotV * uy, sz = bz - dotV * uz;
        Dual sLen = Dual.Sqrt(sx * sx + sy * sy + sz * sz + (Dual)(LiftDirectionFloor * LiftDirectionFloor));
        Dual liftQ = (Dual)0.5 * rho * fv2 * cl * (Dual)AreaOverMass / sLen;
        dx[3] += liftQ * sx;
        dx[4] += liftQ * sy;
        dx[5] += liftQ * sz;
    }
}
