/*
 * Drops time acceleration to 1x while one or more vehicles hold it, and restores the remembered
 * player speed when the last holder releases. Holders maps each vehicle, by reference, to its last
 * Hold time. A holder is pruned when its vehicle is disposed, when it has not called Hold within
 * five seconds, or when the clock is behind its time. Any prune or Forget drops the remembered
 * speed, so nothing is restored afterwards.
 */
using System.Collections.Generic;
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

// Wall-clock-paced bursts need real seconds: lift the warp for them and put the player's speed back after. Shared by every burst executor,
// so the speed is given back only after the last holder lets go.
internal static class RealSpeedHold
{
	// Every holder must let go on every stop path, or the game stays at 1x.
	private static readonly Dictionary<Vehicle, double> Holders = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// NaN means there is nothing to give back.
	/// </summary>
	private static double _playerSpeed = double.NaN;

	private const double StaleSeconds = 5;

	public static bool Holding(Vehicle vehicle) => Holders.ContainsKey(vehicle);

	// The player's speed remembered under the lift.
	public static double RememberedSpeed => _playerSpeed;

	// Returns the speed actually lifted; NaN when nothing was lifted (already at 1x)
	public static double Hold(Vehicle vehicle, double simNow)
	{
		PruneStale(simNow);
		Holders[vehicle] = simNow;
		bool warping = Universe.IsAutoWarpActive;
		double speed = Universe.GetSimulationSpeed();
		// At 1x or below without auto-warp nothing is lifted, but the vehicle is still recorded as
		// a holder.
		if (!warping && !(speed > 1.0)) return double.NaN;
		if (!warping) _playerSpeed = speed; // mid-warp the reading is not the player's setting
		Universe.ResetSimulationSpeed(); // snap to 1x
		return speed;
	}

	// Returns the speed given back; NaN while another holder is still on, or nothing was lifted. Holders gone or silent for
	// StaleSeconds are pruned first, so a dead vehicle does not pin the speed at 1x.
	public static double Release(Vehicle vehicle, double simNow, bool giveBack)
	{
		bool held = Holders.Remove(vehicle);
		// A holder that declines give-back cancels the restore for all remaining holders.
		if (!giveBack && held) _playerSpeed = double.NaN; // no give-back wanted
		PruneStale(simNow);
		// Example: with two holders, one release leaves a count of 1, so NaN is returned and the
		// speed stays remembered.
		if (Holders.Count > 0 || double.IsNaN(_playerSpeed)) return double.NaN;
		double restore = _playerSpeed;
		_playerSpeed = double.NaN;
		// The speed was changed meanwhile: leave it be.
		if (Universe.IsAutoWarpActive || Universe.GetSimulationSpeed() != 1.0) return double.NaN;
		Universe.SetSimulationSpeed(restore, true);
		return restore;
	}

	public static void Forget(Vehicle vehicle)
	{
		if (!Holders.Remove(vehicle)) return;
		_playerSpeed = double.NaN;
	}

	public static void Clear() { Holders.Clear(); _playerSpeed = double.NaN; }

	private static void PruneStale(double simNow)
	{
		if (Holders.Count == 0) return;
		List<Vehicle> lost = null;
		foreach (var (vehicle, lastHeld) in Holders)
			if (vehicle.IsDisposed || simNow - lastHeld > StaleSeconds || simNow < lastHeld) (lost ??= []).Add(vehicle);
		if (lost == null) return;
		foreach (var vehicle in lost) Holders.Remove(vehicle);
		_playerSpeed = double.NaN;
	}
}
