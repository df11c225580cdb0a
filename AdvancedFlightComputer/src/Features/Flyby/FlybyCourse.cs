/*
 * Follows one vehicle's moon flyby through a small static state machine: Idle, watching a node
 * (Departure or Correction), and Check. OnDepartureCreated records the vehicle, moon and asked
 * altitude, then watches the departure node. TickVehicle runs once per tick, either watching the
 * node or checking the course. OnBurnCompleted moves the executed node into Check. The check ends
 * the follow-up when the course is good, after two corrections, or when no correction can be
 * planned; otherwise it adds a correction node and watches that. All state is static, so only one
 * vehicle is followed at a time.
 */
using System;
using System.Globalization;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Transfer;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Flyby
{
    /// <summary>
    /// Checks a flyby's course after the departure burn and, off track, puts a correction node in
    /// for the pilot to fly like the departure. After each executed correction the course is
    /// checked again.
    /// </summary>
    internal static class FlybyCourse
    {
        /// <summary>
        /// Invariant culture keeps the decimal point in alert and log numbers the same on every
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Example: a node at 1000 s with a 60 s burn counts as overdue after 2860 s unless it is
        /// armed.
        /// </summary>
        private const double BurnOverdueS = 1800d;
        /// <summary>Ticks without the node in the burn plan that are waited out before reading the
        /// node as gone.</summary>
        private const int NodeArrivalSteps = 3;

        private static Vehicle _vehicle;
        private static Celestial _moon;
        private static double _altitudeM;
        private static Burn _node;
        /// <summary>
        /// The node's time and DeltaVVlf as taken when watching began; each tick compares them with
        /// the live node to catch edits.
        /// </summary>
        private static double _nodeTime;
        private static double3 _nodeDv;
        /// <summary>
        /// Once the node has been listed, a single tick without it counts as vanished.
        /// </summary>
        private static bool _nodeSeen;
        private static int _stepsWithoutNode;
        /// <summary>
        /// _checkAfter and _stepsInCheck together hold Check back by both game time and tick count.
        /// </summary>
        private static double _checkAfter;
        private static int _stepsInCheck;

        internal static FlybyCourseStage Stage { get; private set; }
        internal static string LastResult { get; private set; } = "";
        internal static int Corrections { get; private set; }
        internal static bool Watching => Stage != FlybyCourseStage.Idle;

        internal static bool Follows(Vehicle vehicle) => Watching && ReferenceEquals(vehicle, _vehicle);

        internal static void OnDepartureCreated(Vehicle vehicle, IOrbiter destination, double periapsisRadius, Burn node)
        {
            // Reset comes first, so a new departure always replaces an earlier follow-up, even
            // when this destination is then rejected.
            Reset();
            // Only a Celestial orbiting the same parent as the vehicle is followed; anything else
            // leaves the state Idle.
            if (destination is not Celestial moon || moon.Orbit?.Parent == null
                || vehicle.Orbit?.Parent == null || moon.Orbit.Parent.Id != vehicle.Orbit.Parent.Id)
                return;
            _vehicle = vehicle;
            _moon = moon;
            // Example: a periapsis radius of 1,838,000 m around a body of mean radius 1,738,000 m
            // gives 100,000 m asked.
            _altitudeM = periapsisRadius - ((IParentBody)moon).MeanRadius;
            Watch(node, FlybyCourseStage.Departure);
        }

        /// <summary>Watch a burn (the departure, or a correction of it) until it either executes,
        /// vanishes or the wait becomes hopeless.</summary>
        private static void Watch(Burn node, FlybyCourseStage stage)
        {
            _node = node;
            _nodeTime = node.ImpulseTime.Seconds();
            _nodeDv = node.DeltaVVlf;
            _nodeSeen = false;
            _stepsWithoutNode = 0;
            Stage = stage;
        }

        internal static void OnBurnCompleted(Vehicle vehicle, Burn burn)
        {
            // Only the watched node on the followed vehicle counts, and only while watching;
            // completions during Check or Idle are ignored.
            if (!ReferenceEquals(vehicle, _vehicle) || !ReferenceEquals(burn, _node)
                || Stage != FlybyCourseStage.Departure && Stage != FlybyCourseStage.Correction)
                return;
            Stage = FlybyCourseStage.Check;
            // The course is read no sooner than 30 s of game time after the burn.
            _checkAfter = Universe.GetElapsedSeconds() + 30d;
            _stepsInCheck = 0;
        }

        internal static void TickVehicle(Vehicle vehicle)
        {
            if (!ReferenceEquals(vehicle, _vehicle) || Stage == FlybyCourseStage.Idle) return;
            try
            {
                if (Stage == FlybyCourseStage.Check) CheckCourse(vehicle);
                else WatchBurn(vehicle);
            }
            catch (Exception ex)
            {
                // Keyed by exception type, so repeated failures of one type log once; Reset then
                // stops the follow-up.
                LogHelper.WarnOnce("flyby-course:" + ex.GetType().Name,
                    $"[AFC] Flyby course follow-up failed on '{vehicle.Id}': {ex}");
                Reset();
            }
        }

        private static void WatchBurn(Vehicle vehicle)
        {
            Burn node = _node;
            double now = Universe.GetElapsedSeconds();
            FlightComputer fc = vehicle.FlightComputer;
            bool listed = fc.BurnPlan.TryGetBurn(node);
            // A fresh node may take a few ticks to show up in the burn plan.
            _nodeSeen |= listed;
            if (!listed) _stepsWithoutNode++;
            BurnTarget loaded = fc.Burn;
            // The node counts as ours only when the computer's loaded burn is this node.
            bool ours = loaded != null && StockBurnIdentity.IsLoaded(loaded, node);
            bool armedHere = ours && fc.BurnMode == FlightComputerBurnMode.Burn;
            double duration = ours ? Math.Max(0d, loaded.BurnDuration) : 0d;
            // The watch ends when the node vanishes, is moved or changed, or is long overdue
            // without being burned.
            bool vanished = !listed && (_nodeSeen || _stepsWithoutNode >= NodeArrivalSteps);
            bool retimed = Math.Abs(node.ImpulseTime.Seconds() - _nodeTime) > 0.001
                || (node.DeltaVVlf - _nodeDv).Length() > 0.001;
            // An armed burn is never counted overdue, so a long burn in progress is not abandoned.
            bool overdue = !armedHere && now > _nodeTime + duration + BurnOverdueS;
            // Any of the three drops the whole follow-up, correction count included.
            if (vanished || retimed || overdue) Reset();
        }

        private static void CheckCourse(Vehicle vehicle)
        {
            double now = Universe.GetElapsedSeconds();
            // Both gates must pass: with the pre-increment, the 30th Check tick is the first that
            // can proceed, and only once 30 s have passed.
            if (++_stepsInCheck < 30 || now < _checkAfter) return;
            ControlClaimant holder = VehicleControlOwnership.HolderOf(vehicle);
            // If anything holds control of the craft, the check is skipped and the follow-up ends.
            if (holder != ControlClaimant.None)
            {
                DefaultCategory.Log.Info($"[AFC] FlybyCourse: vehicle='{vehicle.Id}' no course check, because " +
                    $"{VehicleControlOwnership.Describe(holder)} has the craft.");
                Reset();
                return;
            }

            Celestial moon = _moon;
            IParentBody moonBody = moon;
            string moonName = moon.Id.ToUpperInvariant();
            FlightComputer fc = vehicle.FlightComputer;
            // A lone leftover of the executed node is cleared unless the computer is burning it.
            if (fc.BurnPlan.BurnCount == 1 && _node != null && fc.BurnPlan.TryGetBurn(_node)
                && fc.BurnMode != FlightComputerBurnMode.Burn)
                fc.RemoveBurn(_node);
            // Forgotten here, so a later OnBurnCompleted for the old node no longer matches.
            _node = null;
            // Ends quietly if the vehicle no longer orbits the moon's parent or CourseCorrector
            // already has a burn planned.
            if (vehicle.Orbit?.Parent == null || vehicle.Orbit.Parent.Id != moon.Orbit.Parent.Id
                || CourseCorrector.BurnPlanned(vehicle))
            {
                Reset();
                return;
            }

            // NaN means no encounter, and the message reports that instead of an altitude.
            double periapsis = MoonInjectionPlanner.PredictedPeriapsisRadius(vehicle, moonBody);
            string found = double.IsNaN(periapsis)
                ? $"NO ENCOUNTER WITH {moonName}"
                : string.Create(Inv, $"PERIAPSIS AT {moonName} {(periapsis - moonBody.MeanRadius) / 1000d:F0} KM");
            string asked = string.Create(Inv, $"{_altitudeM / 1000d:F0} KM ASKED");
            if (CourseCorrector.OnCourse(periapsis, moonBody, _altitudeM))
            {
                Finish(vehicle, $"FLYBY ON COURSE: {found}, {asked}.", false);
                return;
            }
            // Corrections starts at zero on each Reset, so one follow-up plans at most two
            // corrections.
            if (Corrections >= 2)
            {
                Finish(vehicle, $"FLYBY OFF COURSE AFTER {Corrections} CORRECTIONS: {found}, {asked}.", true);
                return;
            }

            // Off track: plan a correction with the same solver CourseCorrector uses and add it
            // as a node.
            string outcome = CourseCorrector.TryPlan(vehicle, moon, moonBody, _altitudeM, now, out MoonInjectionPlanner.MoonInjection solved);
            Burn node = null;
            // An empty outcome means success; a node is added only after the plan succeeded.
            if (outcome.Length == 0) outcome = CourseCorrector.TryAddNode(vehicle, solved.BurnTime, solved.DvVlf, out node);
            if (outcome.Length > 0 || node == null)
            {
                Finish(vehicle, $"FLYBY OFF COURSE: {found}, {asked}. NO CORRECTION: {outcome}.", true);
                return;
            }

            // Watch leaves Corrections alone, so the count carries through each correct-and-check
            // cycle.
            Corrections++;
            Watch(node, FlybyCourseStage.Correction);
            double periapsisKm = (solved.PredictedPeriapsisRadius - moonBody.MeanRadius) / 1000d;
            LastResult = string.Create(Inv,
                $"{found}, {asked}. CORRECTION {solved.DvVlf.Length():F1} M/S PLANNED.");
            AfcAlerts.Info($"Flyby: {LastResult} Fly it like the departure.", Color.Yellow, 8d, vehicle);
            DefaultCategory.Log.Info(string.Create(Inv, $"[AFC] FlybyCourse: vehicle='{vehicle.Id}' {found}, {asked}; correction " +
                $"{Corrections} at {solved.BurnTime.Seconds():F1} s, delta-v {solved.DvVlf.Length():F2} m/s, " +
                $"predicted periapsis {periapsisKm:F1} km."));
        }

        /// <summary>
        /// The count is read before Reset zeroes it, and LastResult is set after Reset, which
        /// clears it.
        /// </summary>
        private static void Finish(Vehicle vehicle, string result, bool warn)
        {
            int made = Corrections;
            Reset();
            LastResult = result;
            AfcAlerts.Info(result, warn ? Color.Yellow : Color.Cyan, 8d, vehicle);
            DefaultCategory.Log.Info($"[AFC] FlybyCourse: vehicle='{vehicle.Id}' after {made} correction(s): {result}");
        }

        internal static void OnVehicleDisposed(Vehicle vehicle)
        {
            if (ReferenceEquals(vehicle, _vehicle)) Reset();
        }

        /// <summary>
        /// Returns to Idle and clears every field, LastResult and Corrections included; finishing,
        /// failures, disposal and any new departure all pass through here.
        /// </summary>
        internal static void Reset()
        {
            _vehicle = null;
            _moon = null;
            _node = null;
            _altitudeM = 0d;
            _nodeTime = double.NaN;
            _nodeDv = default;
            _nodeSeen = false;
            _stepsWithoutNode = 0;
            _checkAfter = double.NaN;
            _stepsInCheck = 0;
            Stage = FlybyCourseStage.Idle;
            Corrections = 0;
            LastResult = "";
        }
    }
}
