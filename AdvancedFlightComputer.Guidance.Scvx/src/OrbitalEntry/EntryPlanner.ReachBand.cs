/*
 * The reach band of an entry: from a node's state, the range it flies to the hand-over energy when
 * it drops to the lowest path it can hold and when it stretches its glide. The short path is the
 * held floor, never under the equilibrium glide at the largest bank; the long path is the
 * equilibrium glide at the least bank. Range per energy is cos(gamma)/(r·D), taken level, and is
 * integrated by trapezoids from the node's own radius onward.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

public sealed partial class EntryPlanner
{
	/// <summary>
	/// The range, in body radii, that each node of <paramref name="x"/> flies to the last energy of
	/// <paramref name="e"/> on the short and on the long path. With <paramref name="firstNodeOnly"/> only
	/// node 0 is read and filled; the other entries stay zero.
	/// </summary>
	private static void ReachBand(EntryDynamics dyn, EntryConfig cfg, double[] e, double[,] x, double cosMin,
		double cosMax, out double[] sShort, out double[] sLong, bool firstNodeOnly)
	{
		int n = e.Length;
		sShort = new double[n];
		sLong = new double[n];
		double[] held = HeldFloor(dyn, cfg, e, cosMin);

		// Range per unit energy on each path at every node. The short path cannot sink under the
		// steady glide at the largest bank, nor stand above the long one.
		var perShort = new double[n];
		var perLong = new double[n];
		for (int k = 0; k < n; k++)
		{
			double rLong = dyn.EquilibriumGlideRadius(e[k], cosMin, cfg);
			double rShort = Math.Min(Math.Max(held[k], dyn.EquilibriumGlideRadius(e[k], cosMax, cfg)), rLong);
			perShort[k] = RangePerEnergy(dyn, e[k], rShort);
			perLong[k] = RangePerEnergy(dyn, e[k], rLong);
		}

		int nodes = firstNodeOnly ? 1 : n;
		for (int k = 0; k < nodes; k++)
		{
			// Both paths leave from where the node is.
			double start = RangePerEnergy(dyn, e[k], x[k, IR]);
			double prevS = start, prevL = start, s = 0.0, l = 0.0;
			for (int j = k + 1; j < n; j++)
			{
				double de = e[j] - e[j - 1];
				s += 0.5 * de * (prevS + perShort[j]);
				l += 0.5 * de * (prevL + perLong[j]);
				prevS = perShort[j];
				prevL = perLong[j];
			}

			sShort[k] = s;
			sLong[k] = l;
		}
	}

	/// <summary>Level-flight range per unit energy at (e, r), with drag floored as the dynamics floor it.</summary>
	private static double RangePerEnergy(EntryDynamics dyn, double e, double r) =>
		1.0 / (r * Math.Max(dyn.Drag(e, r), EntryDynamics.DragFloor));
}
