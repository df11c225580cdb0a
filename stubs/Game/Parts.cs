// Stand-in for the game: a vehicle's parts and their modules (engines, RCS thrusters, tanks,
// decouplers, control parts, power), its staging sequences and the staged burn performance.
// Propellant is a mass per tank; engines burn it at their exhaust velocity; a fired decoupler breaks
// its joint and the side away from the root leaves the vehicle as a tree of its own.
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA;

[Flags]
public enum DerivedData
{
    None = 0, ModulesCollected = 1, CollectedFueledEngines = 2, CollectedTanks = 4, CollectedDecouplers = 8, SequenceData = 16,
}

public abstract class ModuleBase
{
    public Part Parent { get; internal set; } = null!;
}

/// <summary>One part: its dry mass, modules and place in the tree.</summary>
public sealed class Part
{
    private readonly List<ModuleBase> _modules = new();
    private readonly List<Part> _children = new();

    public Part(string id, double dryMass)
    {
        Id = id;
        DryMass = dryMass;
        Modules = new ModuleList(() => _modules);
        Template = new PartTemplate(id);
    }

    /// <summary>The template the part was made from (its id names the kind of part).</summary>
    public PartTemplate Template { get; init; }
    /// <summary>The part's attach points; a connection joins two of them.</summary>
    public List<Connector> Connectors { get; } = new();
    /// <summary>The part's position relative to its tree parent, in the assembly frame (m).</summary>
    public double3 PositionParentAsmb { get; set; }
    /// <summary>A sub-part is a piece of a full part; the stand-in's parts are all full parts.</summary>
    public bool IsSubPart => false;

    /// <summary>An attach point of a part.</summary>
    public sealed class Connector
    {
        public Connector(Part parent, string id) { Parent = parent; Id = id; }
        public Part Parent { get; }
        public string Id { get; }
        public Connection? Connection { get; internal set; }
    }

    /// <summary>Joins connector <paramref name="own"/> of this part to <paramref name="other"/> of another.</summary>
    public static Connection Connect(Connector own, Connector other)
    {
        var connection = new Connection(own, other);
        own.Connection = connection;
        other.Connection = connection;
        return connection;
    }

    public string Id { get; }
    public double DryMass { get; }
    public PartTree Tree { get; internal set; } = null!;
    public Part? TreeParent { get; private set; }
    public Part FullPart => this;
    /// <summary>Attached to its parent as one structure (not through a decoupler).</summary>
    public bool IsAttachedInternal { get; set; } = true;
    /// <summary>The electrical circuit the part belongs to.</summary>
    public int Circuit { get; set; }
    public ModuleList Modules { get; }
    public IReadOnlyList<Part> TreeChildren => _children;

    public T Add<T>(T module) where T : ModuleBase
    {
        module.Parent = this;
        _modules.Add(module);
        return module;
    }

    public Part Attach(Part child, bool internalAttach = true)
    {
        child.TreeParent = this;
        child.IsAttachedInternal = internalAttach;
        _children.Add(child);
        // an attachment is a joint between an attach point of each part
        var own = new Connector(this, "node" + Connectors.Count);
        var theirs = new Connector(child, "parent");
        Connectors.Add(own);
        child.Connectors.Add(theirs);
        Connect(own, theirs);
        return child;
    }

    internal void Detach(Part child)
    {
        _children.Remove(child);
        child.TreeParent = null;
    }

    internal IEnumerable<ModuleBase> AllModules => _modules;

    public IEnumerable<Part> Subtree()
    {
        yield return this;
        foreach (var c in _children)
            foreach (var p in c.Subtree())
                yield return p;
    }

    /// <summary>A link between two connectors of two parts.</summary>
    public sealed class Connection
    {
        private readonly Connector _a, _b;
        public Connection(Connector a, Connector b) { _a = a; _b = b; }
        /// <summary>The connector at the other end from <paramref name="connector"/>; null when it is not an end.</summary>
        public Connector? OtherConnector(Connector connector)
            => connector == _a ? _b : connector == _b ? _a : null;
        /// <summary>The part at the other end from <paramref name="part"/>; null when it is not an end.</summary>
        public Part? OtherPart(Part part) => part == _a.Parent ? _b.Parent : part == _b.Parent ? _a.Parent : null;

        /// <summary>Breaks the joint: neither connector holds it any more.</summary>
        internal void Break()
        {
            if (_a.Connection == this) _a.Connection = null;
            if (_b.Connection == this) _b.Connection = null;
        }
    }

