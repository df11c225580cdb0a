// Stand-in for the game: the vehicle and its flight computer. A vehicle is simple real state: its
// position and velocity around its parent body (CCI), an attitude (body to CCI) and body rates, a
// throttle, and its parts. Update moves it as a rigid body (Motion.cs) under point-mass gravity, the
// thrust of its lit engines (through their nozzles or along their gimbals' commanded directions) and
// of its RCS thruster blocks for their commanded pulse times, burning their propellant, and the air
// on its aero panels (the air turns with the body); the torques of those forces about the centre of mass turn it. Nothing more (no
// collisions beyond resting on the ground). A vehicle resting on the surface stays there, turning
// with the body, until its thrust beats its weight. The stock auto-burn points the vehicle along the burn outright and fires
// until the burn's delta-v is delivered or the propellant runs out, in AutoBurn and in Auto (from the
// loaded burn's time), then loads the plan's next burn; its mode left or its burn deleted mid-burn,
// it cuts the throttle it held; the burn editor takes a typed prograde
// delta-v. The flight computer's
// attitude-control settings (which system steers each axis, RCS mode, deadband, authorities) are
// plain state.
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA;

public enum FlightComputerBurnMode { None, Manual, Auto, AutoBurn, Burn, Executing, NextNodeWarp, VabStage }
public enum FlightComputerAction { AutoWarp }
public enum CommandPodCrew { Unmanned, CrewedIncapacitated, CrewedGoood }
/// <summary>Probe-core power rungs, worst first: a higher value is a better rung.</summary>
public enum ProbeCorePower { Destroyed, ModuleOff, NoCircuitPower, InStorm, Rebooting, Good }
public enum VehicleControl { None, Limited, Full }
/// <summary>What turns the vehicle about an axis.</summary>
public enum AttitudeControlSystem { None, Rcs, ThrustVectorControl }
public enum RcsMode { Off, On }

[Flags]
public enum ThrusterMapFlags { None = 0, PitchUp = 1, PitchDown = 2, YawLeft = 4, YawRight = 8, RollLeft = 16, RollRight = 32 }

/// <summary>The pilot's manual inputs this frame.</summary>
public sealed class ManualControlInputs
{
    public ThrusterMapFlags ThrusterCommandFlags;
}

public enum VehicleReferenceFrame { Inertial, Surface, Orbital, Velocity, BurnTarget }

/// <summary>Where a vehicle is (near its parent's surface or in space).</summary>
public sealed class VehicleRegion
{
    private readonly Vehicle _vehicle;
    internal VehicleRegion(Vehicle vehicle) { _vehicle = vehicle; }
    public VehicleReferenceFrame GetVehicleReferenceFrame() =>
        _vehicle.Altitude < Math.Max(_vehicle.Parent.GetAtmosphereRadius() - _vehicle.Parent.MeanRadius, 10_000)
            ? VehicleReferenceFrame.Surface : VehicleReferenceFrame.Orbital;
}

public static class VehicleRegionEx
{
    public static VehicleReferenceFrame GetVehicleReferenceFrame(VehicleRegion region) => region.GetVehicleReferenceFrame();
}

/// <summary>A planned burn: its time and impulsive delta-v in the velocity-local frame.</summary>
public class Burn
{
    public Burn(Vehicle vehicle, UniverseTime time, double3 deltaVVlf)
    {
        Vehicle = vehicle;
        Time = time;
        DeltaVVlf = deltaVVlf;
    }

    public Vehicle Vehicle { get; }
    public UniverseTime Time { get; }
    public UniverseTime ImpulseTime => Time;
    public double3 DeltaVVlf { get; private set; }
    public FlightPlan? FlightPlan { get; set; }
    /// <summary>Whether the burn's editing gizmo shows on the map.</summary>
    public bool IsGizmoActive { get; set; } = true;

    /// <summary>
    /// A burn at <paramref name="time"/> on <paramref name="patch"/>, with its forecast: the patch up to
    /// the burn, then the conic the finite burn (the vehicle's full-throttle phases) leaves it on.
    /// </summary>
    public static Burn Create(OrbitPointCce point, double time, double3 deltaVVlf, PatchedConic patch, Vehicle vehicle)
    {
        var burn = new Burn(vehicle, new UniverseTime(time), deltaVVlf);
        var forecast = new FlightPlan();
        var before = new PatchedConic(patch.Orbit, patch.StartTime, UniverseTime.EndOfTime);
        forecast.Patches.Add(before);
        bool impacted = false;
        forecast.TryAddFiniteBurn(burn.Time, deltaVVlf, before, vehicle.FlightComputer.GetFullThrottlePhases(), ref impacted);
        burn.FlightPlan = forecast;
        return burn;
    }

    /// <summary>The throttle the burn is planned at; null for the engines' default.</summary>
    public float? PlannedThrottle { get; set; }

