/*
 * The computing half of the editor balance window. Recompute weighs the parts (tanks as filled and
 * dry), finds the nose, the length and both centres of mass along the centreline, sweeps the parts'
 * aero about the filled centre of mass in the chosen belly frame, and reads the table at each
 * angle of attack of the window at the chosen Mach row: the pitch moment coefficient (positive
 * raises the angle of attack), the centre of pressure from the centre of mass (positive towards
 * the nose), drag area and lift over drag. It recomputes only when the parts' mass, the side or the
 * speed row changed, and weighs the parts at most once a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance
{
    internal static partial class EditorBalanceWindow
    {
        private const double MassCheckEveryS = 1.0;

        private static void Recompute(IReadOnlyList<Part> parts)
        {
            if (parts is null || parts.Count == 0)
            {
                _rows.Clear();
                _note = "No parts in the editor.";
                return;
            }

            double now = Environment.TickCount64 / 1000.0;
            bool sameChoice = _computedSide == _side && _computedMach == _machRow && _computedFor is not null;
            if (sameChoice && now - _lastMassCheckAt < MassCheckEveryS) return;
            _lastMassCheckAt = now;

            double mass = 0, dryMass = 0, comX = 0, dryComX = 0;
            double3 com = double3.Zero;
            double noseX = double.NegativeInfinity, tailX = double.PositiveInfinity;
            foreach (var part in parts)
            {
                double3 at = part.PositionVehicleAsmb;
                double filled = part.DryMass + part.Modules.Get<Tank>().ToArray().Sum(t => t.CapacityKg);
                mass += filled;
                dryMass += part.DryMass;
                com += at * filled;
                dryComX += at.X * part.DryMass;
                noseX = Math.Max(noseX, at.X);
                tailX = Math.Min(tailX, at.X);
            }
            if (sameChoice && mass == _computedMass) return;

            com = mass > 0 ? com / mass : double3.Zero;
            comX = com.X;
            _massKg = mass;
            _dryMassKg = dryMass;
            _comX = comX;
            _dryComX = dryMass > 0 ? dryComX / dryMass : comX;
            _noseX = noseX;
            _lengthM = noseX - tailX;
            _computedMass = mass;
            _computedSide = _side;
            _computedMach = _machRow;
            _computedAt = now;
            _rows.Clear();

            if (AirBody() is not Celestial body)
            {
                _note = "No body with an atmosphere is loaded.";
                return;
            }

            var side = Sides[_side];
            var belly = new double3(side.X, side.Y, side.Z);
            var sweep = KsaAeroSweep.Sweep(parts, KsaAeroSweep.AtmosphereOf(body), com, BodyAeroFrame.Belly(side.Y, side.Z),
                Array.Empty<(Part, double, double, Func<KSA.Aero.Aerodynamics, Action<double>>?)>());
            _computedFor = new KSA.Aero.Aerodynamics(parts);
            _computedMesh = _computedFor.Mesh;
            _note = "";
            // Raising the angle of attack turns the nose away from the flow, about belly × nose.
            var pitch = double3.Cross(belly, double3.UnitX);
            foreach (var aoaDeg in AnglesDeg)
            {
                _rows.Add(ReadRow(sweep, MachRows[_machRow], aoaDeg, belly, pitch));
            }
        }

        /// <summary>One row of the table: the sweep read at an angle of attack from nose-first flight.</summary>
        private static Row ReadRow(KsaAeroSweep.Result sweep, double mach, double aoaDeg, double3 belly, double3 pitch)
        {
            double aoa = aoaDeg * Math.PI / 180.0;
            // Belly-first flight: the lead axis is the belly and the attack angle is measured towards the nose.
            double alpha = Math.PI / 2 - aoa;
            sweep.BodyForce.Coefficients(mach, alpha, 0.0, out var fx, out var fy, out var fz);
            sweep.BodyMoment.Coefficients(mach, alpha, 0.0, out var mx, out var my, out var mz);
            var force = new double3(fx, fy, fz);
            var cm = double3.Dot(new double3(mx, my, mz), pitch);
            // The moment of the force acting at d along the centreline is d (x × F)·pitch.
            var arm = double3.Dot(double3.Cross(double3.UnitX, force), pitch);
            var cp = Math.Abs(arm) > 1e-9 ? cm * sweep.ReferenceLength / arm : double.NaN;
            var motion = double3.UnitX * Math.Cos(aoa) + belly * Math.Sin(aoa);
            var drag = -double3.Dot(force, motion);
            var lift = (force + motion * drag).Length();
            return new Row(aoaDeg, cm, cp, drag * sweep.ReferenceArea, drag > 0 ? lift / drag : double.NaN);
        }
    }
}
