/*
 * Propagates a vehicle's state under gravity, with optional aerodynamic and thrust forces, and
 * finds when and where it crosses a target radius, carrying forward-mode Dual derivatives the
 * whole way. DragCoastSystem and PoweredBurnSystem supply state derivatives that Rk4.Step
 * integrates. ImpactPredictor.Predict steps a coast system at fixed intervals, then shortens and
 * Newton-refines the step that crosses the target. VelocityJacobian calls Predict once per seeded
 * velocity component to fill sensitivity matrices. ImpactSteering.FreeDirection reads the ground
 * matrix to find a velocity change the impact point barely responds to. All working memory is
 * caller-supplied scratch cut into fixed slices, so one span can be reused across calls but not
 * shared by calls running at once.
 */
using System;
using System.Runtime.CompilerServices;

namespace AdvancedFlightComputer.Guidance.Numerics.Flight
{
    /// <summary>
    /// Unpowered flight in an inertial frame: point-mass gravity ('Mu'), plus drag from 'AeroTable'
    /// over 'AtmosphereModel' where the air reaches. Airspeed is taken relative to an atmosphere
    /// rotating about z at 'OmegaZ'. All terms are Dual-valued, so a seeded state carries its
    /// derivatives through.
    ///
    /// Lift: when 'LiftTable' is set and the drag alpha is nonzero, the magnitude of the table's
    /// coefficient acts perpendicular to the airspeed, toward the radial direction.
    ///
    /// Body aerodynamics: when 'BodyAero' is set together with a nonzero roll reference, its
    /// world-frame coefficients supply the whole aerodynamic force; if it declines, the scalar
    /// drag and lift above apply.
    /// </summary>
    public struct DragCoastSystem : IOdeSystem
    {
        /// <summary>
        /// Gravitational parameter; the acceleration is -Mu/r³ times the position vector, so its
        /// magnitude is Mu/r².
        /// </summary>
        public double Mu;
        /// <summary>
        /// Used only to form the airspeed (and in Predict to rotate the impact point); gravity
        /// ignores it.
        /// </summary>
        public double OmegaZ;
        /// <summary>
        /// Altitude for the atmosphere lookups is the radius minus this value, independent of the
        /// impact TargetRadius.
        /// </summary>
        public double MeanRadius;
        /// <summary>
        /// Dual, so guidance can seed it and get derivatives with respect to the ballistic
        /// coefficient.
        /// </summary>
        public Dual AreaOverMass;

        /// <summary>Drag-table alpha, rad. Replaced by pi when <see cref="ClimbNoseFirst"/>
        /// selects the outgoing branch.</summary>
        public double Alpha;

        /// <summary>When true, an outgoing state (r·v &gt; 0) uses alpha = pi for drag and takes
        /// no lift or body-aero force. Decided per evaluation from the state's values.</summary>
        public bool ClimbNoseFirst;
        /// <summary>
        /// Both this and Atmosphere must be set for any aerodynamic term; see HasDrag.
        /// </summary>
        public AeroTable Table;
        public AtmosphereModel Atmosphere;

        /// <summary>
        /// Measured body aerodynamic model. When present and a roll reference is set, its
        /// world-frame coefficients scaled by dynamic pressure and area over mass give the
        /// aerodynamic acceleration.
        /// </summary>
        public BodyAeroTable BodyAero;

        /// <summary>
        /// Roll reference vector for <see cref="BodyAero"/>. The x/y components are rotated about z
        /// by OmegaZ * (t + <see cref="RollRefTime"/>). All three zero disables the body-aero path.
        /// </summary>
        public double RollRefX;

        public double RollRefY;
        public double RollRefZ;

        /// <summary>
        /// Time offset added to the evaluation time before the roll reference is rotated.
        /// </summary>
        public Dual RollRefTime;

        // Maximum body tilt handed to the body-aero table (30 degrees).
        private const double BodyAeroMaxTiltRad = 0.5235987755982988;

        /// <summary>
        /// Lift-coefficient table, read at the Mach number clamped to its range and at the drag
        /// alpha. Null disables lift.
        /// </summary>
        public AeroTable LiftTable;
        /// <summary>
        /// Added in quadrature to the length of the projected radial vector, so a lift or tilt
        /// direction never divides by zero when the airspeed is nearly radial.
        /// </summary>
        private const double LiftDirectionFloor = 0.05;

        /// <summary>
        /// True when this system carries an aero table and atmosphere. Without either, a
        /// 'DragCoastSystem' degenerates to vacuum gravity-coast.
        /// </summary>
        public readonly bool HasDrag => Table != null && Atmosphere != null;

