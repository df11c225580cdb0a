/*
 * Reads a vehicle's engine controllers once and places each engine's mean nozzle centre in a plane
 * across the summed thrust axis. Engines near the aftmost one form the support plane, centred on
 * their mean position. Stats sums thrust, flow and thrust moment for any set of engine keys and
 * grades the set. Suggestions groups support engines into a centre cluster and radius rings,
 * builds symmetric subsets, and drops duplicates and off-axis sets. Matching maps a chosen key set
 * back to one of those options. All of them read the Dots and masses that Build sets.
 */
namespace AdvancedFlightComputer.Features.Guidance;
using Brutal.Numerics;
using KSA;

// The lander's engine layout, read once from the vehicle.
internal sealed class LandingEngineLayout
{
	// Engines whose centre lies within this depth of the aftmost engine centre, measured along the
	// mean exhaust axis, form the support plane.
	internal const double AftPlaneDepthM = 2.5;
	// Above this thrust-weighted offset from the support centre a configuration is off-axis.
	internal const double BalancedOffsetM = 0.05;
	/// <summary>
	/// A loaded thrust-to-weight ratio from 1 up to below this grades a set as WeakAtFull.
	/// </summary>
	internal const double WeakTwr = 1.5;
	/// <summary>
	/// Empty until Build finds engines, so Stats then gives zero totals and Suggestions gives no
	/// options.
	/// </summary>
	internal LandingEngineDot[] Dots = Array.Empty<LandingEngineDot>();
	/// <summary>
	/// Build sets this to the outermost support radius plus DotRadius.
	/// </summary>
	internal float Extent = 1f;
	internal float DotRadius = 0.5f;
	/// <summary>
	/// LoadedKg defaults to NaN, which fails the positive test in Stats, so the loaded ratio falls
	/// back to the dry hover ratio.
	/// </summary>
	internal double DryKg, LoadedKg = double.NaN, Gravity;