    /// <summary>The joints the part holds now.</summary>
    public IEnumerable<Connection> Connections => Connectors.Select(c => c.Connection).OfType<Connection>();
    /// <summary>The pieces of a full part; the stand-in's parts have none.</summary>
    public ReadOnlySpan<Part> SubParts => ReadOnlySpan<Part>.Empty;
    /// <summary>The modules of the part and every part below it.</summary>
    public ModuleList SubtreeModules => new(() => Subtree().SelectMany(p => p._modules));
    /// <summary>The dry mass of the part and every part below it (kg).</summary>
    public double ComputeSubtreeInertMass() => Subtree().Sum(p => p.DryMass);
    private static uint _lastInstanceId;
    /// <summary>The id of this one part in the world, unique among the parts made.</summary>
    public uint InstanceId { get; } = Interlocked.Increment(ref _lastInstanceId);
    /// <summary>The part's rotation in the vehicle: its own axes to the vehicle's assembly axes.</summary>
    public doubleQuat Asmb2VehicleAsmb { get; set; } = doubleQuat.Identity;
    /// <summary>The part's position in the vehicle's assembly frame: its offsets from each tree parent, summed (m).</summary>
    public double3 PositionVehicleAsmb => (TreeParent?.PositionVehicleAsmb ?? double3.Zero) + PositionParentAsmb;
    /// <summary>The part's frame to the vehicle's assembly frame as a transform (rotation, then its position).</summary>
    public double4x4 MatrixAsmb2VehicleAsmb => double4x4.CreateFromQuaternion(Asmb2VehicleAsmb) * double4x4.CreateTranslation(PositionVehicleAsmb);
    // land (deorbit2): KsaVehicleHeight composes a sub-part's pose from the full part it belongs to.
    /// <summary>The full part a sub-part belongs to; the stand-in's parts are all full parts, so none.</summary>
    public Part PartParent => null!;
    /// <summary>The part's scale in its parent's frame; the stand-in's parts are never scaled.</summary>
    public double3 Scale => new(1, 1, 1);
    /// <summary>The part's rotation relative to its tree parent's axes.</summary>
    public doubleQuat Asmb2ParentAsmb => TreeParent is { } parent
        ? doubleQuat.Concatenate(Asmb2VehicleAsmb, doubleQuat.Inverse(parent.Asmb2VehicleAsmb)) : Asmb2VehicleAsmb;
}

/// <summary>Walks the parts below a part, depth first (not the part itself).</summary>
public struct PartTreeChildrenIterator
{
    private readonly Stack<Part> _open;

    public PartTreeChildrenIterator(Part part)
    {
        _open = new Stack<Part>();
        for (int i = part.TreeChildren.Count - 1; i >= 0; i--) _open.Push(part.TreeChildren[i]);
    }

    /// <summary>The next part below, or null once every part was visited.</summary>
    public Part? GetNextNode()
    {
        if (_open.Count == 0) return null;
        Part next = _open.Pop();
        for (int i = next.TreeChildren.Count - 1; i >= 0; i--) _open.Push(next.TreeChildren[i]);
        return next;
    }
}

/// <summary>The modules of a part or a tree, by type.</summary>
public sealed class ModuleList
{
    private readonly Func<IEnumerable<ModuleBase>> _source;
    internal ModuleList(Func<IEnumerable<ModuleBase>> source) { _source = source; }
    public Span<T> Get<T>() where T : class => _source().OfType<T>().ToArray().AsSpan();
}

/// <summary>Propellant held by one tank.</summary>
public struct MoleState
{
    public double MassKg;
}

public sealed class MoleStates
{
    internal MoleState[] Items = [];
    public ReadOnlySpan<MoleState> States => Items;
}

public struct RocketState
{
    public float Throttle;
}

public struct EmptyStruct { }

/// <summary>A combustion core's state: the throttle it burns at.</summary>
public struct RocketCoreState
{
    public float Throttle;
}

public struct RocketCoreGlobalState { }

/// <summary>Per-module state arrays of a tree.</summary>
public sealed class ModuleStateStore
{
    internal readonly Dictionary<Type, object> Arrays = new();
}

/// <summary>The state array of one module type in a tree.</summary>
public sealed class ModuleStateful<TModule, TState, TGlobal, TShared> where TState : struct
{
    internal TState[] Items = [];
    public Span<TState> States => Items;

    public static bool TryGetFrom(ModuleStateStore store, out ModuleStateful<TModule, TState, TGlobal, TShared>? states)
    {
        states = store.Arrays.TryGetValue(typeof(TModule), out var o) ? o as ModuleStateful<TModule, TState, TGlobal, TShared> : null;
        return states != null;
    }
}

public sealed class Tank : ModuleBase
{
    public Tank(double capacityKg) { CapacityKg = capacityKg; }
    public double CapacityKg { get; }
    public bool PropellantUseEnabled { get; set; } = true;
    /// <summary>Index of this tank's propellant in the tree's moles.</summary>
    public int MolesIdx { get; internal set; }
}

public sealed class TankList
{
    internal Tank[] Items = [];
    public Span<Tank> Modules => Items;
}

/// <summary>A combustion core: the tanks it draws from.</summary>
public class RocketCore
{
    public RocketCore(params Tank[] tanks) { Tanks = tanks; }
    public Tank[] Tanks { get; }
    public Rocket Rocket { get; internal set; } = null!;
    /// <summary>Index of this core's state in the tree's core states.</summary>
    public int StatesIdx { get; internal set; }

    /// <summary>Whether any enabled tank of the core holds propellant.</summary>
    public bool ComputePropellantAvailable(ReadOnlySpan<MoleState> moles, bool burning)
    {
        foreach (var t in Tanks)
            if (t.PropellantUseEnabled && t.MolesIdx < moles.Length && moles[t.MolesIdx].MassKg > 0) return true;
        return false;
    }
    /// <summary>The core's burning conditions at <paramref name="throttle"/>.</summary>
    public RocketCoreConditions ComputeConditions(float throttle) => new() { Throttle = throttle };
}

/// <summary>What a core feeds its nozzles with: here only the throttle.</summary>
public struct RocketCoreConditions
{
    public float Throttle;
}

/// <summary>A nozzle's output at some conditions.</summary>
public readonly record struct NozzlePerformance(double Thrust)
{
    public double GetTotalThrust() => Thrust;
}

