/*
 * Sequence support shared by the stager, the fairing rows and the gauge toggle. SequenceGeneration
 * counts every change of any vehicle's staging rows (the sequence-list patches bump it after each
 * reset and activation, and a released or returned fairing row bumps it too); caches of what a row
 * fires are keyed on it. HasNextEngineSequence says whether a row still to fire lights an engine,
 * and EnginesLitByNextRow lists the engines the game's next activation lights.
 */
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>What the staging rows still hold, and the generation that caches of them key on.</summary>
internal static class StagingHelpers
{
	private static int _generation;

	/// <summary>Moves on whenever a staging row of any vehicle may have changed.</summary>
	internal static int SequenceGeneration => Volatile.Read(ref _generation);

	internal static void InvalidateSequenceCache() => Interlocked.Increment(ref _generation);

	/// <summary>Whether any row not yet fired lights an engine of the vehicle.</summary>
	internal static bool HasNextEngineSequence(Vehicle vehicle)
	{
		if (vehicle.Parts?.SequenceList is not { } list)
			return false;

		foreach (Sequence sequence in list.Sequences)
		{
			if (sequence.Activated)
				continue;

			foreach (Part part in sequence.Parts)
				foreach (ISequenced module in SequencedModules.InSequence(part, sequence.Number))
					if (module is EngineController { IsEnabled: true })
						return true;
		}

		return false;
	}

	/// <summary>
	/// The engines the game's next activation lights, read before it runs; null when the next
	/// row lights none.
	/// </summary>
	internal static List<EngineController>? EnginesLitByNextRow(SequenceList list)
	{
		if (StagingHooks.NextRowToFire(list) is not { } row)
			return null;

		List<EngineController>? engines = null;
		foreach (Part part in row.Parts)
			foreach (ISequenced module in SequencedModules.InSequence(part, row.Number))
				if (module is EngineController { IsEnabled: true, IsActive: false } engine)
					(engines ??= []).Add(engine);

		return engines;
	}
}