        /// <summary>
        /// Called by Rk4.Step. Writes gravity into all six rates first, then adds aerodynamic
        /// terms; each early return leaves the pure-gravity result in place.
        /// </summary>
        public readonly void Derivative(Dual t, ReadOnlySpan<Dual> x, Span<Dual> dx)
        {
            // State layout is position (0..2) then inertial velocity (3..5); the position rates
            // are simply the velocity.
            Dual x0 = x[0], y = x[1], z = x[2], dx_ = x[3], dy = x[4], dz = x[5];
            dx[0] = dx_; dx[1] = dy; dx[2] = dz;

            // The 1e-12 keeps r nonzero at the origin; at planetary radii it is negligible (r² is
            // around 1e13 m² or more).
            var r2 = x0 * x0 + y * y + z * z + (Dual)1e-12;
            var r = Dual.Sqrt(r2);
            // Example: Mu = 4e14 and a state at x = 2e7 m gives r³ = 8e21, k = -5e-8, so dx[3] =
            // -1 m/s².
            Dual k = (Dual)(-Mu) / (r2 * r);
            dx[3] = k * x0; dx[4] = k * y; dx[5] = k * z;

            if (!HasDrag) return;

            // Airspeed is inertial velocity minus OmegaZ·ẑ × r = (-OmegaZ·y, OmegaZ·x, 0), which
            // gives the +OmegaZ·y and -OmegaZ·x terms.
            Dual vx = dx_ + (Dual)OmegaZ * y;
            Dual vy = dy - (Dual)OmegaZ * x0;
            Dual vz = dz;
            // The 1e-18 keeps v strictly positive so the unit-airspeed divisions below stay finite
            // at zero airspeed.
            Dual v2 = vx * vx + vy * vy + vz * vz + (Dual)1e-18;
            Dual v = Dual.Sqrt(v2);

            Dual alt = r - (Dual)MeanRadius;
            Dual rho = Atmosphere.Density(alt);
            if (rho.V == 0.0) return;                                    // vacuum: drag was zero anyway

            Dual mach = Atmosphere.Mach(v, alt);
            // The branch is chosen from plain values of r·v (inertial velocity), so switching
            // branches adds no derivative term; a positive product means the radius is growing.
            bool climb = ClimbNoseFirst && x0.V * dx_.V + y.V * dy.V + z.V * dz.V > 0.0;   // outgoing: nose first
            double dragAlpha = climb ? Math.PI : Alpha;

            // A measured body model with a roll reference supplies the whole aerodynamic force;
            // when it declines, the scalar table path below applies.
            if (!climb && BodyAero != null && (RollRefX != 0.0 || RollRefY != 0.0 || RollRefZ != 0.0)
                && BodyAeroAccel(t, x0, y, z, r, vx, vy, vz, v, v2, rho, mach, out Dual fBodyXCoast, out Dual fBodyYCoast, out Dual fBodyZCoast))
            {
                dx[3] += fBodyXCoast; dx[4] += fBodyYCoast; dx[5] += fBodyZCoast;
                return;
            }

            // Alpha enters with a zero derivative, so Cd varies with the state only through Mach.
            Dual cd = Table.Cd(mach, new Dual(dragAlpha, 0.0));
            // Multiplying by the airspeed components gives 0.5·rho·v²·Cd·A/m opposite the
            // airspeed. Example: rho = 0.01, v = 1000, Cd = 0.5, A/m = 0.002 gives dMag = 0.005
            // and 5 m/s² of drag.
            Dual dMag = (Dual)0.5 * rho * v * cd * AreaOverMass;
            Dual dAx = dMag * vx, dAy = dMag * vy, dAz = dMag * vz;

            dx[3] -= dAx; dx[4] -= dAy; dx[5] -= dAz;

            // The climb check is needed on its own because climbing sets dragAlpha to pi, which is
            // nonzero.
            if (LiftTable == null || dragAlpha == 0.0 || climb)
                return;

            // The clamped Mach is a constant Dual, so outside the table's range lift has no Mach
            // sensitivity.
            Dual liftMach = mach.V < LiftTable.MachMin ? new Dual(LiftTable.MachMin, 0) : mach.V > LiftTable.MachMax ? new Dual(LiftTable.MachMax, 0) : mach;
            // The lift table is read through the same Cd lookup; only the size of the coefficient
            // is kept, and its sign does not change the direction.
            Dual cl = LiftTable.Cd(liftMach, new Dual(dragAlpha, 0.0)); Dual liftMag = cl.V < 0.0 ? -cl : cl;

            // h is the unit airspeed and n the unit outward radial; removing n's component along h
            // leaves a vector normal to the airspeed that leans toward the radial.
            Dual hx = vx / v, hy = vy / v, hz = vz / v;
            Dual nx = x0 / r, ny = y / r, nz = z / r;
            Dual dot = hx * nx + hy * ny + hz * nz;
            Dual rhx = nx - dot * hx, rhy = ny - dot * hy, rhz = nz - dot * hz;
            // With the airspeed horizontal, |rh| = 1 and rlen ≈ 1.00125, so lift is about 0.1%
            // under full. With |rh| = 0.05, rlen ≈ 0.0707 and the force falls to about 71%, going
            // smoothly to zero as the flow turns radial.
            Dual rlen = Dual.Sqrt(rhx * rhx + rhy * rhy + rhz * rhz + (Dual)(LiftDirectionFloor * LiftDirectionFloor));
            // Acceleration magnitude is 0.5·rho·v²·|Cl|·A/m·|rh|/rlen along rh.
            Dual liftMagBank = (Dual)0.5 * rho * v2 * liftMag * AreaOverMass / rlen;
            dx[3] += liftMagBank * rhx; dx[4] += liftMagBank * rhy; dx[5] += liftMagBank * rhz;
        }