/// <summary>One exit of a rocket: where it sits on its part and which way the exhaust leaves (part frame).</summary>
public class RocketNozzle
{
    public RocketNozzle(Rocket rocket) { Rocket = rocket; }
    public Rocket Rocket { get; }
    public RocketCore? Core => Rocket.Cores.FirstOrDefault();
    public Part? Parent => Rocket.Controller?.Parent;
    public float3 LocationAsmb { get; set; }
    public float3 FxLocationAsmb => LocationAsmb;
    /// <summary>The exhaust leaves along -X: the thrust pushes along the body +X axis.</summary>
    public float3 ExhaustDirectionAsmb { get; set; } = new(-1, 0, 0);
    public float FxExitRadius { get; set; } = 0.5f;
    /// <summary>The rocket's thrust at the conditions' throttle, shared evenly over its nozzles (N).</summary>
    public NozzlePerformance ComputePerformance(ref RocketCoreConditions conditions) =>
        new(Rocket.Thrust * conditions.Throttle / Rocket.AllNozzles.Length);
}

// land (deorbit2): LandingEngineLayout skips a jet engine's turbine exhaust, which is no thrust exit.
/// <summary>The exhaust of a jet engine's turbine: listed among the rocket's exits, but it carries no thrust.</summary>
public sealed class TurbineExhaustNozzle : RocketNozzle
{
    public TurbineExhaustNozzle(Rocket rocket) : base(rocket) { }
}

// land (deorbit2): LandingEngineLayout reads each engine's thrust and flow at full and at its lowest throttle.
/// <summary>What a set of rockets gives together at a throttle: the summed thrust vector and mass flow.</summary>
public readonly record struct RocketControllerData(float3 ThrustMax, float MassFlowRateMax)
{
    /// <summary>
    /// The rockets at <paramref name="throttle"/> (raised to each rocket's minimum throttle): each
    /// nozzle's share of its rocket's thrust along the way it pushes (against its exhaust, part
    /// frame), summed, and the rockets' mass flow. The stand-in's rockets give their vacuum thrust at
    /// any <paramref name="pressure"/>.
    /// </summary>
    public static RocketControllerData ComputeFromRockets(Rocket[] rockets, float pressure, float throttle)
    {
        double3 thrust = double3.Zero;
        double flow = 0;
        foreach (var rocket in rockets)
        {
            double share = Math.Max(throttle, rocket.MinimumThrottle);
            foreach (var nozzle in rocket.AllNozzles)
            {
                if (nozzle is TurbineExhaustNozzle) continue;
                var push = nozzle.ExhaustDirectionAsmb;
                thrust -= new double3(push.X, push.Y, push.Z) * (rocket.Thrust * share / rocket.AllNozzles.Length);
            }
            flow += rocket.MassFlowRate * share;
        }
        return new RocketControllerData(float3.Pack(thrust), (float)flow);
    }
}

public sealed class SolidStack
{
    public bool IsValid { get; set; } = true;
}

public sealed class SolidMotor : RocketCore
{
    public SolidMotor(params Tank[] tanks) : base(tanks) { }
    public SolidStack Stack { get; } = new();
}

/// <summary>A thrust source: vacuum thrust and exhaust velocity, fed by its cores.</summary>
public class Rocket
{
    public Rocket(double thrust, double exhaustVelocity, params RocketCore[] cores)
    {
        Thrust = thrust;
        ExhaustVelocity = exhaustVelocity;
        Cores = cores;
        foreach (var c in cores) c.Rocket = this;
    }

    public double Thrust { get; }
    public double ExhaustVelocity { get; }
    public double MassFlowRate => Thrust / ExhaustVelocity;
    public RocketCore[] Cores { get; }
    public float MinimumThrottle { get; init; }
    public int StatesIdx { get; internal set; }
    private RocketNozzle[]? _nozzles;
    /// <summary>The rocket's exits; one at its part's origin unless set.</summary>
    public RocketNozzle[] AllNozzles { get => _nozzles ??= [new RocketNozzle(this)]; set => _nozzles = value; }
    /// <summary>The engine or thruster module that fires the rocket.</summary>
    public IRocketController? Controller { get; internal set; }
}

/// <summary>A module that fires rockets (an engine or a thruster block): its part and whether it is lit.</summary>
public interface IRocketController
{
    Part Parent { get; }
    bool IsActive { get; }
}

public sealed class SolidRocket : Rocket
{
    public SolidRocket(double thrust, double exhaustVelocity, params RocketCore[] cores) : base(thrust, exhaustVelocity, cores) { }
}

/// <summary>A part's template: the id of its kind.</summary>
public sealed record PartTemplate(string Id)
{
    /// <summary>The editor's tags of the kind of part.</summary>
    public IReadOnlyCollection<EditorTag> EditorTags { get; init; } = [];
    public bool HasEditorTag(EditorTag tag) => EditorTags.Contains(tag);
}

/// <summary>A tag the editor files a kind of part under.</summary>
public sealed record EditorTag(string Name)
{
    public static EditorTag Radial { get; } = new("Radial");
    public static EditorTag Interstage { get; } = new("Interstage");
    public static EditorTag Booster { get; } = new("Booster");
}

/// <summary>A module that a staging row fires.</summary>
public interface ISequenced
{
    /// <summary>The row that fires the module; null when none does.</summary>
    Sequence? Sequence { get; }
}