    /// <summary>A child burn of a departure burn (drawn under its parent).</summary>
    public bool ParentDepartureBurn { get; set; }

    /// <summary>
    /// The burn editor window's content: the burn's delta-v and time, and when editable its prograde
    /// delta-v (a typed value moves the burn: its forecast is made again and the computer loads it anew).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawBurnEditorWindowContent(Vehicle vehicle, FlightComputer flightComputer, bool editable, bool detached)
    {
        Brutal.ImGuiApi.ImGui.Text(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Burn {0:F1} m/s at T{1:+0;-0} s", DeltaVVlf.Length(), (Time - Universe.GetElapsedTime()).Seconds()));
        double prograde = DeltaVVlf.X;
        if (!editable || FlightPlan is not { Patches.Count: > 0 } plan
            || !Brutal.ImGuiApi.ImGui.InputDouble("PROGRADE##BurnPrograde", ref prograde)) return;
        DeltaVVlf = new double3(prograde, DeltaVVlf.Y, DeltaVVlf.Z);
        FlightPlan = Create(default, Time.Seconds(), DeltaVVlf, plan.Patches[0], vehicle).FlightPlan;
        flightComputer.RemoveBurn(this);
        flightComputer.AddBurn(this);
    }

    // map drawing (area: map)
    /// <summary>The conic the burn is placed on: the first patch of its forecast, the coast up to it.</summary>
    public PatchedConic? Patch => FlightPlan is { Patches.Count: > 0 } plan ? plan.Patches[0] : null;
}

/// <summary>The burn the flight computer is loaded with, and its progress.</summary>
public class BurnTarget
{
    public BurnTarget(Burn burn, UniverseTime ignitionTime, double3 deltaVTargetCci, double burnDuration)
    {
        Burn = burn;
        IgnitionTime = ignitionTime;
        DeltaVTargetCci = deltaVTargetCci;
        BurnDuration = burnDuration;
    }

    public Burn Burn { get; private set; }
    public UniverseTime IgnitionTime { get; private set; }
    public UniverseTime ImpulsiveInstant => Burn.ImpulseTime;
    public double3 DeltaVTargetCci { get; private set; }
    public double BurnDuration { get; private set; }
    public UniverseTime? StartedAt { get; internal set; }
    public float3 DeltaVAccumCci { get; internal set; }
    public double3 DeltaVToGoCci => DeltaVTargetCci - double3.Unpack(DeltaVAccumCci);
    public float? PlannedThrottle => Burn?.PlannedThrottle;

    /// <summary>A target not yet loaded with a burn (see <see cref="UpdateFromBurn"/>).</summary>
    public BurnTarget() { Burn = null!; }

    /// <summary>Loads <paramref name="burn"/> afresh, as the flight computer would: its delta-v in CCI, duration and ignition at full throttle.</summary>
    public void UpdateFromBurn(Burn burn)
    {
        var at = burn.Vehicle.Orbit!.GetStateVectorsAt(burn.Time);
        Burn = burn;
        DeltaVTargetCci = Double3Ex.Transform(burn.DeltaVVlf, QuaternionEx.OrIdentity(at.GetVlf2ParentCci()));
        BurnDuration = FiniteBurnPredictor.BurnDuration(burn.Vehicle.FlightComputer.GetFullThrottlePhases(), burn.DeltaVVlf.Length());
        IgnitionTime = double.IsFinite(BurnDuration) ? burn.Time - BurnDuration / 2 : burn.Time;
        StartedAt = null;
        DeltaVAccumCci = default;
    }

    // ---- burns (finite-burn warp) ----
    /// <summary>
    /// When the auto-burn starts turning the vehicle onto the burn. The stand-in's auto-burn sets the
    /// attitude outright, so the turn starts at ignition; end of time while none is set.
    /// </summary>
    public UniverseTime AlignmentStartTime => IgnitionTime;
}

public sealed partial class BurnPlan
{
    internal readonly List<Burn> Burns = new();
    public int BurnCount => Burns.Count;
    public Burn? FindFirstExecutableBurn() => Burns.Where(b => b.Time >= Universe.GetElapsedTime() - 600).MinBy(b => b.Time.Seconds());
    public bool TryGetBurn(int index, out Burn? burn)
    {
        burn = index >= 0 && index < Burns.Count ? Burns[index] : null;
        return burn != null;
    }
    public int TryGetBurnIndex(Burn burn) => Burns.IndexOf(burn);
    /// <summary>The last burn of the plan (by time) that changes the velocity; null when none does.</summary>
    public Burn? FindFinalNontrivialBurn() => Burns.Where(b => b.DeltaVVlf.LengthSquared() > 0).MaxBy(b => b.Time.Seconds());
}

/// <summary>Peak performance of the lit engines.</summary>
public readonly record struct EnginePerformance(float Thrust, float MassFlowRate, float ExhaustVelocity, float MinThrottle);

public readonly record struct MassProperties(double Mass)
{
    /// <summary>The centre of mass in the frame the properties are given in (m).</summary>
    public float3 Offset { get; init; }
}

/// <summary>The vehicle's flight computer: burn mode, burn plan and the loaded burn.</summary>
public sealed class FlightComputer
{
    private readonly Vehicle _vehicle;
    internal FlightComputer(Vehicle vehicle) { _vehicle = vehicle; }