        // Body-aero acceleration. The roll reference is rotated about z by OmegaZ * (t + RollRefTime).
        // Returns false when the body table yields no coefficients.
        private readonly bool BodyAeroAccel(Dual t, Dual rx, Dual ry, Dual rz, Dual rlen, Dual ax, Dual ay, Dual az, Dual speed, Dual speed2, Dual rho, Dual mach, out Dual fx, out Dual fy, out Dual fz)
        {
            // Outputs are zeroed first so a false return leaves zeros.
            fx = fy = fz = default;
            // The body axis is -velocity/|velocity|. With nonzero Alpha and a lift table it is
            // tilted by Alpha toward the radial direction projected normal to the velocity, in the
            // sense of the lift coefficient's sign.
            var ux = ax / speed;
            var uy = ay / speed;
            var uz = az / speed;
            Dual dbx, dby, dbz;
            // This test is on fields only, not on the flight state, so the tilt choice stays fixed
            // across an integration.
            if (Alpha != 0.0 && LiftTable != null)
            {
                var bx = rx / rlen;
                var by = ry / rlen;
                var bz = rz / rlen;
                Dual dot = bx * ux + by * uy + bz * uz;
                Dual tx = bx - dot * ux;
                Dual ty = by - dot * uy;
                Dual tz = bz - dot * uz;
                // Same floor as the lift direction, so t/tl is slightly shorter than unit and
                // shrinks to zero when the airspeed is radial.
                Dual tl = Dual.Sqrt(tx * tx + ty * ty + tz * tz + (Dual)(LiftDirectionFloor * LiftDirectionFloor));
                // The sign lookup uses plain doubles, so it adds no derivative; only which side
                // the axis tilts to depends on it.
                double machDouble = Math.Clamp(mach.V, LiftTable.MachMin, LiftTable.MachMax);
                double clSign = LiftTable.Cd(machDouble, Alpha) < 0.0 ? -1.0 : 1.0;
                double centerAxis = Math.Cos(Alpha);
                double liftAxis = clSign * Math.Sin(Alpha);
                // Example: Alpha = 0.1 rad gives centerAxis ≈ 0.995 and liftAxis ≈ ±0.0998, a body
                // axis about 5.7 degrees off the reversed airspeed; a negative Cl flips the tilt
                // to the other side of the airspeed.
                dbx = -((Dual)centerAxis * ux + (Dual)liftAxis * tx / tl);
                dby = -((Dual)centerAxis * uy + (Dual)liftAxis * ty / tl);
                dbz = -((Dual)centerAxis * uz + (Dual)liftAxis * tz / tl);
            }
            else
            {
                dbx = -ux;
                dby = -uy;
                dbz = -uz;
            }
            // Rotating the roll reference with the planet keeps it fixed relative to the ground.
            // RollRefTime is Dual, so its derivative passes into the angle. Example: an angle of
            // pi/2 turns (1, 0) into (0, 1).
            Dual reference = (Dual)OmegaZ * (t + RollRefTime);
            Dual rcos = Dual.Cos(reference), rsin = Dual.Sin(reference);
            Dual lrx = rcos * (Dual)RollRefX - rsin * (Dual)RollRefY;
            Dual lry = rsin * (Dual)RollRefX + rcos * (Dual)RollRefY;
            // RollRefZ lies on the rotation axis, so it goes in unrotated with a zero derivative.
            if (!BodyAero.WorldCoefficients(mach, dbx, dby, dbz, ux, uy, uz, lrx, lry, new Dual(RollRefZ, 0.0), BodyAeroMaxTiltRad,
                out Dual ax0, out Dual ay0, out Dual az0))
                return false;
            // The table's world-frame coefficients become accelerations through dynamic pressure
            // times area over mass.
            Dual dynamic = (Dual)0.5 * rho * speed2 * AreaOverMass;
            fx = dynamic * ax0; fy = dynamic * ay0; fz = dynamic * az0;
            return true;
        }
    }

    /// <summary>Tunable termination criteria for <see cref="ImpactPredictor"/>.</summary>
    public struct ImpactOptions
    {
        /// <summary>Surface reference radius, metres (where 'min altitude' is measured from).</summary>
        public double TargetRadius;

        /// <summary>
        /// RK4 step above the fine-step altitude, seconds.
        /// </summary>
        public double StepVacuum;

        /// <summary>RK4 step at or below the fine-step altitude, seconds.</summary>
        public double StepAir;

        /// <summary>Horizon from the requested start, seconds; exceeding it reports NoImpact.</summary>
        public double MaxTime;

        /// <summary>Hard cap on RK4 steps — a safety net, not normal termination.</summary>
        public int MaxSteps;

        /// <summary>Record every Nth accepted step into the path buffer (0 disables).</summary>
        public int PathStride;

        /// <summary>
        /// Default steps and limits: 8 s above the fine-step altitude, 1 s below it, one hour
        /// horizon, 20000 steps, every fourth step recorded.
        /// </summary>
        public static ImpactOptions Default(double targetRadius) => new()
        {
            TargetRadius = targetRadius,
            StepVacuum = 8.0,
            StepAir = 1.0,
            MaxTime = 3600.0,
            MaxSteps = 20000,
            PathStride = 4
        };
    }

    /// <summary>
    /// Result of an impact prediction. The caller names the frame the inputs are in (and hence the
    /// frame of every vector here).
    /// </summary>
    public struct ImpactPrediction
    {
        /// <summary>
        /// Starts as Invalid in Predict and is overwritten only by a definite outcome.
        /// </summary>
        public ImpactStatus Status;

        /// <summary>Elapsed seconds from start to impact (meaningful only when Hit).</summary>
        public Dual TimeOfFlight;

        /// <summary>Impact position in the input x/y frame, metres.</summary>
        public Dual Rx, Ry, Rz;