/// <summary>A main engine: lit by its sequence or by hand.</summary>
public sealed class EngineController : ModuleBase, ISequenced, IRocketController
{
    public EngineController(params Rocket[] rockets) { Rockets = rockets; foreach (var r in rockets) r.Controller = this; }
    /// <summary>The id of the engine module's template.</summary>
    public string TemplateId { get; init; } = "engine";
    public Rocket[] Rockets { get; }
    /// <summary>The combustion cores of the engine's rockets.</summary>
    public RocketCore[] Cores => Rockets.SelectMany(r => r.Cores).ToArray();
    public bool IsActive { get; private set; }
    public bool IsEnabled { get; set; } = true;
    public Sequence? Sequence { get; internal set; }
    public void SetIsActive(Vehicle vehicle, bool active) => IsActive = active && IsEnabled;
}

/// <summary>An RCS thruster block.</summary>
public sealed class ThrusterController : ModuleBase, IRocketController
{
    public ThrusterController(params Rocket[] rockets) { Rockets = rockets; foreach (var r in rockets) r.Controller = this; }
    public Rocket[] Rockets { get; }
    public bool IsActive { get; set; } = true;
    public float MinimumPulseTime { get; init; } = 0.04f;
    /// <summary>Where the block's thrust acts, in the assembly frame (m).</summary>
    public float3 PositionAsmb { get; init; }
    /// <summary>The unit direction of the push the block gives the vehicle, in the assembly frame.</summary>
    public float3 ThrustDirectionAsmb { get; init; } = new(1f, 0f, 0f);
    /// <summary>Index of the block's state in the tree's thruster states.</summary>
    public int StatesIdx { get; internal set; }
}

/// <summary>
/// A thruster block's command for the coming step: the seconds it fires within the step (the step
/// consumes it), and whether its rockets found propellant when last fired or checked.
/// </summary>
public struct ThrusterControllerState
{
    public double CommandPulseTime;
    public bool IsPropellantAvailable;
}

public struct ThrusterControllerGlobalState { }

/// <summary>
/// Breaks the joint of its part with the part it holds (its first tree child, else its tree parent)
/// when fired: the side of the joint away from the vehicle's root leaves the vehicle.
/// </summary>
public sealed class Decoupler : ModuleBase, ISequenced
{
    private Part.Connector? _connector, _loose;

    public bool IsEnabled { get; private set; } = true;
    public bool IsActive { get; private set; }
    public Sequence? Sequence { get; internal set; }
    public void SetIsEnabled(bool enabled) => IsEnabled = enabled;
    public void SetIsActive(Vehicle vehicle, bool active)
    {
        if (!active || IsActive || !IsEnabled) return;
        IsActive = true;
        if (Connector.Connection is not { } joint) return;
        Part? far = joint.OtherPart(Parent);
        joint.Break();
        if (far?.TreeParent == Parent) vehicle.Parts.Separate(far);
        else if (far != null && Parent.TreeParent == far) vehicle.Parts.Separate(Parent);
    }

    /// <summary>The decoupler's joint: its part's connector to the part it holds (unjoined once fired).</summary>
    public Part.Connector Connector =>
        (_connector ??= Joint(far => far.TreeParent == Parent) ?? Joint(far => far == Parent.TreeParent))
        ?? (_loose ??= new Part.Connector(Parent, "decoupler"));

    private Part.Connector? Joint(Func<Part, bool> farSide) =>
        Parent.Connectors.FirstOrDefault(c => c.Connection?.OtherConnector(c) is { } other && farSide(other.Parent));
}

/// <summary>A control part (probe core or command pod).</summary>
public sealed class Control : ModuleBase { }

public enum SequenceEnvironment { Any, Atmosphere, Vacuum }

/// <summary>One staging row: its number and parts.</summary>
public sealed class Sequence
{
    internal readonly List<Part> PartList = new();
    public Sequence(int number) { Number = number; }
    public int Number { get; }
    public SequenceEnvironment Environment { get; set; }
    public bool Activated { get; set; }
    public ReadOnlySpan<Part> Parts => PartList.ToArray();
}

/// <summary>
/// The staging rows in firing order; ActiveSequence is the number of the last row fired (-1 before
/// launch). A row is fired once: the next row is the first one in order not yet activated.
/// </summary>
public sealed class SequenceList
{
    internal readonly List<Sequence> Items = new();
    public ReadOnlySpan<Sequence> Sequences => Items.ToArray();
    public int ActiveSequence => Items.LastOrDefault(s => s.Activated)?.Number ?? -1;
    public bool Contains(Sequence sequence) => Items.Contains(sequence);

