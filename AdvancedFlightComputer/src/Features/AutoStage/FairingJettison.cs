/*
 * Finds sequences whose decouplers drop only stock aeroshrouds, holds them out of normal staging,
 * and releases them when a gate allows. Rows inspects every sequence and caches the result in the
 * StagingState, keyed on the sequence generation and the part count. Observe feeds altitude
 * clearance and dynamic pressure into the FairingGate each tick. TryRelease fires the leaves of
 * one pure row, and AwaitRelease checks a second later whether they actually left. Leaves that
 * fail are recorded in FairingFailed, which makes later Rows calls mark their row mixed and lets
 * ReturnToStock clear its Activated flag.
 */
using System.Linq;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>
/// Shroud rows: sequences whose decouplers drop nothing but a stock aeroshroud.
/// They are held back from normal staging and released once the fairing gate
/// reports that altitude and dynamic pressure allow it.
/// </summary>
internal static class FairingJettison
{
	private static readonly EditorTag Structural = new("Structural");

	/// <summary>The stock aeroshroud parts, by id, so a mod's shroud part is left alone.</summary>
	private static readonly HashSet<string> ShroudIds =
		new(StringComparer.Ordinal)
		{
			"CoreFairingA_Prefab_AeroshroudSmallV1A", "CoreFairingA_Prefab_AeroshroudSmallV2A",
			"CoreFairingA_Prefab_AeroshroudMediumV1A", "CoreFairingA_Prefab_AeroshroudMediumV2A",
			"CoreFairingA_Prefab_AeroshroudLargeV1A", "CoreFairingA_Prefab_AeroshroudLargeV2A",
			"CoreFairingA_Prefab_AeroshroudLargeV3A"
		};

	/// <summary>
	/// An aeroshroud, by its stock id together with its editor tags.
	/// </summary>
	internal static bool IsStockShroud(PartTemplate template)
	{
		// Every test must hold: the id is on the list, the part has both the Structural and Radial
		// tags, and it has neither the Interstage nor the Booster tag.
		return ShroudIds.Contains(template.Id) &&
			template.HasEditorTag(Structural) &&
			template.HasEditorTag(EditorTag.Radial) &&
			!template.HasEditorTag(EditorTag.Interstage) &&
			!template.HasEditorTag(EditorTag.Booster);
	}

	/// <summary>
	/// True when nothing in the subtree of <paramref name="part"/> is connected
	/// except through <paramref name="joint"/>.
	/// </summary>
	private static bool HasOnlyJoint(Part part, Part.Connection joint)
	{
		// Any connection other than the decoupler's joint, even deep in the subparts, means the
		// dropped piece stays attached elsewhere.
		foreach (var connection in part.Connections)
			if (connection != joint)
				return false;

		foreach (var sub in part.SubParts)
			if (!HasOnlyJoint(sub, joint))
				return false;

		return true;
	}

	/// <summary>
	/// A sequence carrying a shroud, with each decoupler it fires and the part
	/// that decoupler drops.
	/// </summary>
	internal sealed record Row(
		Sequence Sequence, (Decoupler Leaf, Part Root)[] Leaves, bool Mixed)
	{
		public int Number => Sequence.Number;

		/// <summary>
		/// Summed over all leaves, so a row with two shrouds of 120 kg each reports 240 kg.
		/// </summary>
		public double MassKg => Leaves.Sum(leaf => leaf.Root.ComputeSubtreeInertMass());
	}