    public FlightComputerBurnMode BurnMode { get; set; } = FlightComputerBurnMode.Manual;
    public BurnPlan BurnPlan { get; } = new();
    public BurnTarget? Burn { get; private set; }
    public bool AutoBurnCompleted { get; private set; }
    public bool AutoBurnStoppedOutOfPropellant { get; private set; }
    public double AmbientPressure => _vehicle.AmbientPressure;
    public MassProperties TotalMassPropsBody => new(_vehicle.TotalMass);

    public EnginePerformance ActiveEnginePerformanceMax
    {
        get
        {
            double thrust = 0, flow = 0;
            foreach (var r in _vehicle.LitRockets()) { thrust += r.Thrust; flow += r.MassFlowRate; }
            return new EnginePerformance((float)thrust, (float)flow, flow > 0 ? (float)(thrust / flow) : 0f, 0f);
        }
    }

    /// <summary>The lit engines at full throttle until their propellant runs out: one phase.</summary>
    public ReadOnlySpan<FiniteBurnPhase> GetFullThrottlePhases()
    {
        var perf = ActiveEnginePerformanceMax;
        if (perf.Thrust <= 0) return ReadOnlySpan<FiniteBurnPhase>.Empty;
        double fuel = _vehicle.LitRockets().SelectMany(r => r.Cores).SelectMany(c => c.Tanks).Distinct()
            .Sum(t => _vehicle.Parts.PropellantOf(t));
        return new[] { new FiniteBurnPhase(perf.Thrust, perf.MassFlowRate, _vehicle.TotalMass, fuel / perf.MassFlowRate, false) };
    }

    /// <summary>Adds a burn to the plan and loads the first executable one.</summary>
    public void AddBurn(Burn burn)
    {
        BurnPlan.Burns.Add(burn);
        LoadFirstBurn();
    }

    public void RemoveBurn(Burn burn)
    {
        BurnPlan.Burns.Remove(burn);
        if (Burn?.Burn == burn) Burn = null;
        LoadFirstBurn();
    }

    private void LoadFirstBurn()
    {
        if (Burn != null || BurnPlan.FindFirstExecutableBurn() is not { } burn) return;
        var at = _vehicle.Orbit!.GetStateVectorsAt(burn.Time);
        double3 dvCci = Double3Ex.Transform(burn.DeltaVVlf, QuaternionEx.OrIdentity(at.GetVlf2ParentCci()));
        double duration = FiniteBurnPredictor.BurnDuration(GetFullThrottlePhases(), burn.DeltaVVlf.Length());
        Burn = new BurnTarget(burn, double.IsFinite(duration) ? burn.Time - duration / 2 : burn.Time, dvCci, duration);
    }

    private bool _firing;

    /// <summary>Stock auto-burn for one step (in AutoBurn, or Auto: the loaded burn at its time); true while it fires.</summary>
    internal bool RunAutoBurn(UniverseTime time, double dt)
    {
        AutoBurnCompleted = false;
        AutoBurnStoppedOutOfPropellant = false;
        bool wasFiring = _firing;
        _firing = false;
        if (BurnMode is not (FlightComputerBurnMode.AutoBurn or FlightComputerBurnMode.Auto) || Burn is not { } target
            || time < target.IgnitionTime)
        {
            // Its mode or its burn gone mid-burn, the auto-burn lets go of the throttle it held.
            if (wasFiring) _vehicle.Throttle = 0f;
            return false;
        }
        double3 toGo = target.DeltaVToGoCci;
        if (double3.Dot(toGo, target.DeltaVTargetCci) <= 0 || toGo.Length() < 0.01)
        {
            AutoBurnCompleted = true;
            ReleaseBurn(_vehicle);
            return false;
        }
        if (!_vehicle.LitRockets().Any())
        {
            AutoBurnStoppedOutOfPropellant = true;
            ReleaseBurn(_vehicle);
            return false;
        }
        target.StartedAt ??= time;
        _vehicle.Attitude = Vehicle.PointingAlong(toGo);
        _vehicle.Throttle = 1f;
        return _firing = true;
    }

    internal void Accumulate(double3 dvCci)
    {
        if (Burn is { StartedAt: not null } target)
            target.DeltaVAccumCci = float3.Pack(double3.Unpack(target.DeltaVAccumCci) + dvCci);
    }