	/// <summary>
	/// Skips null controllers, controllers without rockets, and engines whose nozzles are all
	/// turbine exhausts or have no parent part.
	/// </summary>
	internal static LandingEngineLayout Build(
		Vehicle vehicle,
		Dictionary<string, EngineController> candidates,
		double pressurePa,
		double gravity,
		double dryKg,
		double loadedKg)
	{
		var result = new LandingEngineLayout { DryKg = dryKg, LoadedKg = loadedKg, Gravity = gravity };
		// An engine counts as gimballed if any one of its nozzles is driven by any gimbal
		// controller.
		var gimbaled = new HashSet<RocketNozzle>();
		foreach(var gimbal in vehicle.Parts.Modules.Get<GimbalController>())
			foreach(var nozzle in gimbal.Data.Nozzles)
				_ = gimbaled.Add(nozzle);
		var rows = new List<(string Key, EngineController Controller, double3 Center, double3 Exhaust, bool Gimballed)>();
		foreach(var (key, controller) in candidates)
		{
			if(controller is null || controller.Rockets.Length == 0) continue;
			var center = double3.Zero;
			var exhaust = double3.Zero;
			var count = 0;
			var gimballed = false;
			foreach(var rocket in controller.Rockets)
				foreach(var nozzle in rocket.AllNozzles)
				{
					if(nozzle is TurbineExhaustNozzle) continue;
					var part = nozzle.Parent;
					if(part is null) continue;
					var localLocation = nozzle.LocationAsmb;
					var matrix = part.MatrixAsmb2VehicleAsmb;
					var location = localLocation.Transform(float4x4.Pack(ref matrix));
					var rotation = part.Asmb2VehicleAsmb;
					// The negated exhaust direction points along thrust, so the smallest
					// projection onto the summed axis marks the aftmost engine.
					var direction = (-nozzle.ExhaustDirectionAsmb).Transform(floatQuat.Pack(ref rotation));
					center += new double3(location.X, location.Y, location.Z);
					// Directions are summed rather than averaged, so engines with more nozzles
					// weigh more in the shared axis.
					exhaust += new double3(direction.X, direction.Y, direction.Z);
					gimballed |= gimbaled.Contains(nozzle);
					count++;
				}
			if(count > 0) rows.Add((key, controller, center / count, exhaust, gimballed));
		}
		if(rows.Count == 0) return result;
		var axis = double3.Zero;
		foreach(var r in rows) axis += r.Exhaust;
		// If the exhausts cancel out, the X axis is used so the plane basis still exists.
		axis = axis.LengthSquared() > 1e-12 ? axis.Normalized() : new double3(1, 0, 0);
		// The helper is kept away from parallel to the axis so the cross product stays
		// non-degenerate, giving orthonormal u, v across the axis.
		var helper = Math.Abs(axis.X) < 0.9 ? new double3(1, 0, 0) : new double3(0, 1, 0);
		var u = double3.Cross(axis, helper).Normalized();
		var v = double3.Cross(axis, u);
		var aft = rows.Min(r => double3.Dot(r.Center, axis));
		var pivot = double3.Zero;
		var pivots = 0;
		// The aftmost engine always qualifies, so the pivot is the mean centre of at least one
		// support engine.
		foreach(var r in rows)
			if(double3.Dot(r.Center, axis) - aft <= AftPlaneDepthM)
			{
				pivot += r.Center;
				pivots++;
			}
		pivot /= Math.Max(pivots, 1);
		// Negative pressure is clamped to vacuum.
		var pressure = (float)Math.Max(pressurePa, 0d);
		result.Dots = rows.Select(r =>
		{
			// The results at 1f and 0f become the dot's maximum and minimum thrust, which Stats
			// sums.
			var rated = RocketControllerData.ComputeFromRockets(r.Controller.Rockets, pressure, 1f);
			var idle = RocketControllerData.ComputeFromRockets(r.Controller.Rockets, pressure, 0f);
			var delta = r.Center - pivot;
			return new LandingEngineDot(
				r.Key,
				r.Controller,
				(float)double3.Dot(delta, u),
				(float)double3.Dot(delta, v),
				rated.ThrustMax.Length(),
				idle.ThrustMax.Length(),
				rated.MassFlowRateMax,
				r.Gimballed,
				double3.Dot(r.Center, axis) - aft <= AftPlaneDepthM)
			;
		}).ToArray();
		var support = result.Dots.Where(d => d.AftPlane).ToArray();
		// This stays infinite when there are fewer than two support engines.
		var pitch = float.PositiveInfinity;
		for(var i = 0; i < support.Length; ++i)
			for(var j = i + 1; j < support.Length; ++j)
				pitch = Math.Min(pitch, MathF.Sqrt(
					(support[i].X - support[j].X) * (support[i].X - support[j].X)
					+ (support[i].Y - support[j].Y) * (support[i].Y - support[j].Y)));
		var support_reach = support.Length == 0 ? 0f : support.Max(d => MathF.Sqrt(d.X * d.X + d.Y * d.Y));
		// For example, a spacing of 2 m gives a radius of 0.84, so neighbouring circles don't
		// touch. A lone engine at the pivot has reach 0 and gets 0.5.
		result.DotRadius = float.IsFinite(pitch) && pitch > 0.001f
			? 0.42f * pitch
			: Math.Max(0.35f * support_reach, 0.5f);
		result.Extent = support_reach + result.DotRadius;
		return result;
	}