        /// <summary>
        /// Earth-fixed impact position (z-rotation by -OmegaZ*T); equal to Rx/Ry/Rz when
        /// OmegaZ is zero, so callers that never rotate do not carry a second frame.
        /// </summary>
        public Dual Fx, Fy, Fz;

        /// <summary>Velocity at impact in the input frame, m/s.</summary>
        public Dual Vx, Vy, Vz;

        /// <summary>RK4 steps taken before termination.</summary>
        public int Steps;

        /// <summary>Points written to the caller's path buffer (positions + time each).</summary>
        public int PathPoints;

        /// <summary>
        /// The smallest altitude above the target radius seen at any step endpoint before
        /// termination, metres — populated on all outcomes, including the horizon and step caps.
        /// </summary>
        public double MinAltitude;

        /// <summary>
        /// True only for an Impact status; other outcomes leave the impact fields at their
        /// defaults.
        /// </summary>
        public readonly bool Hit => Status == ImpactStatus.Impact;
    }

    /// <summary>
    /// Fixed-step RK4 propagation of a <see cref="DragCoastSystem"/> until the state crosses a
    /// target radius, with the crossing time available as a Dual when the input state is seeded.
    ///
    /// Event detection: steps are accepted while they end above the target. The first step that
    /// ends at or below it is shortened to the linear estimate dt·(r0 - T)/(r0 - r1), which is then
    /// refined by a few Newton iterations on the Dual step length, so the derivatives of the impact
    /// time and point follow the seeded state.
    /// </summary>
    public static class ImpactPredictor
    {
        /// <summary>
        /// State length for DragCoastSystem; PoweredBurnSystem's seven-state layout is not accepted
        /// by Predict.
        /// </summary>
        public const int N = 6;

        // Newton iterations on the step length of the crossing step.
        private const int RefineIterations = 3;

        /// <summary>Dual values of work buffer the caller should supply: one RK4 stepper plus three states; reusable across calls.</summary>
        public const int ScratchLength = 48;

        /// <summary>
        /// Doubles per optional path point: inertial x, inertial y, inertial z, and the elapsed
        /// time in seconds. Callers rotate the inertial positions to ground-fixed. Passing an empty
        /// span disables path recording.
        /// </summary>
        public const int PathStrideDoubles = 4;