    /// <summary>
    /// Ends the loaded burn (completed or out of propellant): it leaves the plan, the mode goes manual
    /// and the plan's next burn is loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseBurn(Vehicle vehicle)
    {
        if (Burn is { } target) BurnPlan.Burns.Remove(target.Burn);
        Burn = null;
        BurnMode = FlightComputerBurnMode.Manual;
        vehicle.Throttle = 0f;
        LoadFirstBurn();
    }

    // ---- attitude control: configuration state that a run or a test sets (nothing here turns the
    // vehicle: the mod's commands to its thrusters, gimbals and fins do) ----

    /// <summary>What turns the vehicle about its roll (X), pitch (Y) and yaw (Z) axes.</summary>
    public (AttitudeControlSystem X, AttitudeControlSystem Y, AttitudeControlSystem Z) ActiveControlSystem { get; set; }
    public RcsMode RCSMode { get; set; } = RcsMode.On;
    /// <summary>The attitude error the attitude task lets stand, radians.</summary>
    public float AngleDeadband { get; set; } = 0.01f;
    /// <summary>The rate one RCS pulse gives about each axis, rad/s.</summary>
    public float3 RateBit { get; set; }
    /// <summary>The angular acceleration the RCS thrusters give about each axis, rad/s².</summary>
    public float3 RcsTorqueAuthority { get; set; }
    /// <summary>The largest angular acceleration the engine gimbals give about each axis, rad/s².</summary>
    public float3 TvcTorqueAuthorityMax { get; set; }
    /// <summary>The natural frequency of the gimbal's tracking loop about each axis, rad/s.</summary>
    public float3 TvcNaturalFrequency { get; set; }

    /// <summary>
    /// How long the gimbal's tracking loop takes to bring an error of <paramref name="pointingError"/>
    /// within <paramref name="tolerance"/>: a critically damped loop at
    /// <paramref name="naturalFrequency"/>, e(t) = e0 (1 + ωt) e^(-ωt), sampled every
    /// <paramref name="controlPeriod"/>. Infinite without authority or frequency.
    /// </summary>
    public static double ComputeTvcTrackSettleDuration(double controlPeriod, float authority, float naturalFrequency,
        float pointingError, double tolerance)
    {
        if (!(authority > 0f) || !(naturalFrequency > 0f) || !(controlPeriod > 0)) return double.PositiveInfinity;
        double e0 = Math.Abs(pointingError);
        if (e0 <= tolerance) return 0;
        for (int k = 1; k < 1_000_000; k++)
        {
            double wt = naturalFrequency * k * controlPeriod;
            if (e0 * (1 + wt) * Math.Exp(-wt) <= tolerance) return k * controlPeriod;
        }
        return double.PositiveInfinity;
    }
}

/// <summary>A vehicle: parts, flight computer and its motion around its parent body.</summary>
public partial class Vehicle : Astronomical, IOrbiter
{
    private ManualControlInputs? manualControlInputs = new();
    private readonly HashSet<Enum> _setEnums = new();
    private double3 _position, _velocity;

    public Vehicle(string id, Celestial parent, PartTree parts) : base(id)
    {
        Parent = parent;
        Parts = parts;
        FlightComputer = new FlightComputer(this);
        VehicleRegion = new VehicleRegion(this);
    }

    public Celestial Parent { get; private set; }
    public PartTree Parts { get; }
    public FlightComputer FlightComputer { get; }
    public VehicleRegion VehicleRegion { get; }
    public VehicleReferenceFrame NavBallFrame { get; private set; } = VehicleReferenceFrame.Surface;
    public bool IsDisposed { get; private set; }
    public bool IsControllable { get; set; } = true;
    public bool HasLaunched { get; private set; }
    /// <summary>Resting on the surface (held there until the thrust beats the weight).</summary>
    public bool Landed { get; private set; }
    /// <summary>Body to CCI; the thrust acts along the body +X axis.</summary>
    public doubleQuat Attitude { get; set; } = doubleQuat.Identity;
    /// <summary>Throttle of the lit engines, 0..1.</summary>
    public float Throttle { get; set; }
    public double3 PositionCci => _position;
    public double3 VelocityCci => _velocity;
    public double TotalMass => Parts.TotalMass;
    public double Altitude => _position.Length() - Parent.MeanRadius;
    public double AmbientPressure => Parent is { } p && p.AtmosphereHeight > 0 && Altitude < p.AtmosphereHeight
        ? p.SurfacePressure * Math.Exp(-Altitude / p.ScaleHeight) : 0;
    public doubleQuat GetAsmb2Cci() => Attitude;
    public double3 GetPositionEcl() => _position + (Parent.Orbit?.StateVectors.PositionCci ?? double3.Zero);