    /// <summary>Fires the next row: its engines light, its decouplers separate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateNextSequence(Vehicle vehicle)
    {
        if (Items.FirstOrDefault(s => !s.Activated) is not { } next) return;
        next.Activated = true;
        foreach (var part in next.PartList.ToArray())
        {
            foreach (var e in part.Modules.Get<EngineController>()) e.SetIsActive(vehicle, true);
            foreach (var d in part.Modules.Get<Decoupler>()) d.SetIsActive(vehicle, true);
        }
        ResetCaches();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCaches() => CacheVersion++;

    internal int CacheVersion;
}

// ---- power ----
public enum PowerSwitchMode { Off, On }
public enum PowerHold { None, Radiation, ElectricalFailure, ElectricalFault }
public enum PowerDrain { None, Draining }
public enum AvionicsHealth { Good, Dead, Destroyed }

/// <summary>An amount of power (W).</summary>
public readonly record struct Watts(double W)
{
    public double Value() => W;
    public static Watts operator -(Watts a, Watts b) => new(a.W - b.W);
    public static Watts operator +(Watts a, Watts b) => new(a.W + b.W);
}

/// <summary>An amount of energy (J).</summary>
public readonly record struct Joules(double J)
{
    public double Value() => J;
}

public struct PowerConsumerState
{
    public bool Wanted;
}

public sealed class PowerConsumerList
{
    internal PowerConsumerState[] Items = [];
    public ReadOnlySpan<PowerConsumerState> States => Items;
}

/// <summary>A module that draws electrical power, with its power switch.</summary>
public sealed class PowerConsumer : ModuleBase
{
    public PowerConsumer(double watts) { Consumed = new Watts(watts); }
    public Watts Consumed { get; }
    /// <summary>Whether the module has a power switch.</summary>
    public bool PowerSwitch { get; set; } = true;
    public PowerSwitchMode Mode { get; set; } = PowerSwitchMode.On;
    public PowerHold Hold { get; set; }
    public bool StandbyInStorms { get; set; }
    /// <summary>Whether the module wants power now (it draws it).</summary>
    public bool Wanted { get; set; } = true;
    internal int StatesIdx;
    public bool IsWanted(ReadOnlySpan<PowerConsumerState> states) => StatesIdx < states.Length && states[StatesIdx].Wanted;
    /// <summary>Whether the circuit of the part holds charge.</summary>
    public bool HasPower(PartTree tree) =>
        tree.ElectricalCircuits.Batteries(tree.ElectricalCircuits.IndexFor(Parent)).Any(b => b.Charge.Value() > 0);
}

public sealed class Battery : ModuleBase
{
    public Battery(double capacityJ, double chargeJ) { MaximumCapacity = new Joules(capacityJ); Charge = new Joules(chargeJ); }
    public Joules MaximumCapacity { get; }
    public Joules Charge { get; set; }
}

/// <summary>A power source (a solar panel...).</summary>
public sealed class Generator : ModuleBase
{
    public Generator(double watts) { Supply = new Watts(watts); }
    public Watts Supply { get; set; }
}

public sealed class Avionics : ModuleBase
{
    public AvionicsHealth Health { get; set; }
    public double RebootingUntilS { get; set; } = double.NegativeInfinity;
    public AvionicsHealth ComputeHealth() => Health;
    public bool IsRebooting(double nowS) => nowS < RebootingUntilS;
}

public sealed class ElectricalCircuits
{
    private readonly PartTree _tree;
    internal ElectricalCircuits(PartTree tree) { _tree = tree; }
    public int IndexFor(Part part) => part.Circuit;
    public IEnumerable<Battery> Batteries(int circuit) => _tree.Modules.Get<Battery>().ToArray().Where(b => b.Parent.Circuit == circuit);
}

/// <summary>The power outlook of a part's circuit.</summary>
public readonly struct PowerForecast
{
    public Joules Charge { get; init; }
    public Watts Draw { get; init; }
    public Watts Supply { get; init; }
    public PowerDrain Drain { get; init; }
    /// <summary>Time until the charge runs out at the present net draw; end of time when not draining.</summary>
    public UniverseTime Remaining { get; init; }

    public static PowerForecast Compute(PartTree tree, Part part)
    {
        int circuit = tree.ElectricalCircuits.IndexFor(part);
        double charge = tree.ElectricalCircuits.Batteries(circuit).Sum(b => b.Charge.Value());
        var states = tree.PowerConsumers.States;
        double draw = 0;
        foreach (var c in tree.Modules.Get<PowerConsumer>())
            if (c.Parent.Circuit == circuit && c.Mode != PowerSwitchMode.Off && c.IsWanted(states)) draw += c.Consumed.Value();
        double supply = tree.Modules.Get<Generator>().ToArray().Where(g => g.Parent.Circuit == circuit).Sum(g => g.Supply.Value());
        bool draining = draw > supply;
        return new PowerForecast
        {
            Charge = new Joules(charge), Draw = new Watts(draw), Supply = new Watts(supply),
            Drain = draining ? PowerDrain.Draining : PowerDrain.None,
            Remaining = draining ? new UniverseTime(charge / (draw - supply)) : UniverseTime.EndOfTime,
        };
    }
}

// ---- crew ----
public sealed class Habitat : ModuleBase
{
    public Part FullPart => Parent;
}

public sealed class IVASeat : ModuleBase
{
    public KeyHash AssignedKittenHash { get; set; }
}

/// <summary>A pressurised zone: its habitats and seats.</summary>
public sealed class HabitatZone
{
    internal readonly List<Part> PartsInZone = new();
    public List<Habitat> Habitats { get; } = new();
    public List<IVASeat> Seats { get; } = new();

    public static HabitatZone? FindZone(PartTree tree, Part part) => tree.Zones.FirstOrDefault(z => z.PartsInZone.Contains(part));
}

/// <summary>A vehicle's parts, their modules and module states.</summary>
public sealed class PartTree
{
    private readonly List<Part> _parts = new();
    internal readonly List<HabitatZone> Zones = new();

    public PartTree(Part root)
    {
        Root = root;
        Modules = new ModuleList(() => _parts.SelectMany(p => p.AllModules));
        ElectricalCircuits = new ElectricalCircuits(this);
        Rebuild();
    }

    public Part Root { get; }
    public Part[] Parts => _parts.ToArray();
    public int Count => _parts.Count;
    public ModuleList Modules { get; }
    public ModuleStateStore States { get; } = new();
    public MoleStates Moles { get; } = new();
    public TankList Tanks { get; } = new();
    public SequenceList SequenceList { get; } = new();
    public ElectricalCircuits ElectricalCircuits { get; }
    public PowerConsumerList PowerConsumers { get; } = new();