        /// <param name="sys">ODE system: gravity plus optional Dual-valued drag.</param>
        /// <param name="x0">State (x, y, z, vx, vy, vz) at time zero, with the radius above TargetRadius. Dual seeding carries through to every Dual output.</param>
        public static ImpactPrediction Predict(in DragCoastSystem sys, ReadOnlySpan<Dual> x0, in ImpactOptions opt, Span<Dual> scratch, Span<double> path)
        {
            // Bad option values and non-finite starts return this with Steps, PathPoints and
            // MinAltitude left at zero.
            var res = new ImpactPrediction { Status = ImpactStatus.Invalid };

            // Shape errors throw, while bad values come back as a status.
            if (x0.Length != N)
                throw new ArgumentException($"Expected {N} states, got {x0.Length}.", nameof(x0));
            if (scratch.Length < ScratchLength)
                throw new ArgumentException($"scratch must be at least {ScratchLength} long.", nameof(scratch));
            // Written as negated comparisons so NaN values are rejected too.
            if (!(opt.TargetRadius > 0.0) || !(opt.StepVacuum > 0.0) || !(opt.StepAir > 0.0))
                return res;
            // Only the value parts are checked; the derivative parts are not.
            for (int i = 0; i < N; i++)
                if (!double.IsFinite(x0[i].V)) return res;

            // One uniform carve of the caller's workspace.
            var stepper = scratch.Slice(0, 30);      // written only by Rk4.Step
            var cur = scratch.Slice(30, N);
            var trial = scratch.Slice(36, N);
            var fine = scratch.Slice(42, N);

            // Works on a copy, so the caller's x0 is never changed.
            x0.CopyTo(cur);
            double r0 = Radius(cur);
            // StartedBelowSurface returns before any step, so MinAltitude and Steps stay zero.
            if (r0 <= opt.TargetRadius)
            {
                res.Status = ImpactStatus.StartedBelowSurface;
                return res;
            }

            // Altitude where the density reaches FineStepDensityRatio of sea level; at or below it
            // the air step is used.
            double airStartAlt = sys.Atmosphere is not null
                ? sys.Atmosphere.AltitudeAtDensity(FineStepDensityRatio * sys.Atmosphere.SeaLevelDensity)
                : 0.0;

            // Measured from TargetRadius, unlike the step choice, which is measured from
            // MeanRadius.
            double minAlt = r0 - opt.TargetRadius;
            // Whole points only: a 10-double buffer holds 2 points.
            int maxPath = path.Length / PathStrideDoubles;
            int pathWritten = 0;
            // The start state is recorded at time 0 whenever the buffer has room, whatever the
            // stride.
            if (maxPath > 0) WritePath(path, pathWritten++, cur, 0.0);

            // Accepted steps add plain step lengths, so t's derivative stays zero; only the
            // crossing step's dtRef carries one.
            var t = new Dual(0.0, 0.0);
            int steps = 0;
            while (true)
            {
                // Checked before each step, so a run that hits both limits reports StepLimit.
                if (steps >= opt.MaxSteps) { res.Status = ImpactStatus.StepLimit; break; }
                if (t.V >= opt.MaxTime) { res.Status = ImpactStatus.NoImpactWithinHorizon; break; }

                // Example: with airStartAlt = 60000 m and the vehicle 70000 m above MeanRadius,
                // the 8 s default StepVacuum is used.
                double tMin = Radius(cur) - sys.MeanRadius > airStartAlt ? opt.StepVacuum : opt.StepAir;
                // Shortens the final step so t lands on MaxTime; the next pass then reports
                // NoImpactWithinHorizon.
                if (t.V + tMin > opt.MaxTime) tMin = opt.MaxTime - t.V;
                Rk4.Step(in sys, t, cur, (Dual)tMin, trial, stepper);
                steps++;

                // Only the first position and velocity components are checked for finiteness.
                if (!double.IsFinite(trial[0].V) || !double.IsFinite(trial[3].V)) { res.Status = ImpactStatus.Invalid; break; }
                double r1 = Radius(trial);
                // Only step endpoints are seen; a dip below the target and back within one step
                // goes unnoticed.
                minAlt = Math.Min(minAlt, r1 - opt.TargetRadius);

                if (r1 <= opt.TargetRadius)
                {
                    // The fixed step leapt the event: linearise in time across the straddling step.
                    double b0 = Radius(cur) - opt.TargetRadius;
                    double b1 = r1 - opt.TargetRadius;
                    // Example: 400 m above before and 100 m below after gives frac0 = 400/500 =
                    // 0.8, a first guess of 0.8·tMin.
                    double frac0 = b0 / (b0 - b1);
                    // If the step ends exactly on the target, b1 = 0 and frac0 = 1 is rejected, so
                    // the guess falls back to half the step and Newton corrects it.
                    if (!double.IsFinite(frac0) || frac0 <= 0.0 || frac0 >= 1.0) frac0 = 0.5;

                    // After a Newton update, dtRef's derivative is -f.D/dfdt at the current guess.
                    // Near the root this is the implicit derivative of the crossing time with
                    // respect to the seeded variable.
                    var dtRef = new Dual(tMin * frac0, 0.0);   // Newton updates below give dtRef its derivative
                    for (int iter = 0; iter < RefineIterations; iter++)
                    {
                        Rk4.Step(in sys, t, cur, dtRef, fine, stepper);
                        Dual fr = Dual.Sqrt(fine[0] * fine[0] + fine[1] * fine[1] + fine[2] * fine[2] + (Dual)1e-12);
                        Dual f = fr - (Dual)opt.TargetRadius;
                        // Radial rate (r·v)/r, the time derivative of the radius at the end of the
                        // trial step.
                        Dual dfdt = (fine[0] * fine[3] + fine[1] * fine[4] + fine[2] * fine[5]) / fr;

                        // A radial rate near zero would make the Newton step blow up; keep the current estimate.
                        if (Math.Abs(dfdt.V) < 1e-6) break;
                        Dual dtNext = dtRef - f / dfdt;
                        // Updates that leave [0, tMin] or are not finite are dropped, so the
                        // estimate always stays inside the straddling step.
                        if (!double.IsFinite(dtNext.V) || dtNext.V < 0.0 || dtNext.V > tMin) break;
                        dtRef = dtNext;
                    }

                    // Each Newton update changes dtRef after fine was computed, so one more step
                    // is needed to make fine match the final dtRef.
                    Rk4.Step(in sys, t, cur, dtRef, fine, stepper);
                    res.Status = ImpactStatus.Impact;
                    res.TimeOfFlight = t + dtRef;
                    res.Rx = fine[0]; res.Ry = fine[1]; res.Rz = fine[2];
                    res.Vx = fine[3]; res.Vy = fine[4]; res.Vz = fine[5];

                    // Earth-fixed impact position: the planet turns -OmegaZ*t under the integration frame.
                    Dual theta = (Dual)(-sys.OmegaZ) * res.TimeOfFlight;
                    Dual ct = Dual.Cos(theta), st = Dual.Sin(theta);
                    res.Fx = res.Rx * ct - res.Ry * st;
                    res.Fy = res.Rx * st + res.Ry * ct;
                    res.Fz = res.Rz;

                    // The impact point is written whenever room remains, regardless of the stride.
                    if (pathWritten < maxPath) WritePath(path, pathWritten++, fine, res.TimeOfFlight.V);
                    break;
                }

                // Only steps that end above the target are accepted into cur.
                trial.CopyTo(cur);
                t += (Dual)tMin;

                // With stride 4, points follow the 4th, 8th, 12th accepted steps, and so on.
                if (opt.PathStride > 0 && steps % opt.PathStride == 0 && pathWritten < maxPath)
                    WritePath(path, pathWritten++, cur, t.V);
            }

            // Steps counts the crossing step but not the Newton re-steps.
            res.Steps = steps;
            res.PathPoints = pathWritten;
            res.MinAltitude = minAlt;
            return res;
        }