    /// <summary>Places the vehicle at rest on the surface at <paramref name="positionCci"/>.</summary>
    public void PlaceLanded(double3 positionCci)
    {
        _position = positionCci;
        _velocity = GroundVelocity();
        Landed = true;
        Orbit = SurfaceOrbit(Universe.GetElapsedTime());
    }

    // A craft at rest on the surface still has a conic, as the game gives every vehicle one: the fall
    // from where it stands, with the ground's speed.
    private Orbit SurfaceOrbit(UniverseTime time) => Orbit.CreateFromStateCci(Parent, time, _position, _velocity);

    // The velocity of the ground (and of the air, which turns with it) where the craft is.
    private double3 GroundVelocity() => double3.Cross(new double3(0, 0, Parent.AngularVelocity), _position);

    /// <summary>Places the vehicle in flight with the given state.</summary>
    public void PlaceInFlight(UniverseTime time, double3 positionCci, double3 velocityCci)
    {
        _position = positionCci;
        _velocity = velocityCci;
        Landed = false;
        HasLaunched = true;
        Orbit = Orbit.CreateFromStateCci(Parent, time, positionCci, velocityCci);
    }

    public void SetNavBallFrame(VehicleReferenceFrame frame) => NavBallFrame = frame;

    public static VehicleControl ComputeControl(CommandPodCrew crew, ProbeCorePower power) =>
        crew == CommandPodCrew.CrewedGoood || power == ProbeCorePower.Good ? VehicleControl.Full
        : crew == CommandPodCrew.CrewedIncapacitated || power == ProbeCorePower.Rebooting ? VehicleControl.Limited
        : VehicleControl.None;

    /// <summary>The attitude whose body +X axis points along <paramref name="direction"/>.</summary>
    public static doubleQuat PointingAlong(double3 direction)
    {
        double3 x = double3.NormalizeOrZero(direction);
        if (x == double3.Zero) return doubleQuat.Identity;
        double3 helper = Math.Abs(x.Z) < 0.9 ? double3.UnitZ : double3.UnitX;
        double3 y = double3.Normalize(double3.Cross(helper, x));
        return doubleQuat.FromAxes(x, y, double3.Cross(x, y));
    }

    /// <summary>The rockets of the lit engines that still have propellant.</summary>
    public IEnumerable<Rocket> LitRockets()
    {
        var moles = Parts.Moles.States.ToArray();
        foreach (var e in Parts.Modules.Get<EngineController>().ToArray())
            if (e.IsActive)
                foreach (var r in e.Rockets)
                    if (r.Cores.All(c => c.ComputePropellantAvailable(moles, true)))
                        yield return r;
    }

    /// <summary>One simulation step of <paramref name="dt"/> seconds from <paramref name="time"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(UniverseTime time, double dt)
    {
        // The stock auto-burn holds the attitude itself: the vehicle does not turn while it fires.
        bool held = FlightComputer.RunAutoBurn(time, dt);
        var rockets = LitRockets().ToArray();
        var states = Parts.RocketStates;
        var coreStates = Parts.CoreStates;
        for (int i = 0; i < states.Length; i++) states[i].Throttle = 0f;
        for (int i = 0; i < coreStates.Length; i++) coreStates[i].Throttle = 0f;
        foreach (var r in rockets)
        {
            states[r.StatesIdx].Throttle = Throttle;
            foreach (var c in r.Cores) coreStates[c.StatesIdx].Throttle = Throttle;
        }
        var thrustLines = EngineThrustLines(rockets);
        // Each RCS block fires for its commanded pulse time from the start of the step (the command is used up).
        var blocks = Parts.Modules.Get<ThrusterController>().ToArray();
        var pulses = new double[blocks.Length];
        for (int i = 0; i < blocks.Length; i++)
        {
            ref ThrusterControllerState state = ref Parts.ThrusterStates[blocks[i].StatesIdx];
            pulses[i] = blocks[i].IsActive ? Math.Clamp(state.CommandPulseTime, 0, dt) : 0;
            state.CommandPulseTime = 0;
        }
        var aero = new Aero.Aerodynamics(Parts.Parts);
        bool acts = rockets.Length > 0 && Throttle > 0 || pulses.Any(p => p > 0) || AirDensity() > 0 || BodyRates != double3.Zero;
        int substeps = acts ? Math.Max(1, (int)Math.Ceiling(dt / MaxSubstepS - 1e-9)) : 1;
        double h = dt / substeps;
        double3 com = double3.Unpack(CenterOfMassAsmbF);
        double[] inertia = InertiaAbout(com);
        double3 gravity(double3 r) => -Parent.Mu / Math.Pow(r.Length(), 3) * r;
        for (int k = 0; k < substeps; k++)
        {
            double3 force = double3.Zero, torque = double3.Zero;
            foreach (var (at, along, rocket, share) in thrustLines)
            {
                double3 f = along * (rocket.Thrust * Throttle * share);
                force += f;
                torque += double3.Cross(at - com, f);
            }
            foreach (var r in rockets) Burn(r, r.MassFlowRate * Throttle * h);
            force += FireThrusters(blocks, pulses, k * h, h, com, ref torque);
            double mass = TotalMass;
            double3 thrustAcc = Double3Ex.Transform(force, Attitude) / mass;
            double density = AirDensity();
            if (density > 0)
            {
                aero.Forces(Double3Ex.Transform(GroundVelocity() - _velocity, doubleQuat.Inverse(Attitude)), density, com, out var air, out var moment);
                force += air;
                torque += moment;
            }
            double3 acc = Double3Ex.Transform(force, Attitude) / mass;
            if (Landed)
            {
                BodyRates = double3.Zero;
                if (double3.Dot(acc + gravity(_position), double3.Normalize(_position)) <= 0)
                {
                    // held on the ground, the craft turns with the body
                    var turn = doubleQuat.CreateFromAxisAngle(double3.UnitZ, Parent.AngularVelocity * h);
                    _position = Double3Ex.Transform(_position, turn);
                    _velocity = GroundVelocity();
                    Attitude = doubleQuat.Concatenate(Attitude, turn);
                    continue;
                }
                Landed = false;
                HasLaunched = true;
            }
            // velocity Verlet over the substep
            double3 a0 = gravity(_position) + acc;
            _position += _velocity * h + a0 * (h * h / 2);
            double3 a1 = gravity(_position) + acc;
            _velocity += (a0 + a1) * (h / 2);
            FlightComputer.Accumulate(thrustAcc * h);
            if (held) BodyRates = double3.Zero;
            else Turn(inertia, torque, h);
            if (_position.Length() <= Parent.MeanRadius)
            {
                _position = double3.Normalize(_position) * Parent.MeanRadius;
                _velocity = GroundVelocity();
                BodyRates = double3.Zero;
                Landed = true;
                Orbit = SurfaceOrbit(time + dt);
                return;
            }
        }
        if (Landed)
        {
            if (Parent.AngularVelocity != 0) Orbit = SurfaceOrbit(time + dt);
            return;
        }
        Orbit = Orbit.CreateFromStateCci(Parent, time + dt, _position, _velocity);
        CrossSpheres(time + dt);
    }

