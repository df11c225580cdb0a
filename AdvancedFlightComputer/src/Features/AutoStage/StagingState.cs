/*
 * The auto-stager's state for one vehicle: whether it is armed, the row it is firing and when its
 * trigger came, the player's last staging, and the fairing rows with their release gate and the
 * release in flight. StagingDetector owns one per vehicle and hands it out through StateOf.
 */
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>Auto-staging and fairing state of one vehicle.</summary>
internal sealed class StagingState
{
	// ---- the stager ----
	internal bool Armed;

	/// <summary>The row being fired, from its trigger until its last module fired; null when none.</summary>
	internal Sequence? Pending;
	internal double PendingTriggerAt;
	internal double PendingEngineDelay;
	internal double PendingDecouplerDelay;
	internal bool PendingEnginesFired;
	internal bool PendingDecouplersFired;

	/// <summary>The number of the last row the stager fired, and when it finished (NaN before any).</summary>
	internal int LastAutoSequence = -1;
	internal double LastAutoAt = double.NaN;

	/// <summary>The player's last staging: when, and the engines it lit.</summary>
	internal double PlayerStagedAt = double.NaN;
	internal List<EngineController> PlayerStagedEngines = [];

	// ---- fairing rows ----
	internal FairingJettison.Row[]? FairingRows;
	internal int FairingRowsGeneration;
	internal int FairingRowsPartCount;

	/// <summary>Decouplers whose release left their shroud attached; their rows stay with stock staging.</summary>
	internal readonly HashSet<Decoupler> FairingFailed = [];

	/// <summary>The body the gate's samples belong to.</summary>
	internal IParentBody? FairingBody;

	internal readonly FairingGate FairingGate = new();
	internal double FairingGateQ;
	internal double FairingGateClearance;

	/// <summary>The row released and not yet seen to separate, and when its decouplers fired.</summary>
	internal FairingJettison.Row? FairingPending;
	internal double FairingIssuedAt;

	/// <summary>A short status line of the last release, e.g. "ROW 3 RELEASED 240.0 kg".</summary>
	internal string FairingLastRelease = "";
}