	// Totals and verdict for one engine configuration.
	internal LandingEngineStats Stats(IReadOnlyCollection<string> keys)
	{
		var max = 0d;
		var min = 0d;
		var flow = 0d;
		var moment_x = 0d;
		var moment_y = 0d;
		var engines = 0;
		var gimbals = 0;
		foreach(var dot in Dots)
		{
			// Keys without a dot are ignored, and repeated keys count once because the loop runs
			// over Dots.
			if(!keys.Contains(dot.Key)) continue;
			engines++;
			max += dot.ThrustMaxN;
			min += dot.ThrustMinN;
			flow += dot.FlowMaxKgS;
			moment_x += dot.ThrustMaxN * dot.X;
			moment_y += dot.ThrustMaxN * dot.Y;
			if(dot.Gimballed) gimbals++;
		}
		var dry_weight = DryKg * Gravity;
		// Both ratios are taken against dry weight and are NaN when dry weight is not positive.
		var minimum = dry_weight > 0d ? min / dry_weight : double.NaN;
		var hover = dry_weight > 0d ? max / dry_weight : double.NaN;
		var twr = LoadedKg > 0d && Gravity > 0d ? max / (LoadedKg * Gravity) : hover;
		// This is the distance of the thrust-weighted centroid from the pivot. Two 1000 N engines
		// at X = 1 and X = -1 give 0, while one of them alone gives 1 m.
		var offset = max > 0d ? Math.Sqrt(moment_x * moment_x + moment_y * moment_y) / max : 0d;
		// The checks run in this order, so a NaN ratio fails `>= 1` and gives NoHover. A minimum
		// at or above 1 means the set can't throttle below hover even when dry.
		var verdict = engines == 0 || !(twr >= 1d)
			? LandingEngineVerdict.NoHover
			: offset > BalancedOffsetM
				? LandingEngineVerdict.OffAxis
				: twr < WeakTwr
					? LandingEngineVerdict.WeakAtFull
					: minimum >= 1d
						? LandingEngineVerdict.Unthrottled
						: LandingEngineVerdict.Balanced;
		return new LandingEngineStats(
			engines,
			max,
			min,
			flow > 0d ? max / flow : double.NaN,
			minimum,
			hover,
			twr,
			offset,
			gimbals,
			verdict);
	}