    // Fires each block for the part of its pulse that falls in the substep [from, from + h): its
    // rockets push along the block's direction at its position and burn their propellant. Returns
    // the mean force over the substep in the assembly frame (N) and adds its torque about com.
    private double3 FireThrusters(ThrusterController[] blocks, double[] pulses, double from, double h, double3 com, ref double3 torque)
    {
        var moles = Parts.Moles.States.ToArray();
        double3 force = double3.Zero;
        for (int i = 0; i < blocks.Length; i++)
        {
            double on = Math.Min(pulses[i], from + h) - from;
            if (on <= 0) continue;
            ThrusterController t = blocks[i];
            bool fed = false;
            double3 dir = double3.NormalizeOrZero(double3.Unpack(t.ThrustDirectionAsmb));
            foreach (var r in t.Rockets)
            {
                if (!r.Cores.All(c => c.ComputePropellantAvailable(moles, true))) continue;
                fed = true;
                double3 f = dir * (r.Thrust * on / h);
                force += f;
                torque += double3.Cross(double3.Unpack(t.PositionAsmb) - com, f);
                Burn(r, r.MassFlowRate * on);
            }
            Parts.ThrusterStates[t.StatesIdx].IsPropellantAvailable = fed;
        }
        return force;
    }

    // takes the rocket's propellant from its cores' tanks, evenly over those that hold some
    private void Burn(Rocket rocket, double kg)
    {
        var tanks = rocket.Cores.SelectMany(c => c.Tanks).Where(t => t.PropellantUseEnabled && Parts.PropellantOf(t) > 0).Distinct().ToArray();
        foreach (var t in tanks) Parts.SetPropellant(t, Parts.PropellantOf(t) - kg / tanks.Length);
    }

    /// <summary>The vehicle leaves the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
        IsDisposed = true;
        Universe.CurrentSystem?.All.Remove(this);
    }

