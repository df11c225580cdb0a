/*
 * Replaces the impulsive burn of the selected porkchop transfer with a refined finite burn and a
 * plan flown from it. The cache is keyed by vehicle, start, transit and impulsive delta-v. Plan
 * and DvVlf rebuild whenever that key or the full-throttle phases change, while Kept rebuilds only
 * when the transfer changes. Every reader falls back to the entry's own plan when no refined plan
 * exists.
 */
using Brutal.Numerics;
using System;

namespace AdvancedFlightComputer.Features.Transfer;

// The finite-burn plan of the currently selected porkchop transfer: the impulsive transfer burn
// refined to the full-throttle burned delta-v (burn start held at the impulsive one), with the
// extrapolated plan that ignition implies, shown as flown. Cached per selected transfer and per
// full-throttle phase sequence; the impulsive plan remains whenever the refinement is not usable.
internal static class TransferFlownPlan
{
  private static readonly KSA.FiniteBurnPhase[] _phases = new KSA.FiniteBurnPhase[16];
  private static int _phaseCount;
  private static KSA.Vehicle? _source;
  private static KSA.UniverseTime _start;
  private static KSA.UniverseTime _transit;
  private static double3 _instantDvVlf;
  private static double3 _dvVlf;
  private static KSA.FlightPlan? _plan;
  private static bool _built;

  public static KSA.FlightPlan Plan(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry)
  {
    Refresh(source, entry);
    return _plan ?? entry.FlightPlan;
  }

  // The plan to keep flying once the transfer is committed: built from the full-throttle phases
  // unless a plan for this transfer is already cached.
  public static KSA.FlightPlan Kept(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry)
  {
    if (!Holds(source, entry.TransferData))
      Build(source, entry, Core.FiniteBurns.FullThrottlePhases(source));
    return _plan ?? entry.FlightPlan;
  }

  public static double3 DvVlf(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry)
  {
    Refresh(source, entry);
    return _dvVlf;
  }

  // Drops the cached plan so the next Refresh rebuilds it.
  public static void Reset()
  {
    _source = null;
    _plan = null;
    _built = false;
    _phaseCount = 0;
  }

  private static void Refresh(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry)
  {
    var phases = Core.FiniteBurns.FullThrottlePhases(source);
    // The phases are compared against the cached copy, so a change in the full-throttle phases
    // forces a rebuild even for the same transfer.
    if (Holds(source, entry.TransferData) && phases.SequenceEqual(_phases.AsSpan(0, _phaseCount)))
      return;

    Build(source, entry, phases);
  }

  private static bool Holds(KSA.Vehicle source, in KSA.OrbitalTransfers.TransferData data)
  {
    return _built && ReferenceEquals(source, _source) && data.Start == _start && data.Transit == _transit
      && data.TransferDvVlf == _instantDvVlf;
  }

  private static void Build(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry,
    ReadOnlySpan<KSA.FiniteBurnPhase> phases)
  {
    var data = entry.TransferData;
    // The key is stored before any work, so a failed or abandoned build is cached too and is not
    // retried until the key changes.
    _built = true;
    _source = source;
    _start = data.Start;
    _transit = data.Transit;
    _instantDvVlf = data.TransferDvVlf;
    // At most 16 phases are kept for comparison, but the refinement still receives the full span.
    _phaseCount = Math.Min(phases.Length, _phases.Length);
    phases[.._phaseCount].CopyTo(_phases);
    _dvVlf = _instantDvVlf;
    _plan = null;

    var patch = source.FlightPlan.TryFindPatch(_start);
    // With no patch at the start time, the impulsive plan and delta-v stand.
    if (patch == null)
      return;
    try
    {
      var burn = Core.FiniteBurns.Refine(patch.Orbit, _start, _instantDvVlf, phases,
        Core.FiniteBurnGoal.Transfer(data.Arrival));
      _dvVlf = burn.DvVlf;

      var plan = KSA.FlightPlan.CreateUninitialized(source.Hash);
      if (Core.FiniteBurns.TryAddFiniteBurn(plan, patch, _start, _dvVlf, phases, out var drifted) == null)
      {
        _dvVlf = _instantDvVlf;
        return;
      }
      // When the burn reports drift, the trajectory is left as the burn built it; otherwise it is
      // extended past the burn toward the session's target.
      if (!drifted)
      {
        plan.ComputeCompleteTrajectory(out _, plan.Patches.Count + 4, 8, TransferSession.Info?.Target, false);
      }
      foreach (var p in plan.Patches)
      {
        p.HidePatch = false;
        // Patches are unhidden and their cached points regenerated before the plan is published.
        p.Orbit.UpdateCachedPoints(KSA.UpdateTaskUtils.GenerateSpacedPoints(p));
      }
      _plan = plan;
    }
    catch (Exception ex)
    {
      // Any failure reverts to the impulsive delta-v and the entry's plan.
      _dvVlf = _instantDvVlf;
      _plan = null;
      Core.LogHelper.WarnOnce("afc-transfer-flown:" + ex.GetType().Name,
        $"[AFC] The finite burn plan of the selected transfer failed, the impulsive transfer is used: {ex}");
    }
  }
}
