/*
 * Decides when the shroud rows may go, from the samples Observe feeds it each tick. In air it opens
 * once the vehicle climbs with at least the set terrain clearance, on the falling side of max Q at
 * or below the set dynamic pressure; on an airless body climbing is enough. The condition must hold
 * for a second of samples in a row, so one odd sample neither opens nor keeps it open. Reset
 * forgets the peak and the hold (a new body, or contact with the ground).
 */
namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>The altitude and dynamic-pressure gate of the fairing release.</summary>
internal sealed class FairingGate
{
	/// <summary>How long the condition must hold before the gate opens (s).</summary>
	private const double HoldS = 1.0;

	private double _peakQ;
	private double _openSince = double.NaN;

	internal void Reset()
	{
		_peakQ = 0d;
		_openSince = double.NaN;
	}

	/// <summary>
	/// Takes one sample; true while the gate is open. <paramref name="altitude"/> is the least
	/// terrain clearance (m) and <paramref name="dynamicPressure"/> the most dynamic pressure (Pa).
	/// </summary>
	internal bool Sample(double now, double q, double clearance, bool climbing, bool atmosphere,
		double altitude, double dynamicPressure)
	{
		_peakQ = Math.Max(_peakQ, q);

		// Past max Q: the pressure has dropped from the highest seen this flight.
		var fallingSide = q < _peakQ;
		var open = climbing &&
			(!atmosphere || (clearance >= altitude && fallingSide && q <= dynamicPressure));

		if (!open)
		{
			_openSince = double.NaN;
			return false;
		}

		if (double.IsNaN(_openSince))
			_openSince = now;

		return now - _openSince >= HoldS;
	}
}