    /// <summary>Puts the parts of <paramref name="sequence"/>'s row in the staging list, in order.</summary>
    public Sequence AddSequence(params Part[] parts)
    {
        var seq = new Sequence(SequenceList.Items.Count);
        seq.PartList.AddRange(parts);
        foreach (var p in parts)
        {
            foreach (var e in p.Modules.Get<EngineController>()) e.Sequence = seq;
            foreach (var d in p.Modules.Get<Decoupler>()) d.Sequence = seq;
        }
        SequenceList.Items.Add(seq);
        return seq;
    }

    public void EnsureDerived(DerivedData data) { }

    /// <summary>Gathers the habitat zones: one per habitat part, holding it and the parts attached to it internally.</summary>
    public void EnsureHabitatZones()
    {
        Zones.Clear();
        foreach (var habitat in Modules.Get<Habitat>())
        {
            var zone = new HabitatZone();
            zone.Habitats.Add(habitat);
            foreach (var p in habitat.Parent.Subtree().TakeWhile(_ => true))
                if (p == habitat.Parent || p.IsAttachedInternal && p.TreeParent == habitat.Parent)
                {
                    zone.PartsInZone.Add(p);
                    zone.Seats.AddRange(p.Modules.Get<IVASeat>().ToArray());
                }
            Zones.Add(zone);
        }
    }

    /// <summary>Propellant mass in the tank.</summary>
    public double PropellantOf(Tank tank) => Moles.Items[tank.MolesIdx].MassKg;

    public void SetPropellant(Tank tank, double massKg) => Moles.Items[tank.MolesIdx].MassKg = Math.Clamp(massKg, 0, tank.CapacityKg);

    public double TotalMass => _parts.Sum(p => p.DryMass) + Moles.Items.Sum(m => m.MassKg);

    /// <summary>
    /// The subtree of <paramref name="root"/> leaves: it becomes a tree of its own (keeping its
    /// propellant) and its parts leave this tree's staging rows.
    /// </summary>
    internal void Separate(Part root)
    {
        var propellant = root.Subtree().SelectMany(p => p.Modules.Get<Tank>().ToArray()).ToDictionary(t => t, PropellantOf);
        root.TreeParent?.Detach(root);
        var debris = new PartTree(root);
        foreach (var (tank, kg) in propellant) debris.SetPropellant(tank, kg);
        var gone = root.Subtree().ToHashSet();
        foreach (var row in SequenceList.Items) row.PartList.RemoveAll(gone.Contains);
        Rebuild();
        SequenceList.ResetCaches();
    }

    /// <summary>Re-reads the parts below the root and renumbers the module states (keeping propellant).</summary>
    public void Rebuild()
    {
        var oldMoles = Moles.Items;
        var oldTanks = Tanks.Items;
        _parts.Clear();
        _parts.AddRange(Root.Subtree());
        foreach (var p in _parts) p.Tree = this;
        var tanks = Modules.Get<Tank>().ToArray();
        var moles = new MoleState[tanks.Length];
        for (int i = 0; i < tanks.Length; i++)
        {
            int old = Array.IndexOf(oldTanks, tanks[i]);
            moles[i].MassKg = old >= 0 ? oldMoles[old].MassKg : tanks[i].CapacityKg;
            tanks[i].MolesIdx = i;
        }
        Moles.Items = moles;
        Tanks.Items = tanks;
        var rockets = Modules.Get<EngineController>().ToArray().SelectMany(e => e.Rockets)
            .Concat(Modules.Get<ThrusterController>().ToArray().SelectMany(t => t.Rockets)).ToArray();
        for (int i = 0; i < rockets.Length; i++) rockets[i].StatesIdx = i;
        States.Arrays[typeof(Rocket)] = new ModuleStateful<Rocket, RocketState, EmptyStruct, EmptyStruct> { Items = new RocketState[rockets.Length] };
        var cores = rockets.SelectMany(r => r.Cores).ToArray();
        for (int i = 0; i < cores.Length; i++) cores[i].StatesIdx = i;
        States.Arrays[typeof(RocketCore)] = new ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct> { Items = new RocketCoreState[cores.Length] };
        var thrusters = Modules.Get<ThrusterController>().ToArray();
        for (int i = 0; i < thrusters.Length; i++) thrusters[i].StatesIdx = i;
        var thrusterStates = new ThrusterControllerState[thrusters.Length];
        for (int i = 0; i < thrusters.Length; i++)
            thrusterStates[i].IsPropellantAvailable = thrusters[i].Rockets.Any(r => r.Cores.All(c => c.ComputePropellantAvailable(moles, false)));
        States.Arrays[typeof(ThrusterController)] = new ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct> { Items = thrusterStates };
        var consumers = Modules.Get<PowerConsumer>().ToArray();
        var cstates = new PowerConsumerState[consumers.Length];
        for (int i = 0; i < consumers.Length; i++)
        {
            consumers[i].StatesIdx = i;
            cstates[i].Wanted = consumers[i].Wanted;
        }
        PowerConsumers.Items = cstates;
    }

    internal Span<RocketCoreState> CoreStates =>
        ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>.TryGetFrom(States, out var s) ? s!.States : Span<RocketCoreState>.Empty;

    internal Span<RocketState> RocketStates =>
        ModuleStateful<Rocket, RocketState, EmptyStruct, EmptyStruct>.TryGetFrom(States, out var s) ? s!.States : Span<RocketState>.Empty;