	/// <summary>
	/// Returns null when no shroud is touched at all. It returns a Mixed row when a shroud is
	/// present but anything in the sequence is not a clean bare-shroud drop.
	/// </summary>
	internal static Row? Inspect(Vehicle vehicle, Sequence sequence)
	{
		List<(Decoupler Leaf, Part Root)> leaves = [];
		var found = false;
		var mixed = false;

		foreach (var part in sequence.Parts)
		{
			foreach (var module in SequencedModules.InSequence(part, sequence.Number))
			{
				// A decoupler with nothing left on its far side.
				if (module is Decoupler { Connector.Connection: null })
					continue;

				if (module is not Decoupler decoupler || !StagingHooks.CanActivate(decoupler))
				{
					// Anything else in the sequence makes it a mixed row.
					mixed = true;
					continue;
				}

				// A null predicted root still counts as found if a shroud sits across the joint,
				// so the row exists but is mixed and is never auto-released.
				var root = JettisonAnalysis.PredictedJettisonRoot(decoupler);

				if (root is null)
				{
					var far = decoupler.Connector.Connection?.OtherPart(decoupler.Parent.FullPart);

					if (far is not null && IsStockShroud(far.Template))
						found = true;

					mixed = true;
					continue;
				}

				if (!ContainsShroud(root))
				{
					mixed = true;
					continue;
				}

				found = true;

				var here = decoupler.Parent.FullPart;
				var id = here.Template.Id;

				// Only a stock radial decoupler holding a bare shroud directly.
				var shroudOnRadial =
					IsStockShroud(root.Template) &&
					root.TreeChildren.Count == 0 &&
					ReferenceEquals(root.TreeParent, here) &&
					(id is "CoreStructuralA_Prefab_RadialDecouplerSmallA" or "CoreStructuralA_Prefab_RadialDecouplerLargeA");

				// A leaf must sit in the vehicle's own tree and drop nothing with engines, tanks
				// or controls. The dropped part must hang only by this joint, and a root must not
				// already be claimed by another decoupler.
				if (!shroudOnRadial ||
				    !ReferenceEquals(here.Tree, vehicle.Parts) ||
				    root.SubtreeModules.Get<EngineController>().Length > 0 ||
				    root.SubtreeModules.Get<Tank>().Length > 0 ||
				    root.SubtreeModules.Get<Control>().Length > 0 ||
				    !HasOnlyJoint(root, decoupler.Connector.Connection!) ||
				    // One leaf per root.
				    leaves.Any(leaf => ReferenceEquals(leaf.Root, root)))
				{
					mixed = true;
					continue;
				}

				leaves.Add((decoupler, root));
			}
		}

		if (!found)
			return null;

		// Leaves may be empty when every decoupler failed the checks; such a row is still
		// returned, marked mixed.
		return new Row(sequence, leaves.ToArray(), mixed);
	}

	/// <summary>
	/// True when the root or any part below it is a stock shroud.
	/// </summary>
	private static bool ContainsShroud(Part root)
	{
		if (IsStockShroud(root.Template))
			return true;

		// The root itself was checked above; the iterator then walks the parts beneath it.
		var children = new PartTreeChildrenIterator(root);

		while (children.GetNextNode() is { } part)
			if (IsStockShroud(part.Template))
				return true;

		return false;
	}

	internal static Row[] Rows(Vehicle vehicle, StagingState state)
	{
		var generation = StagingHelpers.SequenceGeneration;
		var count = vehicle.Parts.Count;

		// The cache is rebuilt whenever the sequence generation moves or parts are added or lost.
		if (state.FairingRows is not null &&
		    state.FairingRowsGeneration == generation &&
		    state.FairingRowsPartCount == count)
		{
			return state.FairingRows;
		}

		List<Row> rows = [];

		foreach (var sequence in vehicle.Parts.SequenceList.Sequences)
		{
			var row = Inspect(vehicle, sequence);

			if (row is null)
				continue;

			// A row whose release already failed is handed back as mixed.
			if (!row.Mixed && row.Leaves.Any(leaf => state.FairingFailed.Contains(leaf.Leaf)))
				row = row with { Mixed = true };

			rows.Add(row);
		}

		state.FairingRowsGeneration = generation;
		state.FairingRowsPartCount = count;
		return state.FairingRows = rows.ToArray();
	}

	/// <summary>
	/// True when <paramref name="sequence"/> is a pure shroud row in <paramref name="rows"/>.
	/// </summary>
	internal static bool IsDeferred(Row[] rows, Sequence sequence)
	{
		foreach (var row in rows)
			if (!row.Mixed && ReferenceEquals(row.Sequence, sequence))
				return true;

		return false;
	}