	internal LandingEngineOption[] Suggestions()
	{
		var support = Dots.Where(d => d.AftPlane).ToArray();
		if(support.Length == 0) return Array.Empty<LandingEngineOption>();
		var reach = support.Max(d => MathF.Sqrt(d.X * d.X + d.Y * d.Y));
		// For example, a reach of 4 m puts engines under 0.6 m in the centre cluster.
		var center_limit = Math.Max(0.15f * reach, 0.05f);
		var center = support.Where(d => Radius(d) < center_limit).Select(d => d.Key).ToArray();
		var rings = new List<LandingEngineDot[]>();
		// Engines are taken in radius order, and each joins the last ring if it lies within the
		// tolerance of that ring's first and smallest radius, which is 0.4 m at a reach of 4 m.
		foreach(var dot in support.Where(d => Radius(d) >= center_limit).OrderBy(Radius))
			if(rings.Count > 0 && Radius(dot) - Radius(rings[^1][0]) <= Math.Max(0.1f * reach, 0.05f))
				rings[^1] = [.. rings[^1], dot];
			else rings.Add([dot]);

		var families = new List<(string Name, string[] Keys)>();
		for(var r = 0; r < rings.Count; ++r)
		{
			// Sorting by angle makes equal index steps into evenly spaced picks. A 6-engine ring
			// gives PAIR 0,3 and TRIANGLE 0,2,4; CROSS needs 8 or more engines.
			var ring = rings[r].OrderBy(d => MathF.Atan2(d.Y, d.X)).ToArray();
			var count = ring.Length;
			var prefix = rings.Count > 1 ? r == 0 ? "INNER " : r == rings.Count - 1 ? "OUTER " : $"RING {r + 1} " : "";
			if(count % 2 == 0 && count > 2) families.Add((prefix + "PAIR", [ring[0].Key, ring[count / 2].Key]));
			if(count % 3 == 0 && count > 3)
				families.Add((prefix + "TRIANGLE", [ring[0].Key, ring[count / 3].Key, ring[2 * count / 3].Key]));
			if(count % 4 == 0 && count > 4)
				families.Add((prefix + "CROSS", [ring[0].Key, ring[count / 4].Key, ring[count / 2].Key, ring[3 * count / 4].Key]));
			// The whole ring is named, for example "INNER 6", or "RING 4" when there is only one
			// ring.
			families.Add(((prefix.Length > 0 ? prefix.TrimEnd() + $" {count}" : $"RING {count}"), ring.Select(d => d.Key).ToArray()));
		}
		var all = new List<(string Name, string[] Keys)> { ($"ALL {support.Length}", support.Select(d => d.Key).ToArray()) };
		if(center.Length > 0) all.Add(("CENTER", center));
		foreach(var family in families)
		{
			if(center.Length > 0) all.Add(("CENTER + " + family.Name, [.. center, .. family.Keys]));
			all.Add(family);
		}
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var result = new List<LandingEngineOption>();
		foreach(var (name, keys) in all)
		{
			// Sets are deduplicated by their sorted keys, so the first name listed keeps a set.
			var signature = string.Join("|", keys.Order(StringComparer.Ordinal));
			if(!seen.Add(signature)) continue;
			var stats = Stats(keys);
			if(stats.Verdict == LandingEngineVerdict.OffAxis) continue;
			result.Add(new LandingEngineOption(name, keys.Order(StringComparer.Ordinal).ToArray(), stats, false));
		}
		// Fewest engines come first, and among equal counts, more gimbals come first.
		result.Sort((a, b) => a.Stats.Engines != b.Stats.Engines
			? a.Stats.Engines.CompareTo(b.Stats.Engines)
			: b.Stats.Gimbals.CompareTo(a.Stats.Gimbals));
		// Because of the sort, this picks the smallest gimballed Balanced set, and otherwise the
		// smallest Balanced one.
		var recommended = result.FindIndex(o => o.Stats.Verdict == LandingEngineVerdict.Balanced
			&& o.Stats.Gimbals > 0);
		if(recommended < 0) recommended = result.FindIndex(o => o.Stats.Verdict == LandingEngineVerdict.Balanced);
		if(recommended >= 0) result[recommended] = result[recommended] with { Recommended = true };
		return result.ToArray();
	}

	internal LandingEngineOption Matching(LandingEngineOption[] options, IReadOnlyCollection<string> keys)
	{
		var exact = options.FirstOrDefault(o => o.Keys.Length == keys.Count
			&& o.Keys.All(keys.Contains));
		// Returns null when there is no exact match and the set is empty or off-axis.
		if(exact is not null || keys.Count == 0 || Stats(keys).OffsetM > BalancedOffsetM) return exact!;
		var signature = Signature(keys);
		// A different set with the same radius pattern, such as another opposite pair on the same
		// ring, is matched instead.
		return options.FirstOrDefault(o => o.Keys.Length == keys.Count && Signature(o.Keys) == signature)!;
	}

	// The radii of the chosen support engines, in twentieths of the whole support reach;
	// engines off the support plane are named by their key.
	private string Signature(IReadOnlyCollection<string> keys)
	{
		var support = Dots.Where(d => d.AftPlane).ToArray();
		// The floor of 0.01 keeps the division finite. At a 4 m reach, an engine at 2 m signs as
		// "10".
		var reach = Math.Max(support.Length == 0 ? 0f : support.Max(Radius), 0.01f);
		return string.Join(
			",",
			Dots.Where(d => keys.Contains(d.Key)).Select(d => d.AftPlane
				? ((int)MathF.Round(20f * Radius(d) / reach)).ToString(System.Globalization.CultureInfo.InvariantCulture)
				: "up:" + d.Key)
				.Order(StringComparer.Ordinal));
	}

	private static float Radius(LandingEngineDot dot) => MathF.Sqrt(dot.X * dot.X + dot.Y * dot.Y);
}
