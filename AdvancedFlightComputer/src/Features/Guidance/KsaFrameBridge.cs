/*
 * Bridges the game's frames and the guidance model's. The vehicle's assembly frame is its body
 * frame: the engines push along its +X axis. The model's roll (long) axis mz is that thrust axis,
 * and mx, my are the assembly Y and Z axes, so (mx, my, mz) is right-handed. A SiteFrame holds a
 * landing site's east, north and up axes in CCI and turns CCI vectors into that local frame.
 */
using Brutal.Numerics;

using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Frame conversions between the game's vehicle and the guidance model.</summary>
internal static class KsaFrameBridge
{
	/// <summary>The model axes in the vehicle's assembly frame: mz along the thrust, mx and my across it.</summary>
	internal static void BodyAxes(Vehicle vehicle, out double3 mx, out double3 my, out double3 mz)
	{
		mx = double3.UnitY;
		my = double3.UnitZ;
		mz = double3.UnitX;
	}

	/// <summary>The rotation that carries body (assembly) vectors into CCI.</summary>
	internal static doubleQuat BodyToCci(Vehicle vehicle) => vehicle.GetAsmb2Cci();

	/// <summary>A site's local frame: east, north, up at the site, as CCI unit vectors.</summary>
	internal readonly struct SiteFrame
	{
		internal readonly double3 East, North, Up;

		internal SiteFrame(double3 siteCci, double3 spinAxisCci)
		{
			Up = double3.Normalize(siteCci);
			double3 east = double3.Cross(spinAxisCci, Up);
			// At a pole the spin axis gives no east; any axis across up serves.
			if (!(east.Length() > 1e-9)) east = double3.Cross(System.Math.Abs(Up.Z) < 0.9 ? double3.UnitZ : double3.UnitX, Up);
			East = double3.Normalize(east);
			North = double3.Cross(Up, East);
		}

		/// <summary>A CCI vector's components along east, north and up.</summary>
		internal double3 VecToLocal(double3 cci) => new double3(double3.Dot(cci, East), double3.Dot(cci, North), double3.Dot(cci, Up));
	}
}
