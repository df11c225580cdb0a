/*
 * Works out what a decoupler drops and whether the next row drops only spent boosters. A
 * decoupler's predicted root is the top of the side of its joint away from the vehicle's root:
 * the part it holds, or its own part when it hangs from the part across the joint. The next
 * automatic row is a pending jettison when it lights no engine, each of its decouplers drops a
 * predicted side, what goes holds at least one lit engine and none that still has propellant or
 * that controls the craft, and an engine that stays keeps burning.
 */
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>Spent-booster drops and the parts a decoupler sheds.</summary>
internal static class JettisonAnalysis
{
	/// <summary>The next automatic row when it only drops spent boosters; null otherwise.</summary>
	internal static Sequence? GetPendingJettison(Vehicle vehicle, StagingState state)
	{
		if (FairingJettison.NextAutomaticSequence(vehicle, state) is not { } row)
			return null;

		HashSet<Part> dropped = [];
		foreach (Part part in row.Parts)
		{
			foreach (ISequenced module in SequencedModules.InSequence(part, row.Number))
			{
				// A row that lights an engine is a stage of its own, not a drop.
				if (module is not Decoupler decoupler)
					return null;

				if (!StagingHooks.CanActivate(decoupler))
					continue;

				if (PredictedJettisonRoot(decoupler) is not { } root)
					return null;

				dropped.UnionWith(root.Subtree());
			}
		}

		if (dropped.Count == 0)
			return null;

		var spent = false;
		foreach (Part part in dropped)
		{
			if (part.Modules.Get<Control>().Length > 0)
				return null;

			foreach (EngineController engine in part.Modules.Get<EngineController>())
			{
				if (HasPropellant(vehicle, engine))
					return null;

				spent |= engine.IsActive;
			}
		}

		if (!spent)
			return null;

		// Dropping early only while the rest still fires; a dry vehicle stages as usual.
		foreach (EngineController engine in vehicle.Parts.Modules.Get<EngineController>())
			if (engine.IsActive && !dropped.Contains(engine.Parent) && HasPropellant(vehicle, engine))
				return row;

		return null;
	}

	/// <summary>The top part of what the decoupler drops; null when it holds no joint to a part.</summary>
	internal static Part? PredictedJettisonRoot(Decoupler decoupler)
	{
		Part here = decoupler.Parent.FullPart;
		if (decoupler.Connector.Connection?.OtherPart(here) is not { } far)
			return null;

		if (ReferenceEquals(far.TreeParent, here))
			return far;

		return ReferenceEquals(here.TreeParent, far) ? here : null;
	}

	/// <summary>Whether every rocket of the engine can still draw propellant.</summary>
	internal static bool HasPropellant(Vehicle vehicle, EngineController engine)
	{
		ReadOnlySpan<MoleState> moles = vehicle.Parts.Moles.States;
		if (engine.Rockets.Length == 0)
			return false;

		foreach (Rocket rocket in engine.Rockets)
			foreach (RocketCore core in rocket.Cores)
				if (!core.ComputePropellantAvailable(moles, engine.IsActive))
					return false;

		return true;
	}
}
