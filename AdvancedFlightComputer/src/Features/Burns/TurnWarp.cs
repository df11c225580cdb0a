/*
 * Runs one automatic time warp at a time, owned by a single craft and burn. OfferedEnd decides
 * whether a warp may start and where it ends. Start launches the warp and records ownership in
 * _owned. Guard, called repeatedly, cancels the warp when the craft, burn, mode or margin changes.
 */
using UniverseTime = KSA.UniverseTime;
using KSA;

namespace AdvancedFlightComputer.Features.Burns;

using AdvancedFlightComputer.Features.Ui;
using AdvancedFlightComputer.Features.Ui.Logic;

// Warps to thirty seconds before the stock alignment start.
internal static class TurnWarp
{
        private static Owned? _owned;

        // The warp is cancelled once the alignment start lies less than this after the warp end.
        private const double TurnMovedSeconds = 15;

        public static bool Running
        {
            get
            {
                var owned = _owned;
                // A warp that something else stopped, or retargeted to another time, drops
                // ownership here, so reading Running has that side effect.
                if (owned != null && Universe.IsAutoWarpActive
                                  && Universe.AutoWarpTime is { } stop && stop == owned.End)
                    return true;
                _owned = null;
                return false;
            }
        }

        public static bool RunningFor(Vehicle craft) => Running && _owned!.Craft == craft;

        public static UniverseTime? OfferedEnd(Vehicle craft)
        {
            // No warp is offered while one runs, when the burn has already started or has no
            // alignment start, or while warp or sim-speed input is still queued.
            if (Running || !BurnModeInput.WarpOffered(craft) ||
                !BurnModeInput.StockAutoOnNode(craft) ||
                craft.FlightComputer.Burn is not { StartedAt: null } target ||
                target.AlignmentStartTime.IsEndOfTime() ||
                InputEvents.AutoWarpBuffer.Count > 0 || InputEvents.SimSpeedBuffer.Count > 0)
                return null;

            var now = Universe.GetElapsedTime();
            if (!BurnTurnRules.WarpWorthIt((target.AlignmentStartTime - now).Seconds()))
                return null;
            // Example: an alignment start 600 s away gives an end 570 s away, if WarpWorthIt
            // accepts 600.
            return target.AlignmentStartTime - new UniverseTime(30);
        }

        public static bool Start(Vehicle craft)
        {
            if (OfferedEnd(craft) is not { } end || craft.FlightComputer.Burn is not { } target)
                return false;

            Universe.AutoWarpTo(end, 0, true);
            // Ownership is recorded only if the game actually started an auto warp to this exact
            // end; otherwise Start reports false.
            _owned = Universe.IsAutoWarpActive
                     && Universe.AutoWarpTime is { } stop && stop == end
                ? new Owned(end, craft, target)
                : null;
            return _owned != null;
        }

        public static void Cancel()
        {
            // The game's warp is stopped only when it is ours; ownership is always dropped.
            if (Running)
                Universe.AutoWarpStop(true);
            _owned = null;
        }

        // Losing the mode, the target, or the margin ends the warp at once.
        public static void Guard()
        {
            if (!Running || _owned is not { } owned)
                return;

            var craft = owned.Craft;
            // The burn is compared by reference, so a replacement burn with equal values still
            // cancels. Example: the end is 30 s before the alignment start, so if that start moves
            // more than 15 s earlier the gap falls below 15.
            if (craft.IsDisposed ||
                !ReferenceEquals(craft.FlightComputer.Burn, owned.Target) ||
                craft.FlightComputer.BurnMode != FlightComputerBurnMode.NextNodeWarp ||
                owned.Target.StartedAt is not null ||
                !((owned.Target.AlignmentStartTime - owned.End).Seconds() >= TurnMovedSeconds))
                Cancel();
        }

        /// <summary>
        /// Clears ownership without stopping any running warp.
        /// </summary>
        public static void Reset() => _owned = null;

        private sealed record Owned(UniverseTime End, Vehicle Craft, BurnTarget Target);
}