    private SequencePerformanceList? _performance;
    /// <summary>The tree's staged full-throttle drain, recomputed on request.</summary>
    public SequencePerformanceList PerformanceSequences => _performance ??= new SequencePerformanceList(this);
    internal Span<ThrusterControllerState> ThrusterStates =>
        ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>.TryGetFrom(States, out var s) ? s!.States : Span<ThrusterControllerState>.Empty;
}

// ---- staged performance ----
/// <summary>One phase of the staged drain: thrust, flow, start mass and duration.</summary>
public readonly record struct SequencePhaseInfo(double Thrust, double MassFlowRate, double StartMass, double Duration, bool EndsWithStaging);

/// <summary>A core burning in the drain simulation.</summary>
public sealed class CoreDrainState
{
    public CoreDrainState(RocketCore core) { Core = core; }
    public RocketCore Core { get; }
    public bool Active { get; set; } = true;
}

/// <summary>
/// The vehicle's burn at full throttle from now on, stage after stage: the lit engines burn until
/// their tanks run dry, then the next row fires (its decouplers drop their parts, its engines light).
/// </summary>
public sealed class SequencePerformanceList
{
    private const int MaxPhases = 32;
    private readonly PartTree _tree;
    private readonly List<SequencePhaseInfo> _phases = new();
    private List<CoreDrainState> activeCores = new();
    private int activeCoreCount;

    public SequencePerformanceList(PartTree tree) { _tree = tree; }

    public IReadOnlyList<SequencePhaseInfo> Phases => _phases;

    public void RecomputeForFlight(double ambientPressure)
    {
        _phases.Clear();
        RunDrainSimulation(ambientPressure, _phases);
    }

    /// <summary>Copies the phases into <paramref name="output"/>; the count written.</summary>
    public int FillStagedBurn(bool fullThrottle, FiniteBurnPhase[] output)
    {
        int n = Math.Min(output.Length, _phases.Count);
        for (int i = 0; i < n; i++)
        {
            var p = _phases[i];
            output[i] = new FiniteBurnPhase((float)p.Thrust, (float)p.MassFlowRate, p.StartMass, p.Duration, p.EndsWithStaging);
        }
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunDrainSimulation(double ambientPressure, List<SequencePhaseInfo> phases)
    {
        var tanks = _tree.Tanks.Items;
        double[] fuel = tanks.Select(t => t.PropellantUseEnabled ? _tree.PropellantOf(t) : 0).ToArray();
        var dropped = new HashSet<Part>();
        var lit = new HashSet<EngineController>(_tree.Modules.Get<EngineController>().ToArray().Where(e => e.IsActive));
        var rows = _tree.SequenceList.Items;
        int next = _tree.SequenceList.ActiveSequence + 1;
        double mass = _tree.TotalMass;
        while (phases.Count < MaxPhases)
        {
            activeCores.Clear();
            foreach (var e in lit)
                foreach (var r in e.Rockets)
                    foreach (var c in r.Cores)
                        if (c.Tanks.Any(t => fuel[t.MolesIdx] > 0)) activeCores.Add(new CoreDrainState(c));
            activeCoreCount = activeCores.Count;
            if (activeCoreCount == 0)
            {
                if (next >= rows.Count) break;
                mass -= Fire(rows[next++], lit, dropped, fuel);
                continue;
            }
            // each burning rocket's flow is split over its cores' tanks that still hold propellant
            double thrust = 0, flow = 0;
            var demand = new double[fuel.Length];
            foreach (var r in activeCores.Select(c => c.Core.Rocket).Distinct())
            {
                var feeding = r.Cores.SelectMany(c => c.Tanks).Where(t => fuel[t.MolesIdx] > 0).Distinct().ToArray();
                if (feeding.Length == 0) continue;
                thrust += r.Thrust;
                flow += r.MassFlowRate;
                foreach (var t in feeding) demand[t.MolesIdx] += r.MassFlowRate / feeding.Length;
            }
            double duration = double.PositiveInfinity;
            for (int i = 0; i < fuel.Length; i++)
                if (demand[i] > 0) duration = Math.Min(duration, fuel[i] / demand[i]);
            bool staging = next < rows.Count;
            phases.Add(new SequencePhaseInfo(thrust, flow, mass, duration, staging));
            if (!double.IsFinite(duration)) break;
            // a tank that runs dry within rounding of the phase's end is dry: no phase of a few ulps follows it
            for (int i = 0; i < fuel.Length; i++)
                fuel[i] = demand[i] > 0 && fuel[i] / demand[i] <= duration * (1 + 1e-9) ? 0 : Math.Max(0, fuel[i] - demand[i] * duration);
            mass -= flow * duration;
        }
    }

    // fires one row in the simulation; the mass it drops
    private double Fire(Sequence row, HashSet<EngineController> lit, HashSet<Part> dropped, double[] fuel)
    {
        double lost = 0;
        foreach (var part in row.PartList)
        {
            if (dropped.Contains(part)) continue;
            foreach (var e in part.Modules.Get<EngineController>()) if (e.IsEnabled) lit.Add(e);
            if (part.Modules.Get<Decoupler>().Length == 0) continue;
            foreach (var child in part.TreeChildren)
                foreach (var p in child.Subtree())
                    if (dropped.Add(p))
                    {
                        lost += p.DryMass;
                        foreach (var t in p.Modules.Get<Tank>()) { lost += fuel[t.MolesIdx]; fuel[t.MolesIdx] = 0; }
                        foreach (var e in p.Modules.Get<EngineController>()) lit.Remove(e);
                    }
        }
        return lost;
    }
}

/// <summary>An animation of a part between its stowed and its deployed pose (legs, bays, chute covers).</summary>
public class KeyframeAnimationModule : ModuleBase
{
    /// <summary>The shared data of the animation: how long a full stroke takes (s).</summary>
    public sealed record SharedData(float Duration)
    {
        // land (deorbit2): KsaVehicleHeight reads where a leg's animation puts the sub-parts it moves.
        /// <summary>The sub-parts the animation moves, by part id.</summary>
        public Dictionary<string, KeyframeAnimationData.AnimatedPart> PartLookup { get; } = new();