    // ---- flight computer switches (gauge buttons set and toggle them) ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnum(Enum enumValue)
    {
        if (enumValue is FlightComputerBurnMode mode) FlightComputer.BurnMode = mode;
        else _setEnums.Add(enumValue);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleEnum(Enum enumValue)
    {
        if (enumValue is FlightComputerBurnMode mode)
            FlightComputer.BurnMode = FlightComputer.BurnMode == mode ? FlightComputerBurnMode.Manual : mode;
        else if (!_setEnums.Remove(enumValue)) _setEnums.Add(enumValue);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSet(Enum value) => value is FlightComputerBurnMode mode ? FlightComputer.BurnMode == mode : _setEnums.Contains(value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsFlightComputerDisabled(Enum value) => !IsControllable;

    public bool IsFlightComputerDisabled(FlightComputerAction action) => !IsControllable;

    /// <summary>The pilot's inputs of this frame (null when none).</summary>
    public ManualControlInputs? ManualInputs => manualControlInputs;

    /// <summary>Whether the vehicle touches the ground or flies.</summary>
    public VehicleSituation Situation => Landed ? VehicleSituation.Landed : VehicleSituation.Flying;

    /// <summary>The surroundings the physics sees: the stand-in's bodies are smooth, oceanless spheres.</summary>
    public PhysicsEnvironment PhysicsEnvironment => new(Parent, (float)AmbientPressure, true, Parent.MeanRadius, 0);

    /// <summary>The radius of a sphere round the vehicle that holds all its parts (m); the stand-in's parts have no size of their own.</summary>
    public int BoundingSphereRadiusBody { get; set; }

    /// <summary>
    /// Dynamic pressure 1/2 rho v^2 (Pa), with the density of the isothermal atmosphere at this
    /// pressure, rho = p / (g H) with the surface's g, and the velocity relative to the air, which turns with the body.
    /// </summary>
    public double ComputeDynamicPressure() => 0.5 * AirDensity() * (_velocity - GroundVelocity()).LengthSquared();

    IParentBody? IOrbiter.Parent => Parent;

    /// <summary>The vehicle's stock target (the planner's and the map's), if any.</summary>
    public IOrbiter? Target { get; set; }

    private readonly FlightPlan _flightPlan = new();

    /// <summary>
    /// The trajectory ahead: the current orbit's conic and the conics it goes on to through the
    /// spheres of influence it crosses (see Spheres.cs), rebuilt whenever the orbit changed (burns
    /// added to it stay until then). Empty while landed.
    /// </summary>
    public FlightPlan FlightPlan
    {
        get
        {
            if (Orbit is null || Landed) _flightPlan.Patches.Clear();
            else if (_flightPlan.Patches.Count == 0 || _flightPlan.Patches[0].Orbit != Orbit)
            {
                _flightPlan.Patches.Clear();
                _flightPlan.Patches.Add(new PatchedConic(Orbit, null, UniverseTime.EndOfTime));
                _flightPlan.FollowSpheres(Universe.GetElapsedTime(), 4);
            }
            return _flightPlan;
        }
    }

    /// <summary>
    /// The centre of mass in the vehicle's assembly frame: each part's dry mass and the propellant
    /// of its tanks, placed at the part's position.
    /// </summary>
    public float3 CenterOfMassAsmbF
    {
        get
        {
            double total = 0;
            double3 moment = double3.Zero;
            foreach (Part part in Parts.Parts)
            {
                double mass = PartMass(part);
                total += mass;
                moment += part.PositionVehicleAsmb * mass;
            }
            return total > 0 ? float3.Pack(moment / total) : float3.Zero;
        }
    }

    /// <summary>The mass and centre of mass in the assembly frame.</summary>
    public MassProperties TotalMassPropsAsmb => new(TotalMass) { Offset = CenterOfMassAsmbF };

    /// <summary>Body-frame angular rates (rad/s), the vehicle's spin; a run or a test may set them.</summary>
    public double3 BodyRates { get; set; }
}

/// <summary>Where a vehicle is: in contact with a surface or flying.</summary>
public enum VehicleSituation { Flying, Landed, Splashed }

public static class SituationEx
{
    public static bool HasAnyContact(VehicleSituation situation) => situation != VehicleSituation.Flying;
}

/// <summary>A vehicle's physical surroundings: the nearest body, the air pressure and the local surface radii.</summary>
public readonly record struct PhysicsEnvironment(Celestial ClosestParent, float AtmosphericPressure, bool InPhysicsRadius,
    double TerrainRadius, double OceanRadius);

/// <summary>One option of the flight computer gauge's enum list.</summary>
public sealed class EnumTypeOption
{
    public EnumTypeOption(Type type) { Type = type; }
    public Type Type { get; }
}

/// <summary>A flight-computer gauge button bound to one enum value of the vehicle.</summary>
public sealed class GaugeButtonFlightComputer
{
    /// <summary>The enum types the gauge offers buttons for.</summary>
    public static List<EnumTypeOption> EnumTypes = new() { new(typeof(FlightComputerBurnMode)), new(typeof(FlightComputerAction)) };

    private readonly Vehicle _vehicle;
    private Enum enumValue;

    public GaugeButtonFlightComputer(Vehicle vehicle, Enum value)
    {
        _vehicle = vehicle;
        enumValue = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDisabled() => _vehicle.IsFlightComputerDisabled(enumValue);

    /// <summary>The button's state for the gauge shader: (is set, is disabled).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint2 PackData() => new(_vehicle.IsSet(enumValue) ? 1u : 0u, IsDisabled() ? 1u : 0u);

    public void Press() => _vehicle.ToggleEnum(enumValue);
}

/// <summary>A kitten out on EVA: a vehicle of its own while outside its craft.</summary>
public sealed class KittenEva : Vehicle
{
    public KittenEva(string id, Celestial parent, PartTree parts) : base(id, parent, parts) { }
}

/// <summary>The vehicle editor (the assembly building).</summary>
public sealed class VehicleEditor
{
    public PartTree? EditingSpace { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDrawUi(Brutal.ImGuiApi.ImGuiWindowFlags flags)
    {
        Brutal.ImGuiApi.ImGui.Text($"Editor: {EditingSpace?.Count ?? 0} parts");
    }
}

/// <summary>
/// The game's input queues: what the UI asks for is applied at the start of the next frame
/// (<see cref="Apply"/>, called by the program).
/// </summary>
public static class InputEvents
{
    /// <summary>A burn to add to, or delete from, a flight computer's plan.</summary>
    public sealed class BurnUpdateData
    {
        public Burn? Burn { get; set; }
        public FlightComputer? FlightComputer { get; set; }
        public bool AddBurn { get; set; }
        public bool DeleteBurn { get; set; }
    }

    public static List<BurnUpdateData> BurnUpdateBuffer { get; } = new();

    /// <summary>A new stock target for a vehicle; a null target clears it.</summary>
    public sealed class ChangeTargetData
    {
        public Vehicle? Vehicle { get; set; }
        public IOrbiter? Target { get; set; }
    }

    public static List<ChangeTargetData> ChangeTargetBuffer { get; } = new();

    /// <summary>Applies the queued burn updates, target changes and flight computer inputs in order and empties the queues.</summary>
    public static void Apply()
    {
        foreach (var update in BurnUpdateBuffer)
        {
            if (update.Burn is null || update.FlightComputer is null) continue;
            if (update.AddBurn) update.FlightComputer.AddBurn(update.Burn);
            else if (update.DeleteBurn) update.FlightComputer.RemoveBurn(update.Burn);
        }
        BurnUpdateBuffer.Clear();
        foreach (var change in ChangeTargetBuffer)
            if (change.Vehicle is { } vehicle) vehicle.Target = change.Target;
        ChangeTargetBuffer.Clear();
        ApplyFlightComputerInputs();
    }

    // ---- burns (finite-burn input and warp) ----
    /// <summary>A flight computer switch for a vehicle: set to the value, or toggled.</summary>
    public sealed class FlightComputerInputData
    {
        public Vehicle? Vehicle { get; set; }
        public bool Toggle { get; set; }
        public Enum? EnumValue { get; set; }
    }

    public static List<FlightComputerInputData> FlightComputerInputBuffer { get; } = new();

    /// <summary>A request to warp automatically to a time.</summary>
    public sealed class AutoWarpData
    {
        public UniverseTime Time { get; set; }
    }

    public static List<AutoWarpData> AutoWarpBuffer { get; } = new();

    /// <summary>A new simulation speed (warp factor).</summary>
    public sealed class SimSpeedData
    {
        public double Speed { get; set; }
    }

    public static List<SimSpeedData> SimSpeedBuffer { get; } = new();

    // Applies (part of Apply) the queued switch changes, sim speeds and auto warps in order and
    // empties their queues. The auto-warp switch warps to the loaded burn's ignition (toggled: stops
    // a running warp instead); the other switches go to the vehicle's SetEnum or ToggleEnum.
    private static void ApplyFlightComputerInputs()
    {
        foreach (var input in FlightComputerInputBuffer)
        {
            if (input.Vehicle is not { } vehicle || input.EnumValue is not { } value) continue;
            if (value is FlightComputerAction.AutoWarp)
            {
                if (input.Toggle && Universe.IsAutoWarpActive) Universe.AutoWarpStop(true);
                else if (vehicle.FlightComputer.Burn is { } burn) Universe.AutoWarpTo(burn.IgnitionTime, 0, true);
            }
            else if (input.Toggle) vehicle.ToggleEnum(value);
            else vehicle.SetEnum(value);
        }
        FlightComputerInputBuffer.Clear();
        foreach (var speed in SimSpeedBuffer) Universe.SimulationSpeed = speed.Speed;
        SimSpeedBuffer.Clear();
        foreach (var warp in AutoWarpBuffer) Universe.AutoWarpTo(warp.Time, 0, true);
        AutoWarpBuffer.Clear();
    }
}

/// <summary>One navigation sample of the flight computer: the attitude, the body rates and their time.</summary>
public struct FlightComputerNavigation
{
    public doubleQuat Body2Cci;
    /// <summary>Body-frame angular rates (rad/s).</summary>
    public double3 BodyRates;
    public UniverseTime Time;
}
