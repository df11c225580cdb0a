/*
 * Flies a planned burn on the RCS thrusters instead of the engine. When the player sets the burn
 * mode to AUTO on a burn that resolves to RCS (the burn's mode Rcs, or Default on a craft whose
 * engines cannot fly it), the executor takes the vehicle, keeps the stock write from lighting the
 * engine and, every vehicle tick from its ignition time on, allocates the thrusters to push along
 * the delta-v still to go and commands their pulse times for the next step. The delta-v the
 * thrusters delivered is summed from what they fired; the burn ends when it is flown (the burn
 * leaves the plan, as a stock burn does), when the thrusters run dry, or when the player or a
 * fault stops it. With ALIGN the attitude controller first turns the chosen axis onto the burn, and
 * the thrusters push once it lies there. A part of the burn along an axis no thruster pushes along
 * is left over when it is within the tolerance the burn is flown to.
 *
 * The probe measures each active thruster block's force, torque and flow; the allocator (the LP by
 * default) finds the duties that give the most force along a direction with no torque at the least
 * flow. The estimates follow from that force and flow by the rocket equation, for the attitude held
 * (Hold) and for the thruster axis that flies the burn cheapest turned onto it (Align), with the
 * propellant of that turn.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.RcsTorque;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

/// <summary>One vehicle's thruster table: per block force, torque (body frame) and flow, and the six axis authorities.</summary>
internal readonly struct RcsProbe
{
    internal RcsProbe(ThrusterController[] modules, double[] force, double[] torque, double[] flow, double[] axisForceN, double[] axisFlowKgS)
    {
        Modules = modules;
        Force = force;
        Torque = torque;
        Flow = flow;
        AxisForceN = axisForceN;
        AxisFlowKgS = axisFlowKgS;
    }

    internal ThrusterController[] Modules { get; }
    internal double[] Force { get; }
    internal double[] Torque { get; }
    internal double[] Flow { get; }
    /// <summary>The most force, and its flow, along +X, -X, +Y, -Y, +Z, -Z with no torque.</summary>
    internal double[] AxisForceN { get; }
    internal double[] AxisFlowKgS { get; }

    internal bool HasAnyTranslation => AxisForceN != null && AxisForceN.Any(f => f > 0);
}

internal static class RcsExecutor
{
    /// <summary>The burn is flown when less than this is left, m/s.</summary>
    internal const double ToleranceMs = 0.01;

    /// <summary>ALIGN pushes once the chosen axis lies this close to the burn, degrees.</summary>
    internal const double AlignToleranceDeg = 1.0;

    /// <summary>Torque shortfall price per N·m, against one unit per newton of force won.</summary>
    private const double TorquePrice = 1e3;

    private static readonly string[] AxisNames = ["+X", "-X", "+Y", "-Y", "+Z", "-Z"];
    private static readonly double3[] Axes =
        [double3.UnitX, -1 * double3.UnitX, new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1)];

    private static readonly Dictionary<string, (double At, RcsProbe Probe)> _probes = new();
    private static readonly Dictionary<string, (double At, double Kg)> _propellant = new();

    // The pulses commanded last tick per vehicle, with the blocks' force then, for the delta-v they delivered.
    private static readonly Dictionary<string, (ThrusterController[] Modules, double[] Force, double[] Pulse)> _fired = new();

    internal static void ResetUiCache()
    {
        _probes.Clear();
        _propellant.Clear();
    }

    internal static string AxisName(int axis) => axis >= 0 && axis < AxisNames.Length ? AxisNames[axis] : "?";

    // ---- who flies the burn ----

    internal static RcsExecutionMode ResolveMode(Vehicle vehicle, RcsBurnOptions? options)
    {
        RcsExecutionMode mode = options?.Mode ?? RcsExecutionMode.Default;
        if (mode != RcsExecutionMode.Default) return mode;
        // ENGINE ELSE RCS: the engine when one is lit, else the thrusters when they can translate.
        return vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust <= 0 && ProbeCached(vehicle).HasAnyTranslation
            ? RcsExecutionMode.Rcs : RcsExecutionMode.Engine;
    }

    /// <summary>
    /// Gates a stock burn-mode write: AUTO on a burn that resolves to RCS starts the RCS burn instead
    /// (false: the stock write does not run); any other mode stops a running RCS burn.
    /// </summary>
    internal static bool OnBurnModeSetEnum(Vehicle vehicle, FlightComputerBurnMode burnMode)
    {
        if (!SharedVehicleHooks.RcsEnabled) return true;
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        if (burnMode is FlightComputerBurnMode.Auto or FlightComputerBurnMode.AutoBurn)
        {
            if (exec is { IsActive: true }) return false;
            if (vehicle.FlightComputer.BurnPlan.FindFirstExecutableBurn() is not { } burn) return true;
            RcsBurnOptions? options = exec?.FindOptions(burn.Time.Seconds(), burn.DeltaVVlf.Length());
            if (ResolveMode(vehicle, options) != RcsExecutionMode.Rcs) return true;
            if (!Start(vehicle, burn, options))
                LogHelper.WarnOnce("rcs-refused-" + vehicle.Id, $"[AFC] The burn of '{vehicle.Id}' cannot be flown on RCS: no thruster translates, or too little propellant.");
            return false;
        }
        if (exec is { IsActive: true }) RcsStop.Stop(vehicle, exec);
        return true;
    }

    // Takes the vehicle for the burn; false (nothing changed) when the thrusters cannot fly it.
    private static bool Start(Vehicle vehicle, Burn burn, RcsBurnOptions? options)
    {
        RcsProbe probe = Probe(vehicle);
        if (!probe.HasAnyTranslation) return false;
        double3 targetCci = TargetCci(vehicle, burn);
        RcsEstimates est = Estimates(vehicle, targetCci, in probe);
        RcsAttitudeStrategy strategy = est.Resolve(options?.Attitude ?? RcsAttitudeStrategy.Auto);
        double need = est.RequiredPropellantKg(strategy);
        if (!est.Valid || !double.IsFinite(need) || need > AvailablePropellantCached(vehicle)) return false;
        if (!VehicleControlOwnership.Claim(vehicle, ControlClaimant.RcsTranslation)) return false;
        RcsExecution exec = RcsExecRegistry.GetOrCreate(vehicle.Id);
        exec.Begin(vehicle, burn, targetCci);
        exec.Estimates = est;
        exec.ResolvedStrategy = strategy;
        exec.ResolvedAxis = est.AlignAxis;
        exec.ResolvedAllocator = options?.Allocator ?? RcsAllocator.Lp;
        double duration = strategy == RcsAttitudeStrategy.Hold ? est.HoldDurationSec : est.AlignDurationSec;
        exec.IgnitionSec = burn.Time.Seconds() - duration / 2;
        _fired.Remove(vehicle.Id);
        KsaRcsTorqueControl.TakeFired(vehicle);
        return true;
    }

    /// <summary>True while the vehicle's RCS burn holds it; a burn whose vehicle another claimant took is stopped.</summary>
    internal static bool ReconcileClaim(Vehicle vehicle)
    {
        if (!RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec) || !exec.IsActive) return false;
        if (VehicleControlOwnership.Claim(vehicle, ControlClaimant.RcsTranslation)) return true;
        RcsStop.Stop(vehicle, exec);
        return false;
    }

    internal static void StopAfterFault(Vehicle vehicle)
    {
        RcsExecution exec = RcsExecRegistry.GetOrCreate(vehicle.Id);
        exec.Vehicle ??= vehicle;
        exec.Faulted = true;
        exec.End();
        if (exec.ResolvedStrategy == RcsAttitudeStrategy.Align) AttitudeController.Release(vehicle);
        VehicleControlOwnership.Release(vehicle, ControlClaimant.RcsTranslation);
        _fired.Remove(vehicle.Id);
        exec.CleanupPending = true;
        RcsStop.RetryCleanup(exec);
    }

    // ---- the burn ----

    internal static void Tick(Vehicle vehicle)
    {
        if (!RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec) || !exec.IsActive) return;
        Account(vehicle, exec);
        double3 toGo = exec.TargetCci - exec.FlownCci;
        if (double3.Dot(toGo, exec.TargetCci) <= 0 || toGo.Length() <= ToleranceMs)
        {
            Finish(vehicle, exec, flown: true);
            return;
        }
        if (exec.ResolvedStrategy == RcsAttitudeStrategy.Align && Turning(vehicle, exec.ResolvedAxis, exec.TargetCci)) return;
        if (Universe.GetElapsedSeconds() < exec.IgnitionSec) return;

        RcsProbe probe = Probe(vehicle);
        double3 dirBody = double3.Normalize(Flyable(in probe, Double3Ex.Transform(toGo, doubleQuat.Inverse(vehicle.Attitude))));
        double[] duty = new double[probe.Modules.Length];
        double forceN = Allocate(in probe, dirBody, exec.ResolvedAllocator, duty, out _);
        if (forceN <= 0)
        {
            // Nothing left that pushes along the burn (the thrusters ran dry): the burn stops here.
            Finish(vehicle, exec, flown: false);
            return;
        }
        double dt = FrameClock.SpanS is > 0 and var span ? span : FrameClock.GridS;
        double scale = Math.Min(1.0, toGo.Length() * vehicle.TotalMass / (forceN * dt));
        double[] pulse = new double[duty.Length];
        for (int i = 0; i < duty.Length; i++) pulse[i] = duty[i] * scale * dt;
        RcsCommandChannel.Write(vehicle, probe.Modules, pulse);
        _fired[vehicle.Id] = (probe.Modules, probe.Force, pulse);
    }

    // ALIGN: until the body axis lies on the burn (within AlignToleranceDeg) the attitude controller
    // turns the craft the shortest way, no faster than the jets can stop it in the angle left (see
    // TurnRate), and nothing pushes; aligned, the controller lets go of the jets.
    // The line is the burn's whole delta-v: the turn's jets push too, and the to-go they set off it
    // is flown where the craft points.
    private static bool Turning(Vehicle vehicle, int axis, double3 burn)
    {
        double3 about = TurnAxis(Double3Ex.Transform(Axes[axis], vehicle.Attitude), double3.Normalize(burn), out double angle);
        if (angle <= AlignToleranceDeg * Math.PI / 180)
        {
            AttitudeController.Release(vehicle);
            return false;
        }
        doubleQuat turn = doubleQuat.CreateFromAxisAngle(about, angle);
        double rate = TurnRate(vehicle, Double3Ex.Transform(about, doubleQuat.Inverse(vehicle.Attitude)), angle, out _, out _, out _);
        AttitudeController.Steer(vehicle, doubleQuat.Concatenate(vehicle.Attitude, turn), double3.Zero,
            AttitudeController.Settings.Default with { CaptureRateDegS = rate * 180 / Math.PI });
        return true;
    }

    // The unit axis of the shortest turn that puts the unit vector on onto the unit vector dir, and its angle (rad).
    private static double3 TurnAxis(double3 on, double3 dir, out double angle)
    {
        angle = Math.Acos(Math.Clamp(double3.Dot(on, dir), -1, 1));
        double3 about = double3.Cross(on, dir);
        if (about.Length() < 1e-9) about = double3.Cross(on, Math.Abs(on.X) < 0.9 ? double3.UnitX : new double3(0, 1, 0));
        return double3.Normalize(about);
    }

    // The to-go (body frame) less its parts along axes no thruster pushes along, when those parts are
    // within the tolerance the burn is flown to; otherwise the to-go unchanged.
    private static double3 Flyable(in RcsProbe probe, double3 dv)
    {
        double3 off = new(probe.AxisForceN[dv.X < 0 ? 1 : 0] > 0 ? 0 : dv.X,
            probe.AxisForceN[dv.Y < 0 ? 3 : 2] > 0 ? 0 : dv.Y, probe.AxisForceN[dv.Z < 0 ? 5 : 4] > 0 ? 0 : dv.Z);
        return off.Length() <= ToleranceMs ? dv - off : dv;
    }

    // Adds the delta-v of last tick's pulses that fired (the step that just ran) to the flown sum:
    // the executor's own, and those the attitude controller's pulser fired (ALIGN's turn), at the
    // blocks' force the probe measures.
    private static void Account(Vehicle vehicle, RcsExecution exec)
    {
        double dt = FrameClock.SpanS is > 0 and var span ? span : FrameClock.GridS;
        double3 impulse = double3.Zero;
        if (_fired.Remove(vehicle.Id, out var fired))
            for (int i = 0; i < fired.Modules.Length; i++)
                impulse += Pushed(vehicle, fired.Modules[i], fired.Force, i, fired.Pulse[i], dt);
        if (KsaRcsTorqueControl.TakeFired(vehicle) is { } jets)
        {
            RcsProbe probe = ProbeCached(vehicle);
            for (int i = 0; i < jets.Modules.Length; i++)
                if (Array.IndexOf(probe.Modules, jets.Modules[i]) is >= 0 and var k)
                    impulse += Pushed(vehicle, jets.Modules[i], probe.Force, k, jets.Pulse[i], dt);
        }
        exec.FlownCci += Double3Ex.Transform(impulse, vehicle.Attitude) / vehicle.TotalMass;
    }

    // The impulse (body frame, N s) of one block's pulse at force column k, when its rockets were fed.
    private static double3 Pushed(Vehicle vehicle, ThrusterController module, double[] force, int k, double pulse, double dt)
        => pulse <= 0 || !RcsCommandChannel.Fed(vehicle, module) ? double3.Zero
            : new double3(force[3 * k], force[3 * k + 1], force[3 * k + 2]) * Math.Min(pulse, dt);

    private static void Finish(Vehicle vehicle, RcsExecution exec, bool flown)
    {
        Burn? burn = exec.ActiveBurn;
        RcsStop.Stop(vehicle, exec);
        if (!flown || burn is null) return;
        FlightComputer fc = vehicle.FlightComputer;
        if (StockBurnIdentity.IsLoaded(fc.Burn, burn)) fc.ReleaseBurn(vehicle);
        else fc.RemoveBurn(burn);
    }

    internal static void ForgetFired(Vehicle vehicle) => _fired.Remove(vehicle.Id);

    // The burn's delta-v in CCI: the loaded target's when the flight computer holds this burn,
    // else the burn's velocity-local delta-v turned at its time.
    private static double3 TargetCci(Vehicle vehicle, Burn burn)
    {
        if (vehicle.FlightComputer.Burn is { } loaded && StockBurnIdentity.IsLoaded(loaded, burn)) return loaded.DeltaVTargetCci;
        doubleQuat? vlf = vehicle.Orbit?.GetStateVectorsAt(burn.Time).GetVlf2ParentCci();
        return Double3Ex.Transform(burn.DeltaVVlf, QuaternionEx.OrIdentity(vlf));
    }

    // ---- probe, allocation and estimates ----

    internal static RcsProbe ProbeCached(Vehicle vehicle)
    {
        double now = Universe.GetElapsedSeconds();
        if (_probes.TryGetValue(vehicle.Id, out var cached) && cached.At == now && cached.Probe.Modules.Length == vehicle.Parts.Modules.Get<ThrusterController>().Length)
            return cached.Probe;
        RcsProbe probe = Probe(vehicle);
        _probes[vehicle.Id] = (now, probe);
        return probe;
    }

    private static RcsProbe Probe(Vehicle vehicle)
    {
        ThrusterController[] modules = vehicle.Parts.Modules.Get<ThrusterController>().ToArray();
        int n = modules.Length;
        double[] force = new double[3 * n], torque = new double[3 * n], flow = new double[n];
        ReadOnlySpan<RocketState> states = RocketStates.Of(vehicle.Parts);
        float3 com = vehicle.CenterOfMassAsmbF;
        float pressure = vehicle.PhysicsEnvironment.AtmosphericPressure;
        RcsCtrlFrame body = new(floatQuat.Identity);
        for (int i = 0; i < n; i++)
        {
            RcsWrenchTable.ComputeLive(modules[i], states, com, pressure, in body, out float3 f, out float3 t, out float q);
            // A block whose rockets found no propellant gives nothing.
            if (!RcsCommandChannel.Fed(vehicle, modules[i])) continue;
            force[3 * i] = f.X; force[3 * i + 1] = f.Y; force[3 * i + 2] = f.Z;
            torque[3 * i] = t.X; torque[3 * i + 1] = t.Y; torque[3 * i + 2] = t.Z;
            flow[i] = float.IsFinite(q) && q > 0 ? q : 0;
        }
        double[] axisForce = new double[6], axisFlow = new double[6];
        var partial = new RcsProbe(modules, force, torque, flow, axisForce, axisFlow);
        double[] duty = new double[n];
        for (int a = 0; a < 6; a++)
        {
            axisForce[a] = Allocate(in partial, Axes[a], RcsAllocator.Lp, duty, out double axisFlowKgS);
            axisFlow[a] = axisFlowKgS;
        }
        return partial;
    }

    /// <summary>
    /// The duties (0..1 per block) that push along the unit body direction <paramref name="dir"/>;
    /// returns the force along it (N) and the flow (kg/s). The LP gives the most force with no
    /// sideways force and no torque, at the least flow; Groups fires every block that faces the
    /// direction.
    /// </summary>
    private static double Allocate(in RcsProbe probe, double3 dir, RcsAllocator allocator, double[] duty, out double flowKgS)
    {
        Array.Clear(duty);
        flowKgS = 0;
        int n = probe.Modules.Length;
        if (n == 0) return 0;
        double[] F = probe.Force, T = probe.Torque, q = probe.Flow;
        if (allocator != RcsAllocator.Lp)
        {
            double along = 0;
            for (int i = 0; i < n; i++)
            {
                double3 f = new(F[3 * i], F[3 * i + 1], F[3 * i + 2]);
                if (q[i] <= 0 || double3.Dot(f, dir) <= 0.5 * f.Length()) continue;
                duty[i] = 1;
                along += double3.Dot(f, dir);
                flowKgS += q[i];
            }
            return along;
        }

        // Rows: 3 force (Σ F·u − s·dir = 0), 3 torque (Σ T·u + t⁺ − t⁻ = 0), n caps (u + p = 1).
        // Columns: u (n), p (n), s, then t⁺/t⁻ per axis. Stored by column.
        int rows = 6 + n, cols = 2 * n + 7;
        double[] A = new double[rows * cols], c = new double[cols], b = new double[rows];
        double forceSum = 0, flowSum = 0;
        for (int i = 0; i < n; i++)
        {
            forceSum += Math.Sqrt(F[3 * i] * F[3 * i] + F[3 * i + 1] * F[3 * i + 1] + F[3 * i + 2] * F[3 * i + 2]);
            flowSum += q[i];
        }
        if (forceSum <= 0 || flowSum <= 0) return 0;
        // Flow is priced far below force, so it only picks among the duties that give the most force.
        double flowPrice = 1e-4 * forceSum / flowSum;
        for (int i = 0; i < n; i++)
        {
            bool usable = q[i] > 0;
            for (int k = 0; k < 3; k++)
            {
                A[i * rows + k] = usable ? F[3 * i + k] : 0;
                A[i * rows + 3 + k] = usable ? T[3 * i + k] : 0;
            }
            A[i * rows + 6 + i] = 1;
            A[(n + i) * rows + 6 + i] = 1;
            b[6 + i] = usable ? 1 : 0;
            c[i] = usable ? flowPrice * q[i] : 0;
        }
        int sCol = 2 * n;
        A[sCol * rows + 0] = -dir.X;
        A[sCol * rows + 1] = -dir.Y;
        A[sCol * rows + 2] = -dir.Z;
        c[sCol] = -1;
        for (int k = 0; k < 3; k++)
        {
            A[(sCol + 1 + 2 * k) * rows + 3 + k] = 1;
            A[(sCol + 2 + 2 * k) * rows + 3 + k] = -1;
            c[sCol + 1 + 2 * k] = c[sCol + 2 + 2 * k] = TorquePrice;
        }
        double[]? x = RcsLpSolver.Solve(rows, cols, A, c, b);
        if (x is null || x[sCol] <= 1e-9) return 0;
        for (int i = 0; i < n; i++)
        {
            duty[i] = Math.Clamp(x[i], 0, 1);
            if (duty[i] < 1e-6) duty[i] = 0;
            flowKgS += duty[i] * q[i];
        }
        return x[sCol];
    }

    internal static RcsEstimates ComputeEstimates(Vehicle vehicle, BurnTarget target, in RcsProbe probe) =>
        Estimates(vehicle, target.DeltaVToGoCci, in probe);

    private static RcsEstimates Estimates(Vehicle vehicle, double3 dvCci, in RcsProbe probe)
    {
        var est = new RcsEstimates();
        double dv = dvCci.Length();
        if (!(dv > 0) || probe.Modules.Length == 0) return est;
        est.Valid = true;
        double mass = vehicle.TotalMass;
        double3 dirBody = double3.Normalize(Flyable(in probe, Double3Ex.Transform(dvCci, doubleQuat.Inverse(vehicle.Attitude))));
        double holdForce = Allocate(in probe, dirBody, RcsAllocator.Lp, new double[probe.Modules.Length], out double holdFlow);
        if (holdForce > 0 && holdFlow > 0)
        {
            est.HoldFeasible = true;
            est.HoldPropellantKg = Propellant(mass, dv, holdForce, holdFlow);
            est.HoldDurationSec = est.HoldPropellantKg / holdFlow;
        }
        // Align: the axis that flies the burn on the least propellant (the stronger one on a tie).
        int best = -1;
        for (int a = 0; a < 6; a++)
        {
            if (probe.AxisForceN[a] <= 0 || probe.AxisFlowKgS[a] <= 0) continue;
            double kg = Propellant(mass, dv, probe.AxisForceN[a], probe.AxisFlowKgS[a]);
            if (best < 0 || kg < est.AlignTotalPropellantKg - 1e-9
                || (Math.Abs(kg - est.AlignTotalPropellantKg) <= 1e-9 && probe.AxisForceN[a] > probe.AxisForceN[best]))
            {
                best = a;
                est.AlignTotalPropellantKg = kg;
                est.AlignDurationSec = kg / probe.AxisFlowKgS[a];
            }
        }
        est.AlignFeasible = best >= 0;
        est.AlignAxis = Math.Max(best, 0);
        if (!est.AlignFeasible) return est;
        // Its total counts the turn that puts the axis on the burn from where the craft points now:
        // the jets that start and stop it, and the burn then flies what their pushes leave of it.
        double3 about = TurnAxis(Axes[best], dirBody, out double angle);
        TurnRate(vehicle, about, angle, out double turnKg, out double3 startNs, out double3 stopNs);
        doubleQuat aligned = doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(about, angle), vehicle.Attitude);
        double3 left = dvCci - (Double3Ex.Transform(startNs, vehicle.Attitude) + Double3Ex.Transform(stopNs, aligned)) / mass;
        double force = Allocate(in probe, double3.Normalize(Flyable(in probe, Double3Ex.Transform(left, doubleQuat.Inverse(aligned)))),
            RcsAllocator.Lp, new double[probe.Modules.Length], out double flow);
        if (force > 0 && flow > 0)
        {
            est.AlignTotalPropellantKg = Propellant(mass, left.Length(), force, flow);
            est.AlignDurationSec = est.AlignTotalPropellantKg / flow;
        }
        est.AlignTotalPropellantKg += turnKg;
        return est;
    }

    // ALIGN's turn through angle (rad) about the unit body axis about: the rate it is flown at
    // (rad/s), the attitude controller's capture at that angle on the jets' torque about the axis
    // (the weaker way); the propellant of spinning up to that rate and stopping again (kg), and
    // the impulse (body frame, N s) the jets push the craft with to start it and to stop it.
    private static double TurnRate(Vehicle vehicle, double3 about, double angle, out double kg, out double3 startNs, out double3 stopNs)
    {
        double3 side = double3.Normalize(double3.Cross(about, Math.Abs(about.X) < 0.9 ? double3.UnitX : new double3(0, 1, 0)));
        double3 third = double3.Cross(about, side);
        RcsTorqueAllocator? jets = KsaRcsTorqueControl.Measure(vehicle, about, side, third, out _);
        RcsTorqueAllocator.AxisAuthority up = jets?.Characterise(0, 1) ?? default, down = jets?.Characterise(0, -1) ?? default;
        AttitudeController.Inertias(vehicle, about, side, third, out double inertia, out _, out _);
        var settings = AttitudeController.Settings.Default;
        double rate = AttitudeController.SqrtCapture(new double3(angle, 0, 0), settings.BandwidthRadS / (2 * settings.Damping),
            settings.CaptureRateDegS * Math.PI / 180, Math.Min(up.MaxTorqueNm, down.MaxTorqueNm) / inertia).X;
        double momentum = inertia * rate;
        kg = momentum * (up.FlowPerNm + down.FlowPerNm);
        startNs = momentum * (up.ForcePerNmX * about + up.ForcePerNmY * side + up.ForcePerNmZ * third);
        stopNs = momentum * (down.ForcePerNmX * about + down.ForcePerNmY * side + down.ForcePerNmZ * third);
        return rate;
    }

    // The rocket equation at the allocation's effective exhaust velocity (force over flow).
    private static double Propellant(double mass, double dv, double forceN, double flowKgS) =>
        mass * (1 - Math.Exp(-dv * flowKgS / forceN));

    /// <summary>The propellant in the tanks the thrusters draw from (kg), once per frame.</summary>
    internal static double AvailablePropellantCached(Vehicle vehicle)
    {
        double now = Universe.GetElapsedSeconds();
        if (_propellant.TryGetValue(vehicle.Id, out var cached) && cached.At == now) return cached.Kg;
        double kg = vehicle.Parts.Modules.Get<ThrusterController>().ToArray()
            .SelectMany(t => t.Rockets).SelectMany(r => r.Cores).SelectMany(c => c.Tanks)
            .Where(t => t.PropellantUseEnabled).Distinct().Sum(t => vehicle.Parts.PropellantOf(t));
        _propellant[vehicle.Id] = (now, kg);
        return kg;
    }
}