        /// <summary>
        /// The moved part's local transform (scale, rotation, then position, for row vectors) at
        /// <paramref name="time"/> into the stroke: its pose carried from stowed to deployed in
        /// proportion (the rotation along the shorter arc); <paramref name="loop"/> wraps the time
        /// over the stroke instead of holding the end.
        /// </summary>
        public float4x4 EvaluateWorldMatrix(KeyframeAnimationData.AnimatedPart part, float time, bool loop)
        {
            double f = Duration > 0 ? time / Duration : 1;
            f = loop ? f - Math.Floor(f) : Math.Clamp(f, 0, 1);
            double3 position = part.StowedPosition * (1 - f) + part.DeployedPosition * f;
            doubleQuat a = part.StowedRotation, b = part.DeployedRotation;
            double dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W, sign = dot < 0 ? -1 : 1;
            var q = new doubleQuat(a.X * (1 - f) + sign * b.X * f, a.Y * (1 - f) + sign * b.Y * f,
                a.Z * (1 - f) + sign * b.Z * f, a.W * (1 - f) + sign * b.W * f);
            double n = Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            q = new doubleQuat(q.X / n, q.Y / n, q.Z / n, q.W / n);
            var m = double4x4.CreateScale(part.Scale) * double4x4.CreateFromQuaternion(q) * double4x4.CreateTranslation(position);
            return float4x4.Pack(ref m);
        }
    }

    public KeyframeAnimationModule(string templateId, float duration, bool showDeployRetract = true)
    {
        TemplateId = templateId;
        Shared = new SharedData(duration);
        ShowDeployRetract = showDeployRetract;
    }

    public string TemplateId { get; }
    public SharedData Shared { get; }
    /// <summary>The animation offers the Deploy/Retract action.</summary>
    public bool ShowDeployRetract { get; }
    /// <summary>An extension module that drives the animation instead (null for a plain animation).</summary>
    public object? Extension { get; init; }
    /// <summary>The commanded animation time: 0 stowed, Duration deployed (s).</summary>
    public float TimeGoal { get; set; }
}

// land (deorbit2): KsaVehicleHeight looks a leg's moved sub-parts up by this type.
/// <summary>The data of a keyframe animation: the parts it moves.</summary>
public static class KeyframeAnimationData
{
    /// <summary>A part the animation moves: its pose in its parent's frame stowed and deployed, and its scale.</summary>
    public sealed record AnimatedPart(double3 StowedPosition, doubleQuat StowedRotation, double3 DeployedPosition,
        doubleQuat DeployedRotation, double3 Scale);
}

// land (deorbit2): KsaVehicleHeight bounds each collider of the craft.
/// <summary>A collision shape on a part: which shape (in the physics library's shape store) and where it sits on its part.</summary>
public sealed class ColliderModule : ModuleBase
{
    public ColliderModule(BepuPhysics.Collidables.TypedIndex handle) { Handle = handle; }

    /// <summary>The shape in <see cref="ConstraintSim.ReadOnlyShapes"/>.</summary>
    public BepuPhysics.Collidables.TypedIndex Handle { get; }
    /// <summary>The collider's place and rotation in its part's frame.</summary>
    public double3 PositionPartAsmb { get; set; }
    public doubleQuat Collider2PartAsmb { get; set; } = doubleQuat.Identity;
    /// <summary>The collider's place in the vehicle's assembly frame: its part's, plus its offset turned with the part.</summary>
    public double3 PositionVehicleAsmb => Parent.PositionVehicleAsmb + doubleQuat.Rotate(Parent.Asmb2VehicleAsmb, PositionPartAsmb);
    /// <summary>The collider's rotation to the vehicle's assembly frame.</summary>
    public doubleQuat Collider2VehicleAsmb => doubleQuat.Concatenate(Collider2PartAsmb, Parent.Asmb2VehicleAsmb);
}

// land (deorbit2): KsaVehicleHeight reads the collision shapes from the physics step's store.
/// <summary>The physics step: the store of every collision shape.</summary>
public static class ConstraintSim
{
    public static BepuPhysics.Collidables.Shapes ReadOnlyShapes { get; } = new();
}

/// <summary>The states of a parachute, from fitted on the vehicle to open.</summary>
public enum ChuteState { Deployed, SafetyCheck, PilotDeploying, CanopyDeploying, Open, UserSlider }

/// <summary>A recovery parachute; Arm() hands a fitted chute to the safety check that deploys it.</summary>
public sealed class Parachute : ModuleBase
{
    public bool Fitted { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    /// <summary>Starts as Deployed: fitted on the vehicle, not yet armed.</summary>
    public ChuteState State { get; set; } = ChuteState.Deployed;

    public void Arm()
    {
        if (Fitted && State == ChuteState.Deployed) State = ChuteState.SafetyCheck;
    }
}
