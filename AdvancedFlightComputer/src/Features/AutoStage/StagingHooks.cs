/*
 * The points where staging meets other features. NextRowToFire is the row the game's next
 * activation fires: the first row in order not yet activated. CanActivate says whether a decoupler
 * can still fire. DecouplerActivating is raised for each decoupler of a row just before it fires,
 * by the player's staging (through the sequence-list prefix) or by the stager, while the parts it
 * drops are still on the vehicle, so listeners can keep hold of them.
 */
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>Staging events and the rules of which row and which decoupler fire.</summary>
internal static class StagingHooks
{
	/// <summary>A decoupler of the vehicle is about to fire; its far side is still attached.</summary>
	internal static event Action<Vehicle, Decoupler>? DecouplerActivating;

	/// <summary>The row the next activation fires, or null when every row has fired.</summary>
	internal static Sequence? NextRowToFire(SequenceList list)
	{
		foreach (Sequence sequence in list.Sequences)
			if (!sequence.Activated)
				return sequence;

		return null;
	}

	/// <summary>Whether the decoupler can still fire: enabled and not fired yet.</summary>
	internal static bool CanActivate(Decoupler decoupler) => decoupler is { IsEnabled: true, IsActive: false };

	/// <summary>Tells each listener on its own, so one that throws does not stop the staging.</summary>
	internal static void RaiseDecouplerActivating(Vehicle? vehicle, Decoupler decoupler)
	{
		if (vehicle is null || DecouplerActivating is not { } handlers)
			return;

		foreach (Action<Vehicle, Decoupler> handler in handlers.GetInvocationList())
		{
			try
			{
				handler(vehicle, decoupler);
			}
			catch (Exception ex)
			{
				LogHelper.WarnOnce("autostage-decoupler:" + handler.Method.DeclaringType?.Name + ":" + ex.GetType().Name,
					$"[AFC] Decoupler handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name} failed for '{vehicle.Id}': {ex}");
			}
		}
	}
}
