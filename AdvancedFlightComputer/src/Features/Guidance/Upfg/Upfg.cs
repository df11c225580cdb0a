/*
 * The unified powered flight guidance iteration: from the vehicle's position, velocity and mass and
 * its stages (UpfgVehicle), the thrust direction and time-to-go that carry it to a target radius,
 * speed and flight-path angle in a target plane. Each call is one pass: the velocity-to-be-gained is
 * corrected by the velocity sensed since the last pass, the burn time follows from the stages'
 * rocket equations, the thrust integrals give the steering law (a direction that turns at a
 * constant rate), the gravity along the burn is taken from a conic coast (the conic state
 * extrapolation, whose iteration state CseState carries between passes), and the cutoff point is
 * predicted and moved onto the target.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Guidance.Upfg;

/// <summary>Where the burn ends: radius, speed and flight-path angle, in the plane normal to −Iy.</summary>
public readonly record struct UpfgTarget(double Radius, double Speed, double AngleRad, double3 Iy);

/// <summary>What one pass carries to the next.</summary>
public struct UpfgMemory
{
    public CseState Cse;
    public double3 RBias, Rd, RGrav, V, Vgo;
    public double Tgo, Time;
    public bool Ready;
}

/// <summary>The answer of one pass: the unit thrust direction, time-to-go and whether it settled.</summary>
public readonly record struct UpfgSteer(double3 Direction, double Tgo, double3 Vgo, bool Converged);

public static class Upfg
{
    private const double G0 = 9.80665;

    /// <summary>
    /// One guidance pass at time <paramref name="t"/> with the vehicle at <paramref name="r"/>,
    /// <paramref name="v"/>, mass <paramref name="mass"/>; the first stage of <paramref name="vehicle"/>
    /// is the one burning. Converged when time-to-go moved by under 1% since the last pass.
    /// </summary>
    public static UpfgSteer Step(UpfgVehicle vehicle, UpfgTarget target, double mu, double3 r, double3 v,
        double mass, double t, ref UpfgMemory mem)
    {
        if (!mem.Ready) Seed(target, mu, r, v, t, ref mem);

        // Velocity gained since the last pass comes off the velocity still to gain.
        double dt = t - mem.Time;
        mem.Vgo -= v - mem.V;
        double vgoMag = mem.Vgo.Length();

        // Burn time per stage from the rocket equation, the last stage cut where vgo is met.
        int n = vehicle.Stages.Count;
        var tb = new double[n];
        var ve = new double[n];
        var tau = new double[n];
        var lj = new double[n];
        double lSum = 0;
        int last = n - 1;
        for (int i = 0; i < n; i++)
        {
            var s = vehicle.Stages[i];
            ve[i] = Math.Max(s.Isp * G0, 1.0);
            double m0 = i == 0 ? mass : s.MassTotal;
            double thrust = Math.Max(s.Thrust, 1e-9);
            tau[i] = ve[i] * m0 / thrust;
            double mdot = thrust / ve[i];
            tb[i] = Math.Max(0.0, s.MassTotal - s.MassDry) / mdot;
            lj[i] = tb[i] < tau[i] ? ve[i] * Math.Log(tau[i] / (tau[i] - tb[i])) : double.PositiveInfinity;
            if (lSum + lj[i] >= vgoMag || i == n - 1)
            {
                double lLeft = Math.Max(vgoMag - lSum, 0.0);
                tb[i] = tau[i] * (1.0 - Math.Exp(-lLeft / ve[i]));
                lj[i] = lLeft;
                last = i;
                break;
            }
            lSum += lj[i];
        }

        // Thrust integrals over the stages that burn.
        double L = 0, J = 0, S = 0, Q = 0, H = 0, P = 0, tgo = 0;
        for (int i = 0; i <= last; i++)
        {
            double b = tb[i];
            double li = lj[i];
            double ji = tau[i] * li - ve[i] * b;
            double si = -ji + b * li;
            double qi = si * tau[i] - 0.5 * ve[i] * b * b;
            double pi = qi * tau[i] - ve[i] * b * b * b / 6.0;
            double hi = ji * tau[i] - qi;
            double lPrev = L, jPrev = J, hPrev = H;
            L += li;
            J += ji + li * tgo;
            S += si + lPrev * b;
            // The stage starts tgo into the burn: its integrals are shifted by that offset.
            Q += qi + si * tgo + jPrev * b;
            P += pi + 2.0 * qi * tgo + si * tgo * tgo + hPrev * b;
            tgo += b;
            H = J * tgo - Q;
        }
        if (!(L > 0) || !(J > 0) || !(tgo > 0))
        {
            mem.V = v;
            mem.Time = t;
            return new UpfgSteer(double3.NormalizeOrZero(mem.Vgo), 0.0, mem.Vgo, false);
        }

        // Steering: a direction that turns at a constant rate about lambda.
        double3 lambda = mem.Vgo / vgoMag;
        if (mem.Tgo > 0) mem.RGrav = mem.RGrav * (tgo / mem.Tgo) * (tgo / mem.Tgo);
        double3 rgo = mem.Rd - (r + v * tgo + mem.RGrav);
        double3 iz = double3.Normalize(double3.Cross(mem.Rd, target.Iy));
        double3 rgoxy = rgo - double3.Dot(iz, rgo) * iz;
        double lz = double3.Dot(lambda, iz);
        double rgoz = Math.Abs(lz) > 1e-9 ? (S - double3.Dot(lambda, rgoxy)) / lz : double3.Dot(iz, rgo);
        rgo = rgoxy + rgoz * iz + mem.RBias;
        double lambdaDe = Q - S * J / L;
        double3 lambdaDot = Math.Abs(lambdaDe) > 1e-9 ? (rgo - S * lambda) / lambdaDe : double3.Zero;
        double3 iF = double3.Normalize(lambda - lambdaDot * (J / L));
        double phi = Math.Acos(Math.Clamp(double3.Dot(iF, lambda), -1.0, 1.0));
        double phiDot = -phi * L / J;
        double3 vThrust = (L - 0.5 * L * phi * phi - J * phi * phiDot - 0.5 * H * phiDot * phiDot) * lambda;
        double3 rThrust = (S - 0.5 * S * phi * phi - Q * phi * phiDot - 0.5 * P * phiDot * phiDot) * lambda
            - (S * phi + Q * phiDot) * double3.NormalizeOrZero(lambdaDot);
        double3 vBias = mem.Vgo - vThrust;
        mem.RBias = rgo - rThrust;

        // Gravity over the burn, from a coast of the burn's mean state.
        double3 rc1 = r - rThrust / 10.0 - vThrust * (tgo / 30.0);
        double3 vc1 = v + rThrust * (1.2 / tgo) - vThrust / 10.0;
        var (rc2, vc2) = Conic.Extrapolate(mu, rc1, vc1, tgo, ref mem.Cse);
        double3 vGrav = vc2 - vc1;
        mem.RGrav = rc2 - rc1 - vc1 * tgo;

        // The predicted cutoff, moved into the plane and onto the target.
        double3 rp = r + v * tgo + mem.RGrav + rThrust;
        rp -= double3.Dot(rp, target.Iy) * target.Iy;
        mem.Rd = target.Radius * double3.Normalize(rp);
        double3 ix = mem.Rd / target.Radius;
        iz = double3.Cross(ix, target.Iy);
        double3 vd = target.Speed * (Math.Sin(target.AngleRad) * ix + Math.Cos(target.AngleRad) * iz);
        mem.Vgo = vd - v - vGrav + vBias;

        bool converged = mem.Tgo > 0 && Math.Abs(tgo - (mem.Tgo - dt)) < 0.01 * tgo;
        mem.Tgo = tgo;
        mem.V = v;
        mem.Time = t;
        return new UpfgSteer(iF, tgo, mem.Vgo, converged);
    }

    /// <summary>Passes at one instant until time-to-go settles (at most <paramref name="passes"/>).</summary>
    public static UpfgSteer Converge(UpfgVehicle vehicle, UpfgTarget target, double mu, double3 r, double3 v,
        double mass, double t, ref UpfgMemory mem, int passes = 30)
    {
        UpfgSteer steer = default;
        for (int i = 0; i < passes; i++)
        {
            // The position bias is what the steering misses over time; a pass at the same instant
            // starts without the last pass's, whose cutoff point was still moving.
            mem.RBias = double3.Zero;
            steer = Step(vehicle, target, mu, r, v, mass, t, ref mem);
            if (steer.Converged) break;
        }
        return steer;
    }

    // A first guess: the target a quarter-turn downrange in the plane, gravity as if flat.
    private static void Seed(UpfgTarget target, double mu, double3 r, double3 v, double t, ref UpfgMemory mem)
    {
        double3 inPlane = r - double3.Dot(r, target.Iy) * target.Iy;
        double3 ix = double3.Normalize(inPlane);
        double3 iz = double3.Cross(ix, target.Iy);
        double turn = 20.0 * Math.PI / 180.0;
        double3 rd = target.Radius * (Math.Cos(turn) * ix + Math.Sin(turn) * iz);
        double3 ixd = rd / target.Radius;
        double3 izd = double3.Cross(ixd, target.Iy);
        double3 vd = target.Speed * (Math.Sin(target.AngleRad) * ixd + Math.Cos(target.AngleRad) * izd);
        mem = new UpfgMemory
        {
            Cse = CseState.Zero,
            Rd = rd,
            RBias = double3.Zero,
            RGrav = -0.5 * mu / Math.Pow(r.Length(), 3) * r,
            Vgo = vd - v,
            V = v,
            // The gravity guess is for a one-second burn; the first pass scales it to the burn.
            Tgo = 1.0,
            Time = t,
            Ready = true,
        };
    }
}

/// <summary>
/// The conic state extrapolation: a two-body coast by the universal-variable Kepler equation. The
/// last call's time step and universal variable (CseState) seed the next solve's Newton iteration.
/// </summary>
public static class Conic
{
    public static (double3 R, double3 V) Extrapolate(double mu, double3 r0, double3 v0, double dt, ref CseState state)
    {
        double r0m = r0.Length();
        double sqmu = Math.Sqrt(mu);
        double alpha = 2.0 / r0m - double3.Dot(v0, v0) / mu;
        double d = double3.Dot(r0, v0) / sqmu;
        // Seed: scale the last universal variable to the new step, or the elliptic first guess.
        double x = state.Dtcp > 0 && state.Xcp != 0 ? state.Xcp * dt / state.Dtcp : sqmu * Math.Abs(alpha) * dt;
        if (!(x > 0) || !double.IsFinite(x)) x = sqmu * dt / r0m;
        double c = 0, s = 0, rm = r0m;
        for (int i = 0; i < 50; i++)
        {
            double z = alpha * x * x;
            (c, s) = Stumpff(z);
            double x2 = x * x;
            double f = d * x2 * c + (1.0 - alpha * r0m) * x2 * x * s + r0m * x - sqmu * dt;
            rm = x2 * c + d * x * (1.0 - z * s) + r0m * (1.0 - z * c);
            double step = f / rm;
            x -= step;
            if (Math.Abs(step) < 1e-10 * Math.Max(1.0, Math.Abs(x))) break;
        }
        double xx = x * x;
        double z2 = alpha * xx;
        (c, s) = Stumpff(z2);
        double fL = 1.0 - xx * c / r0m;
        double gL = dt - xx * x * s / sqmu;
        double3 r = fL * r0 + gL * v0;
        double rn = r.Length();
        double fd = sqmu / (rn * r0m) * x * (z2 * s - 1.0);
        double gd = 1.0 - xx * c / rn;
        double3 v = fd * r0 + gd * v0;
        state = new CseState { Dtcp = dt, Xcp = x, A = alpha, D = d, E = rn };
        return (r, v);
    }

    private static (double C, double S) Stumpff(double z)
    {
        if (z > 1e-8)
        {
            double sz = Math.Sqrt(z);
            return ((1.0 - Math.Cos(sz)) / z, (sz - Math.Sin(sz)) / (sz * z));
        }
        if (z < -1e-8)
        {
            double sz = Math.Sqrt(-z);
            return ((Math.Cosh(sz) - 1.0) / -z, (Math.Sinh(sz) - sz) / (sz * -z));
        }
        return (0.5 - z / 24.0, 1.0 / 6.0 - z / 120.0);
    }
}