	/// <summary>
	/// The lowest unfired, non-empty sequence that is not a pure shroud row, or null.
	/// </summary>
	internal static Sequence? NextRowOutside(SequenceList list, Row[] deferred)
	{
		// Sequences are taken in list order, so the first unfired one with parts that is not held
		// back wins.
		foreach (var sequence in list.Sequences)
		{
			if (!sequence.Activated &&
			    !sequence.Parts.IsEmpty &&
			    !IsDeferred(deferred, sequence))
			{
				return sequence;
			}
		}

		return null;
	}

	internal static Sequence? NextAutomaticSequence(Vehicle vehicle, StagingState state) =>
		NextRowOutside(vehicle.Parts.SequenceList, Rows(vehicle, state));

	/// <summary>
	/// Clears the <c>Activated</c> flag of shroud rows and failed rows so they
	/// can be staged again. Called when a release fails.
	/// </summary>
	internal static void ReturnToStock(Vehicle vehicle, StagingState state)
	{
		if (vehicle.IsDisposed || vehicle.Parts?.SequenceList is not { } list)
			return;

		var released = false;

		foreach (var row in Rows(vehicle, state))
		{
			var failed = row.Leaves.Any(leaf => state.FairingFailed.Contains(leaf.Leaf));

			// Pure rows and failed rows are reset. Mixed rows with no failed leaf were staged
			// normally and keep their state.
			if (row.Mixed && !failed)
				continue;

			// Rows from the cache may name a sequence already gone from the list, so membership is
			// checked before writing.
			if (!row.Sequence.Activated || !list.Contains(row.Sequence))
				continue;

			row.Sequence.Activated = false;
			released = true;
		}

		// InvalidateSequenceCache bumps SequenceGeneration, which is what Rows() keys on.
		if (released)
			StagingHelpers.InvalidateSequenceCache();
	}

	internal static bool Observe(Vehicle vehicle, StagingState state, double now)
	{
		var orbit = vehicle.Orbit;
		var parent = orbit?.Parent;

		// A change of parent body, or touching the ground or water, restarts the gate so samples
		// from different bodies or a landing never mix.
		if (!ReferenceEquals(parent, state.FairingBody) || SituationEx.HasAnyContact(vehicle.Situation))
		{
			state.FairingBody = parent;
			state.FairingGate.Reset();
		}

		if (parent is null || !vehicle.HasLaunched || SituationEx.HasAnyContact(vehicle.Situation))
			return false;

		double3 position = orbit!.StateVectors.PositionCci;
		double3 velocity = orbit.StateVectors.VelocityCci;

		var environment = vehicle.PhysicsEnvironment;

		if (!ReferenceEquals(environment.ClosestParent, parent))
			return false;

		var atmosphere = parent.GetPhysicalAtmosphere();
		var atmosphereLocal = atmosphere is { Height: > 0d };

		var q = vehicle.ComputeDynamicPressure();
		var surface = Math.Max(environment.TerrainRadius, environment.OceanRadius);

		// The local terrain or ocean radius is used only inside the physics radius. Otherwise the
		// body's highest terrain radius gives a conservative height.
		var radius = environment.InPhysicsRadius && surface > 0d
			? surface
			: parent.MaxTerrainRadius;

		// Example: a distance of 6,471,000 m from the centre, a radius of 6,371,000 m and a 10 m
		// bounding sphere give 99,990 m of clearance.
		var clearance = position.Length() - radius - vehicle.BoundingSphereRadiusBody;

		state.FairingGateQ = q;
		state.FairingGateClearance = clearance;

		// Body defaults, overridden by the vehicle's own autopilot settings.
		var altitudeKm = BodyDefaults.DefaultOf(GuidanceSettingSpecs.FairingAltitudeKm, parent.Id);
		var dynamicPressureKpa = BodyDefaults.DefaultOf(GuidanceSettingSpecs.FairingQKpa, parent.Id);

		// Any stored vehicle settings replace both body defaults together, not one at a time.
		if (VehicleAutopilotState.TryGet(vehicle, out var settings))
		{
			altitudeKm = settings.FairingAltitudeKm;
			dynamicPressureKpa = settings.FairingQKpa;
		}

		// A positive dot of position and velocity flags outward motion. Limits are clamped, so 300
		// km becomes 250,000 m and 80 kPa becomes 50,000 Pa.
		return state.FairingGate.Sample(
			now,
			q,
			clearance,
			double3.Dot(position, velocity) > 0d,
			atmosphereLocal,
			altitude: Math.Clamp(altitudeKm, 0d, 250d) * 1000d,
			dynamicPressure: Math.Clamp(dynamicPressureKpa, 0d, 50d) * 1000d);
	}