        /// <summary>
        /// Runs <see cref="Predict"/> three times, seeding one velocity component each time, and
        /// writes column j of d(ground position)/dv0 and d(inertial position)/dv0 (row-major 3x3)
        /// and element j of d(time of flight)/dv0. Returns the first prediction, or the first one
        /// that misses.
        /// </summary>
        public static ImpactPrediction VelocityJacobian(in DragCoastSystem sys, ReadOnlySpan<double> x0, in ImpactOptions opt, Span<Dual> scratch, Span<double> dGroundDv, Span<double> dInertialDv, Span<double> dTofDv)
        {
            if (x0.Length != N)
                throw new ArgumentException($"Expected {N} states, got {x0.Length}.", nameof(x0));

            // Holds one seeded copy of the start state, rebuilt for each column.
            Span<Dual> xs = stackalloc Dual[N];
            ImpactPrediction first = default;

            for (int j = 0; j < 3; j++)
            {
                // Only velocity component j is seeded, so every Dual output's derivative part is
                // its partial with respect to that component.
                for (int i = 0; i < N; i++)
                    xs[i] = i == 3 + j ? Dual.Seed(x0[i]) : new Dual(x0[i], 0.0);

                // Scratch is reused for all three runs, and path recording is off.
                var pred = Predict(sys, xs, opt, scratch, Span<double>.Empty);
                if (j == 0) first = pred;
                // Returning early can leave earlier columns written and later ones stale in the
                // output spans.
                if (!pred.Hit) return pred;

                // Column j of dG/dv0, dR/dv0, dt/dv0.
                if (dGroundDv.Length >= 9) { dGroundDv[j] = pred.Fx.D; dGroundDv[3 + j] = pred.Fy.D; dGroundDv[6 + j] = pred.Fz.D; }
                if (dInertialDv.Length >= 9) { dInertialDv[j] = pred.Rx.D; dInertialDv[3 + j] = pred.Ry.D; dInertialDv[6 + j] = pred.Rz.D; }
                if (dTofDv.Length >= 3) dTofDv[j] = pred.TimeOfFlight.D;
            }

            // The seeds change only derivative parts, so the values in the first run's prediction
            // match the other runs; its derivatives are with respect to vx.
            return first;
        }

        // exp(-8) of the sea-level density marks where the fine (air) step starts.
        private static readonly double FineStepDensityRatio = Math.Exp(-8.0);

        /// <summary>
        /// Plain doubles with no epsilon; used only for branching and event decisions, never
        /// differentiated.
        /// </summary>
        private static double Radius(ReadOnlySpan<Dual> x)
        {
            return Math.Sqrt(x[0].V * x[0].V + x[1].V * x[1].V + x[2].V * x[2].V);
        }

        private static void WritePath(Span<double> path, int index, ReadOnlySpan<Dual> x, double t)
        {
            // Point index times four doubles; callers check index against maxPath before calling.
            int b = index * PathStrideDoubles;
            path[b]     = x[0].V;
            path[b + 1] = x[1].V;
            path[b + 2] = x[2].V;
            path[b + 3] = t;
        }
    }

    /// <summary>
    /// Steering helpers working on the impact sensitivities from
    /// <see cref="ImpactPredictor.VelocityJacobian"/> (9 doubles each, row-major 3x3).
    /// </summary>
    public static class ImpactSteering
    {
        /// <summary>Default lambda for the steering solve.</summary>
        public const double DefaultLambda = 1.0;

