// Stand-in for the game: a vehicle's aerodynamic model. Each part may carry flat aero surfaces
// (AeroSurface modules): a centre, an outward normal and an area; a control surface also has a
// hinge axis and turns its panel about it by its deflection. Aerodynamics builds the model of a
// set of parts and gives the force and moment of the air on it by Newtonian impact flow: a panel
// the air strikes at angle s feels the pressure q 2 sin^2(s) along its inward normal. The
// stand-in vehicle flies this model (Motion.cs); the mod also sweeps it into tables, and a fin
// command moves the surface at once.
using Brutal.Numerics;
using KSA.Aero;

namespace KSA
{
    /// <summary>A flat aero panel on a part; with a hinge it is a control surface the mod can deflect.</summary>
    public sealed class AeroSurface : ModuleBase
    {
        /// <summary>The panel's centre relative to its part's origin (m).</summary>
        public double3 Offset { get; init; }
        /// <summary>The panel's normal; a thin panel (TwoSided) is struck on either face.</summary>
        public double3 Normal { get; init; } = double3.UnitZ;
        public double Area { get; init; } = 1;
        public bool TwoSided { get; init; } = true;
        /// <summary>The axis the panel turns about when deflected; zero for a fixed panel.</summary>
        public double3 Hinge { get; init; }
        public double MinDeg { get; init; } = -20;
        public double MaxDeg { get; init; } = 20;
        public double RateDegS { get; init; } = 40;
        /// <summary>The deflection last commanded (deg); the stand-in moves the surface there at once.</summary>
        public double DeflectionDeg { get; private set; }
        public bool IsControl => Hinge != double3.Zero;
        public void Command(double deg) => DeflectionDeg = Math.Clamp(deg, MinDeg, MaxDeg);

        /// <summary>The panel's normal turned by <paramref name="deg"/> about the hinge.</summary>
        public double3 NormalAt(double deg) => IsControl
            ? doubleQuat.Rotate(doubleQuat.CreateFromAxisAngle(Hinge, deg * Math.PI / 180), Normal)
            : Normal;
    }
}

namespace KSA.Aero
{
    /// <summary>The aero mesh an aerodynamic model was built on (no member is read).</summary>
    public sealed class AeroMesh { }

    /// <summary>The aero model of a set of parts: their panels, each posable at its own deflection.</summary>
    public sealed class Aerodynamics
    {
        private readonly List<(AeroSurface Surface, double3 Centre)> _panels = new();
        private readonly Dictionary<Part, double> _pose = new();

        /// <summary>The model of <paramref name="parts"/>, every control surface at its current deflection.</summary>
        public Aerodynamics(IEnumerable<Part> parts)
        {
            foreach (var part in parts)
                foreach (var s in part.Modules.Get<AeroSurface>())
                {
                    _panels.Add((s, part.PositionVehicleAsmb + s.Offset));
                    if (s.IsControl) _pose[part] = s.DeflectionDeg;
                }
        }

        public AeroMesh Mesh { get; } = new();

        /// <summary>The panels' centres and areas with their normals as posed (assembly frame).</summary>
        public IEnumerable<(double3 Centre, double3 Normal, double Area)> Panels =>
            _panels.Select(p => (p.Centre, p.Surface.NormalAt(_pose.TryGetValue(p.Surface.Parent, out var d) ? d : 0), p.Surface.Area));

        /// <summary>Sets the deflection of the part's control surfaces in this model only.</summary>
        public void Pose(Part part, double deflectionDeg) => _pose[part] = deflectionDeg;

        /// <summary>
        /// The air's force and its moment about <paramref name="aboutAsmb"/> for air that moves at
        /// <paramref name="airVelocityAsmb"/> past the body, at <paramref name="density"/> (assembly frame, N and N m).
        /// </summary>
        public void Forces(double3 airVelocityAsmb, double density, double3 aboutAsmb, out double3 force, out double3 moment)
        {
            force = moment = double3.Zero;
            double speed = airVelocityAsmb.Length();
            if (!(speed > 0)) return;
            double3 flow = airVelocityAsmb / speed;
            double q = 0.5 * density * speed * speed;
            foreach (var (surface, centre) in _panels)
            {
                double3 n = surface.NormalAt(_pose.TryGetValue(surface.Parent, out var d) ? d : 0);
                double s = double3.Dot(flow, n);
                // The struck face is the one the flow moves into: its outward normal opposes the flow.
                if (s > 0 && !surface.TwoSided) continue;
                double3 outward = s > 0 ? -n : n;
                double3 f = outward * (-q * surface.Area * 2 * s * s);
                force += f;
                moment += double3.Cross(centre - aboutAsmb, f);
            }
        }
    }
}
