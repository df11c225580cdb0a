/*
 * Walks a coast arc one sample per call and refuses it if the clearance drops under 1000 m or the
 * path enters the atmosphere. The constructor sets a safe radius and checks the periapsis pass.
 * Callers then call Advance until it returns false, and an empty Refusal at that point means the
 * arc passed. A sample above the band jumps to where the arc crosses it, and each local clearance
 * minimum gets seven finer samples.
 */
using System;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

// A post-burn arc must stay clear of the terrain on the real body. The lowest point of the arc is what counts, so the arc is sampled
// and each local altitude minimum is refined with a finer walk.
internal sealed class DeorbitArcCheck
{
	private const int SampleLimit = 100000;
	private const int RefineSamples = 8;
	private const double LowArcHeightM = 50000;
	private const double LowArcSpacingM = 250;
	private const double HighArcSpacingM = 5000;
	private const double LongestStepSeconds = 5;
	private readonly DeorbitRequest _request;
	private readonly Orbit _orbit;
	private readonly double _end;
	private readonly double _safeRadius;
	private double _time;
	private int _samples;
	private bool _last;
	private double _refineStart;
	private double _refineStep;
	private int _refineIndex;
	private double _beforeTime = double.NaN;
	private double _previousTime = double.NaN;
	private double _beforeClearance = double.NaN;
	private double _previousClearance = double.NaN;

	internal string Refusal { get; private set; } = "";

	internal DeorbitArcCheck(DeorbitRequest request, Orbit orbit, double start, double end)
	{
		_request = request;
		_orbit = orbit;
		_time = start;
		_end = end;
		// Highest terrain plus vehicle size and margin, never below the edge of the atmosphere.
		_safeRadius = Math.Max(
			Math.Max(request.Parent.MaxTerrainRadius, ((IRadius)request.Parent).MeanRadius) + request.VehicleRadius + 1000 + 50,
			request.Parent.GetAtmosphereRadius());
		if (orbit.Periapsis > _safeRadius) { _last = true; return; } // high orbit: no pass gets near the relief, one answer covers it all
		// Check the periapsis directly when it falls inside the arc.
		double dip = orbit.TimeAtPeriapsis.Seconds();
		// Example: periapsis at 100 s, period 3000 s and start 7000 s give Ceiling(6900 / 3000) =
		// 3, so dip = 9100 s.
		if (orbit.IsBound() && orbit.Period > 0) dip += Math.Ceiling((start - dip) / orbit.Period) * orbit.Period; // first pass at or after start
		// A failure here sets Refusal, so the first Advance returns false at once.
		if (dip >= start && dip <= end) Check(dip);
	}

	internal bool Advance()
	{
		if (_last || Refusal.Length > 0) return false;
		// Refine points and band skips count toward the budget as well as ordinary samples.
		if (++_samples > SampleLimit) { Refusal = "TERRAIN CHECK EXCEEDED SAMPLE BUDGET"; return false; }
		// Refine walk: indices 1 to 7 split the two sample spans around the minimum into eighths.
		// The index then returns to 0 and the main walk resumes at the already advanced _time.
		if (_refineIndex > 0)
		{
			Check(_refineStart + (_refineStep * _refineIndex));
			_refineIndex = _refineIndex < (RefineSamples - 1) ? _refineIndex + 1 : 0;
			return Refusal.Length == 0;
		}
		var state = _orbit.GetStateVectorsAt(new UniverseTime(_time));
		if (state.PositionCci.Length() > _safeRadius + 1) // above the band: skip straight to the crossing
		{
			var crossing = _orbit.GetNextTimeOfRadius(new UniverseTime(_time), new Radius(_safeRadius));
			if (crossing is null || crossing.Value.Item1.Seconds() > _end) { _last = true; return false; }
			double climb = crossing.Value.Item1.Seconds();
			// A crossing that does not move time forward would repeat forever, so it is refused.
			if (!double.IsFinite(climb) || climb <= _time) { Refusal = "TERRAIN BAND ENTRY NOT RESOLVED"; return false; }
			// Clearing the times makes the minimum test wait for three fresh samples inside the
			// band.
			_time = climb; _previousTime = _beforeTime = double.NaN; return true;
		}
		double clearance = Check(_time);
		// NaN clearances compare false, so no minimum is flagged until both earlier samples exist.
		if (double.IsFinite(_beforeTime) && _previousClearance < _beforeClearance && _previousClearance < clearance)
		{
			// The previous sample is a local minimum: walk the span around it more finely.
			_refineStart = _beforeTime; _refineStep = (_time - _beforeTime) / RefineSamples; _refineIndex = 1;
		}
		_beforeTime = _previousTime; _beforeClearance = _previousClearance;
		_previousTime = _time; _previousClearance = clearance;
		if (Refusal.Length > 0 || _time >= _end) { if (_refineIndex > 0 && Refusal.Length == 0) return true; _last = true; return false; } // the refine span finishes first
		double spacing = state.PositionCci.Length() - _request.Parent.MaxTerrainRadius < LowArcHeightM ? LowArcSpacingM : HighArcSpacingM; // height over relief, not planet radius
		double relative = state.VelocityCci.Length() + (Math.Abs(_request.Parent.GetAngularVelocity()) * state.PositionCci.Length());
		// Example: at a combined speed of 2500 m/s below 50 km the step is 250 / 2500 = 0.1 s.
		// Higher up it is 5000 / 2500 = 2 s, and it is capped at 5 s.
		_time = Math.Min(_end, _time + Math.Min(LongestStepSeconds, spacing / Math.Max(relative, 1)));
		return true;
	}

	private double Check(double time)
	{
		var state = _orbit.GetStateVectorsAt(new UniverseTime(time));
		double clearance = _request.Clearance(state.PositionCci, time);
		// The negated comparison refuses a NaN clearance too.
		if (!(clearance >= 1000))
		{
			Refusal = "ARC DOES NOT CLEAR TERRAIN BY PLANNING MARGIN";
			return clearance;
		}
		// This check prices no drag, so a coast that dips into the atmosphere is refused.
		if (state.PositionCci.Length() < _request.Parent.GetAtmosphereRadius()) Refusal = "COAST ENTERS ATMOSPHERE BEFORE BRAKING";
		return clearance;
	}
}
