/*
 * Lists the modules of a part that a given staging row fires, and tells an engine from a
 * decoupler for the staging delays. It is the mod's own reading of the game's ISequenced modules:
 * it takes AutoStage's DelayKind, so it cannot be the game's.
 */
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>The sequenced modules of a part, by the row that fires them.</summary>
internal static class SequencedModules
{
	/// <summary>The modules of <paramref name="part"/> that row <paramref name="sequence"/> fires.</summary>
	internal static IEnumerable<ISequenced> InSequence(Part part, int sequence)
	{
		foreach (ISequenced module in part.Modules.Get<ISequenced>().ToArray())
			if (module.Sequence?.Number == sequence)
				yield return module;
	}

	/// <summary>Whether the module waits on the engine delay or on the decoupler delay.</summary>
	internal static bool Matches(ISequenced module, DelayKind kind) => kind switch
	{
		DelayKind.Engine => module is EngineController,
		DelayKind.Decoupler => module is Decoupler,
		_ => false,
	};
}