	internal static void TryRelease(Vehicle vehicle, StagingState state, double now)
	{
		// Only one row may be in flight at a time, and AwaitRelease must clear it first.
		if (state.FairingPending is not null)
			return;

		foreach (var row in Rows(vehicle, state))
		{
			if (row.Mixed || !vehicle.Parts.SequenceList.Contains(row.Sequence))
				continue;

			// Read again on the spot rather than trusting the cached row.
			var fresh = Inspect(vehicle, row.Sequence);

			if (fresh is null || fresh.Mixed)
				continue;

			// Any non-default control returned for the dropped roots skips this row for now, and
			// it is tried again on a later call.
			if (StageControl.Evaluate(vehicle,
					fresh.Leaves.Select(leaf => leaf.Root).ToHashSet(),
					exclude: false) is not (null or VehicleControl.None))
			{
				continue;
			}

			state.FairingPending = fresh;
			state.FairingIssuedAt = now;

			foreach (var (leaf, _) in fresh.Leaves)
				leaf.SetIsActive(vehicle, true);

			// At most one row is fired per call, and the first acceptable one in sequence order is
			// taken.
			break;
		}
	}

	internal static void AwaitRelease(Vehicle vehicle, StagingState state, double now)
	{
		// Nothing is judged in the same tick the leaves were fired.
		if (state.FairingPending is not { } row || now <= state.FairingIssuedAt)
			return;

		// A leaf has separated once its root left the vehicle and its joint is gone.
		// A separated leaf still on the vehicle is disabled.
		var separated = true;

		foreach (var (leaf, root) in row.Leaves)
		{
			var split = !ReferenceEquals(root.Tree, vehicle.Parts) &&
			    leaf.Connector.Connection is null;

			separated &= split;

			if (split && ReferenceEquals(leaf.Parent.FullPart.Tree, vehicle.Parts))
				leaf.SetIsEnabled(false);
		}

		// A row gets up to one second to separate fully before it is treated as failed.
		if (!separated && now - state.FairingIssuedAt < 1d)
			return;

		state.FairingPending = null;

		// The generation bump forces the Rows call inside ReturnToStock to rebuild. The failed
		// leaves are added before that call so the rebuilt row is marked mixed and then reset.
		StagingHelpers.InvalidateSequenceCache();

		if (!separated)
		{
			foreach (var (leaf, _) in row.Leaves)
				state.FairingFailed.Add(leaf);

			ReturnToStock(vehicle, state);

			DefaultCategory.Log.Warning(
				$"[AFC] Fairing row {row.Number} on '{vehicle.Id}' did not finish separating. " +
				$"Check its joints.");
			return;
		}

		// The stage model has to be rebuilt without the released mass.
		if (VehicleAutopilotState.TryGet(vehicle, out var settings))
			settings.StageModelDirty = true;

		// Kept as a short status line, formatted with the invariant culture, e.g. "ROW 3 RELEASED
		// 240.0 kg".
		state.FairingLastRelease = FormattableString.Invariant($"ROW {row.Number} RELEASED {row.MassKg:F1} kg");

		DefaultCategory.Log.Info(FormattableString.Invariant(
			$"[AFC] Fairing row {row.Number} on '{vehicle.Id}' released {row.MassKg:F1} kg at t={now:F2} s. Gate at t={state.FairingIssuedAt:F2} s, q={state.FairingGateQ:F0} Pa, clearance={state.FairingGateClearance:F0} m."));
	}
}
