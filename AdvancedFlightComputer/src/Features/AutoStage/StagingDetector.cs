/*
 * The auto-stager. Armed from the gauge's AUTOSTAGE toggle, it watches each vehicle every tick.
 * When no lit engine can draw propellant any more and a later row still lights one, the staging
 * trigger comes: the next automatic row (shroud rows are held back for the fairing gate) is taken,
 * and its decouplers fire their decoupler delay after the trigger and its engines their engine
 * delay after it; once both fired the row counts as activated. With DROP SPENT STAGES EARLY the
 * next row also fires when it only drops boosters that ran dry while the rest still burns. The
 * player's own staging is recorded: it ends a row the stager was waiting on, and no trigger is
 * judged for a moment after any staging, so a row whose engines have not lit yet is not staged
 * past. The fairing gate is fed every tick, armed or not, and shroud rows are released while armed.
 */
using System.Runtime.CompilerServices;
using Brutal.Logging;
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>Stages when the lit engines run dry, per vehicle, once armed.</summary>
internal static class StagingDetector
{
	/// <summary>How long after a staging no new trigger is judged (s).</summary>
	private const double SettleS = 1.0;

	private static ConditionalWeakTable<Vehicle, StagingState> _states = new();

	/// <summary>Forgets every vehicle's state (a new world).</summary>
	internal static void Reset() => _states = new ConditionalWeakTable<Vehicle, StagingState>();

	internal static StagingState StateOf(Vehicle vehicle) => _states.GetValue(vehicle, static _ => new StagingState());

	internal static bool IsArmed(Vehicle vehicle) => _states.TryGetValue(vehicle, out StagingState? state) && state.Armed;

	internal static void Arm(Vehicle vehicle, bool armed)
	{
		StagingState state = StateOf(vehicle);
		if (state.Armed == armed)
			return;

		state.Armed = armed;
		// Disarming stops a row that is still waiting on its delays.
		if (!armed)
			state.Pending = null;
		DefaultCategory.Log.Info($"[AFC] AutoStage {(armed ? "armed" : "disarmed")} on '{vehicle.Id}'.");
	}

	/// <summary>The player staged: the time and the engines the row lit are kept.</summary>
	internal static void OnPlayerStaged(Vehicle? vehicle, List<EngineController>? engines)
	{
		if (vehicle is null)
			return;

		StagingState state = StateOf(vehicle);
		state.PlayerStagedAt = Universe.GetElapsedSeconds();
		state.PlayerStagedEngines = engines ?? [];
		// The player's staging answers the trigger the stager was waiting on.
		state.Pending = null;
	}

	/// <summary>One vehicle tick (from SharedVehicleHooks).</summary>
	internal static void Tick(Vehicle vehicle)
	{
		if (vehicle.IsDisposed || vehicle.Parts?.SequenceList is not { } list)
			return;

		double now = Universe.GetElapsedSeconds();
		StagingState state = StateOf(vehicle);

		bool gateOpen = FairingJettison.Observe(vehicle, state, now);
		FairingJettison.AwaitRelease(vehicle, state, now);

		if (!state.Armed)
			return;

		if (state.Pending is not null)
		{
			Advance(vehicle, list, state, now);
			return;
		}

		if (!vehicle.HasLaunched || SituationEx.HasAnyContact(vehicle.Situation))
			return;

		if (gateOpen)
			FairingJettison.TryRelease(vehicle, state, now);

		if (Since(now, state.PlayerStagedAt) < SettleS || Since(now, state.LastAutoAt) < SettleS)
			return;

		Sequence? row = null;
		if (!AnyEngineBurning(vehicle) && StagingHelpers.HasNextEngineSequence(vehicle))
			row = FairingJettison.NextAutomaticSequence(vehicle, state);
		else if (StagingConfig.DropSpentStages)
			row = JettisonAnalysis.GetPendingJettison(vehicle, state);

		if (row is null)
			return;

		StagingConfig.LoadVehicleOverrides(vehicle.Id);
		state.Pending = row;
		state.PendingTriggerAt = now;
		state.PendingEngineDelay = StagingConfig.GetSequenceEngineDelay(vehicle, row.Number);
		state.PendingDecouplerDelay = StagingConfig.GetSequenceDecouplerDelay(vehicle, row.Number);
		state.PendingEnginesFired = state.PendingDecouplersFired = false;
		Advance(vehicle, list, state, now);
	}

	/// <summary>Fires the pending row's modules whose delay is up; the row is done once all fired.</summary>
	private static void Advance(Vehicle vehicle, SequenceList list, StagingState state, double now)
	{
		Sequence row = state.Pending!;
		// Staged by the player meanwhile (or gone): it is not fired again.
		if (row.Activated || !list.Contains(row))
		{
			state.Pending = null;
			return;
		}

		double since = now - state.PendingTriggerAt;
		// Decouplers first when both are due, so the spent stage is gone before the next one lights.
		if (!state.PendingDecouplersFired && since >= state.PendingDecouplerDelay)
		{
			Fire(vehicle, row, DelayKind.Decoupler);
			state.PendingDecouplersFired = true;
		}

		if (!state.PendingEnginesFired && since >= state.PendingEngineDelay)
		{
			Fire(vehicle, row, DelayKind.Engine);
			state.PendingEnginesFired = true;
		}

		if (!state.PendingDecouplersFired || !state.PendingEnginesFired)
			return;

		row.Activated = true;
		StagingHelpers.InvalidateSequenceCache();
		state.Pending = null;
		state.LastAutoSequence = row.Number;
		state.LastAutoAt = now;
		DefaultCategory.Log.Info(FormattableString.Invariant(
			$"[AFC] AutoStage fired sequence {row.Number} on '{vehicle.Id}' at t={now:F2} s ({since:F1} s after the trigger)."));
	}

	private static void Fire(Vehicle vehicle, Sequence row, DelayKind kind)
	{
		foreach (Part part in row.Parts)
		{
			// A part an earlier decoupler of the row dropped has left with its modules.
			if (!ReferenceEquals(part.Tree, vehicle.Parts))
				continue;

			foreach (ISequenced module in SequencedModules.InSequence(part, row.Number).ToArray())
			{
				if (!SequencedModules.Matches(module, kind))
					continue;

				if (module is Decoupler decoupler && StagingHooks.CanActivate(decoupler))
				{
					StagingHooks.RaiseDecouplerActivating(vehicle, decoupler);
					decoupler.SetIsActive(vehicle, true);
				}
				else if (module is EngineController engine)
				{
					engine.SetIsActive(vehicle, true);
				}
			}
		}
	}

	/// <summary>Whether a lit engine of the vehicle can still draw propellant.</summary>
	private static bool AnyEngineBurning(Vehicle vehicle)
	{
		foreach (EngineController engine in vehicle.Parts.Modules.Get<EngineController>())
			if (engine.IsActive && JettisonAnalysis.HasPropellant(vehicle, engine))
				return true;

		return false;
	}

	private static double Since(double now, double then) => double.IsNaN(then) ? double.PositiveInfinity : now - then;
}