        /// <summary>
        /// Unit vector n with G n ≈ 0: the velocity change the ground map does not observe. Takes
        /// the largest cross product of two rows of G. Returns false (and a zero vector) when G is
        /// not finite, zero, or when even the largest cross product is small against |G|², i.e.
        /// the null direction is ill-defined.
        /// </summary>
        public static bool FreeDirection(ReadOnlySpan<double> dGroundDv, Span<double> freeDir)
        {
            if (dGroundDv.Length < 9) throw new ArgumentException("Need a 3x3.", nameof(dGroundDv));
            if (freeDir.Length < 3) throw new ArgumentException("Need room for 3.", nameof(freeDir));

            // Cleared first so every false exit leaves a zero vector.
            freeDir[0] = freeDir[1] = freeDir[2] = 0.0;

            double gNorm = 0.0;
            // Accumulates the squared Frobenius norm while rejecting any non-finite entry.
            for (int i = 0; i < 9; i++)
            {
                if (!double.IsFinite(dGroundDv[i])) return false;
                gNorm += dGroundDv[i] * dGroundDv[i];
            }
            gNorm = Math.Sqrt(gNorm);
            if (gNorm <= 0.0) return false;

            // Cross products of the row pairs are orthogonal to both rows; the largest one is
            // taken as the null direction.
            double bestMag = 0.0;
            // Visits the row pairs (0,1), (0,2) and (1,2).
            for (int j = 0; j < 3; j++)
            {
                for (int k = j + 1; k < 3; k++)
                {
                    double cX = dGroundDv[j * 3 + 0], cY = dGroundDv[j * 3 + 1], cZ = dGroundDv[j * 3 + 2];
                    double dX = dGroundDv[k * 3 + 0], dY = dGroundDv[k * 3 + 1], dZ = dGroundDv[k * 3 + 2];
                    // Cross product of rows j and k, which is orthogonal to both of them.
                    double nx = cY * dZ - cZ * dY;
                    double ny = cZ * dX - cX * dZ;
                    double nz = cX * dY - cY * dX;
                    double mag = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    // Strict comparison, so on ties the earlier pair is kept.
                    if (mag > bestMag)
                    {
                        bestMag = mag;
                        freeDir[0] = nx / mag;
                        freeDir[1] = ny / mag;
                        freeDir[2] = nz / mag;
                    }
                }
            }

            // All row pairs nearly parallel: no well-defined null direction.
            if (bestMag < 1e-6 * (gNorm * gNorm))
            {
                freeDir[0] = freeDir[1] = freeDir[2] = 0.0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The velocity change that cancels the horizontal part of the impact miss to first order,
        /// scaled by <paramref name="lambda"/>: G·Δv = -λ·(miss - (miss·up)·up), with G the ground
        /// sensitivity dGroundDv and up the vertical at the impact. The impact only moves along
        /// the surface, so G has no vertical reach and one free direction; the third equation
        /// keeps Δv orthogonal to that direction (<paramref name="freeDir"/>, or
        /// <see cref="FreeDirection"/> of G when empty, or up when G has none). Returns false (and
        /// a zero Δv) for non-finite input, a zero up vector or a singular system.
        /// </summary>
        public static bool Correction(ReadOnlySpan<double> dGroundDv, ReadOnlySpan<double> miss, ReadOnlySpan<double> up,
            double lambda, Span<double> dv, ReadOnlySpan<double> freeDir)
        {
            if (dGroundDv.Length < 9) throw new ArgumentException("Need a 3x3.", nameof(dGroundDv));
            if (miss.Length < 3) throw new ArgumentException("Need 3.", nameof(miss));
            if (up.Length < 3) throw new ArgumentException("Need 3.", nameof(up));
            if (dv.Length < 3) throw new ArgumentException("Need room for 3.", nameof(dv));

            dv[0] = dv[1] = dv[2] = 0.0;
            double ul = Math.Sqrt(up[0] * up[0] + up[1] * up[1] + up[2] * up[2]);
            if (!(ul > 0.0) || !double.IsFinite(ul) || !double.IsFinite(lambda)) return false;
            double nx = up[0] / ul, ny = up[1] / ul, nz = up[2] / ul;

            // The direction the step is kept orthogonal to.
            Span<double> f = stackalloc double[3];
            if (freeDir.Length >= 3) { f[0] = freeDir[0]; f[1] = freeDir[1]; f[2] = freeDir[2]; }
            else if (!FreeDirection(dGroundDv, f)) { f[0] = nx; f[1] = ny; f[2] = nz; }

            // A = P·G + n·fᵀ with P = I - n·nᵀ the horizontal projector; b = -λ·P·miss. The
            // horizontal rows ask for the cancelled miss, the vertical row for f·Δv = 0.
            Span<double> a = stackalloc double[9];
            Span<double> b = stackalloc double[3];
            Span<double> n = stackalloc double[3] { nx, ny, nz };
            double mn = miss[0] * nx + miss[1] * ny + miss[2] * nz;
            for (int c = 0; c < 3; c++)
            {
                double gn = dGroundDv[c] * nx + dGroundDv[3 + c] * ny + dGroundDv[6 + c] * nz;   // (nᵀG)_c
                for (int r = 0; r < 3; r++)
                    a[r * 3 + c] = dGroundDv[r * 3 + c] - n[r] * gn + n[r] * f[c];
            }
            for (int r = 0; r < 3; r++) b[r] = -lambda * (miss[r] - mn * n[r]);
            for (int i = 0; i < 9; i++) if (!double.IsFinite(a[i])) return false;
            for (int i = 0; i < 3; i++) if (!double.IsFinite(b[i])) return false;

            if (!Solve3(a, b, dv) || !double.IsFinite(dv[0]) || !double.IsFinite(dv[1]) || !double.IsFinite(dv[2]))
            {
                dv[0] = dv[1] = dv[2] = 0.0;
                return false;
            }
            return true;
        }

        /// <summary>3x3 solve by Gauss elimination with partial pivoting. Rejects (false) pivots under 1e-300.</summary>
        private static bool Solve3(Span<double> a /* 9 */, ReadOnlySpan<double> b /* 3 */, Span<double> x /* 3 */)
        {
            Span<double> m = stackalloc double[12];
            for (int r = 0; r < 3; r++)
            {
                m[r * 4 + 0] = a[r * 3 + 0];
                m[r * 4 + 1] = a[r * 3 + 1];
                m[r * 4 + 2] = a[r * 3 + 2];
                m[r * 4 + 3] = b[r];
            }

            for (int col = 0; col < 3; col++)
            {
                // Partial pivot.
                int piv = col;
                for (int r = col + 1; r < 3; r++)
                    if (Math.Abs(m[r * 4 + col]) > Math.Abs(m[piv * 4 + col])) piv = r;
                if (Math.Abs(m[piv * 4 + col]) < 1e-300) return false;
                if (piv != col)
                    for (int k = 0; k < 4; k++) (m[col * 4 + k], m[piv * 4 + k]) = (m[piv * 4 + k], m[col * 4 + k]);

                for (int r = 0; r < 3; r++)
                {
                    if (r == col) continue;
                    double f = m[r * 4 + col] / m[col * 4 + col];
                    for (int k = col; k < 4; k++)
                        m[r * 4 + k] -= f * m[col * 4 + k];
                }
            }

            for (int r = 0; r < 3; r++) x[r] = m[r * 4 + 3] / m[r * 4 + r];
            return true;
        }
    }

    /// <summary>
    /// Powered flight in an inertial frame: point-mass gravity, thrust along a direction that
    /// varies linearly in time (L + D*t), and drag from 'AeroTable' over 'AtmosphereModel' at the
    /// angle between the reversed thrust axis and the airspeed. The seventh state is the vehicle
    /// mass, integrated as dm/dt = -MassFlow. All terms are Dual-valued.
    /// </summary>
    public struct PoweredBurnSystem : IOdeSystem
    {
        /// <summary>Number of integrated states: position, velocity, plus remaining mass.</summary>
        public const int N = 7;

        /// <summary>GM, m^3/s^2.</summary>
        public double Mu;

        /// <summary>Spin rate of the atmosphere about z, rad/s.</summary>
        public double OmegaZ;

        /// <summary>Mean radius, metres; altitude is the radius minus this value.</summary>
        public double MeanRadius;

        /// <summary>S in 0.5*rho*V^2*Cd*S, square metres.</summary>
        public double ReferenceArea;

        /// <summary>
        /// Vacuum thrust, N. The acceleration divides it by the mass state.
        /// </summary>
        public double Thrust;

        /// <summary>
        /// Thrust loss per unit ambient pressure: thrust is Thrust - Slope*p(altitude), floored at
        /// zero. 0 keeps the vacuum thrust.
        /// </summary>
        public double ThrustPressureSlope;

        /// <summary>Propellant mass-flow magnitude, kg/s (the mass state's negative rate).</summary>
        public double MassFlow;

        /// <summary>
        /// Drag table. Null (or <see cref="Atmosphere"/> null) leaves gravity and thrust only.
        /// </summary>
        public AeroTable Table;

        /// <summary>Atmosphere for density, pressure and Mach number.</summary>
        public AtmosphereModel Atmosphere;

        public double GlideAlpha;
        public AeroTable LiftTable;
        public BodyAeroTable BodyAero;
        public double RollRefX;
        public double RollRefY;
        public double RollRefZ;

        /// <summary>Thrust direction at t = 0 (need not be unit length).</summary>
        public Dual Lx, Ly, Lz;

        /// <summary>Rate of change of the thrust direction vector, per second.</summary>
        public Dual Dx, Dy, Dz;

        /// <summary>True when this system carries an aero table and atmosphere.</summary>
        public readonly bool HasDrag => Table != null && Atmosphere != null;

        public readonly void Derivative(Dual t, ReadOnlySpan<Dual> x, Span<Dual> dx)
        {
            // The seventh state is mass; thrust and drag divide by it, so it must stay positive
            // over the propagated span.
            Dual x0 = x[0], y = x[1], z = x[2], dx_ = x[3], dy = x[4], dz = x[5], mass = x[6];
            dx[0] = dx_; dx[1] = dy; dx[2] = dz;

            // Same softened point-mass gravity as the coast system.
            var r2 = x0 * x0 + y * y + z * z + (Dual)1e-12;
            var r = Dual.Sqrt(r2);
            Dual k = (Dual)(-Mu) / (r2 * r);
            dx[3] = k * x0; dx[4] = k * y; dx[5] = k * z;

            // Thrust direction L + D*t, normalised.
            Dual lx = Lx + Dx * t, ly = Ly + Dy * t, lz = Lz + Dz * t;
            // The 1e-18 guard makes a zero direction vector yield zero thrust instead of NaN.
            Dual llen = Dual.Sqrt(lx * lx + ly * ly + lz * lz + (Dual)1e-18);
            Dual ex = lx / llen, ey = ly / llen, ez = lz / llen;

            Dual alt = r - (Dual)MeanRadius;
            Dual thrust = new Dual(Thrust, 0.0);
            // Applied whenever an atmosphere is set, even without a drag table.
            if (ThrustPressureSlope > 0.0 && Atmosphere != null)
            {
                Dual reduced = thrust - (Dual)ThrustPressureSlope * Atmosphere.Pressure(alt);
                // Floored to a zero Dual with no derivative. Example: Thrust = 1000 N, slope 0.01
                // and p = 101325 Pa gives -13.25, which becomes 0.
                thrust = reduced.V > 0.0 ? reduced : default;
            }

            // Example: 1000 N on 100 kg gives 10 m/s² along the unit direction.
            Dual accel = thrust / mass;
            dx[3] += accel * ex; dx[4] += accel * ey; dx[5] += accel * ez;
            // Constant rate, kept even when the thrust is floored to zero.
            dx[6] = new Dual(-MassFlow, 0.0);

            if (Table == null || Atmosphere == null) return;
            // Same rotating-atmosphere airspeed as the coast system.
            Dual vx = dx_ + (Dual)OmegaZ * y;
            Dual vy = dy - (Dual)OmegaZ * x0;
            Dual vz = dz;
            Dual v = Dual.Sqrt(vx * vx + vy * vy + vz * vz + (Dual)1e-18);

            Dual rho = Atmosphere.Density(alt);
            if (rho.V == 0.0) return;

            // Angle between the reversed thrust axis and the airspeed.
            Dual ux = vx / v, uy = vy / v, uz = vz / v;
            // cosAlpha = cos of the angle between -e and u; s = -(e × u) has length sin of that
            // angle, and atan2 stays well-conditioned near 0 and pi. Thrust along the airspeed
            // gives alpha ≈ pi; thrust against it gives 0.
            Dual cosAlpha = -(ex * ux + ey * uy + ez * uz);
            Dual sx = -(ey * uz - ez * uy);
            Dual sy = -(ez * ux - ex * uz);
            Dual sz = -(ex * uy - ey * ux);
            Dual alpha = Dual.Atan2(Dual.Sqrt(sx * sx + sy * sy + sz * sz + (Dual)1e-18), cosAlpha);

            Dual mach = Atmosphere.Mach(v, alt);
            // Uses ReferenceArea over the current mass, so drag acceleration grows as propellant
            // burns.
            Dual dMag = (Dual)0.5 * rho * v * Table.Cd(mach, alpha) * (Dual)ReferenceArea / mass;
            dx[3] -= dMag * vx; dx[4] -= dMag * vy; dx[5] -= dMag * vz;
        }
    }
}
