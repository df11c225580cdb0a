using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console
{
    /// <summary>
    /// The corner console's picture for one frame: the subject, what it is doing, its lines and its stop row.
    /// </summary>
    internal sealed class ConsoleFrame
    {
        /// <summary>The vehicle the console reports and acts on.</summary>
        public Vehicle Subject;
        public ModeReadout Mode;
        public bool GuidanceOn;
        /// <summary>The command: what the subject is doing, and the stop that answers for it.</summary>
        public CraftActivity Activity => Mode.Activity;
        public bool Editor;

        /// <summary>On EVA, with no craft to report.</summary>
        public bool Eva;
        public StopSpec Stop = StopSpec.None;

        /// <summary>The main vehicle's stop, kept apart from <see cref="Stop"/> while another vehicle is named.</summary>
        public StopSpec OtherStop = StopSpec.None;
        public string OtherStopCraft = "";
        public readonly List<StatusLine> Lines = new List<StatusLine>();

        /// <summary>
        /// Whether transferring to a new destination is allowed right now.
        /// </summary>
        public bool TransferPasses;

        /// <summary>The craft's flight, as facts: what it is, around what, arriving over what, and whether an engine is lit.</summary>
        public SituationFacts Situation;

        /// <summary>What failed, named once.</summary>
        public string FailureWhat = "";
        public string FailureDetail = "";

        /// <summary>Which failure the strip is on; the answer is kept per occurrence, not per band.</summary>
        public int FailureSerial;

        /// <summary>Whether the failure has been dismissed.</summary>
        public bool FailureAnswered;

        /// <summary>A subject with no mode, no stock auto on a node and nothing to stop.</summary>
        public bool Idle => Subject != null && Mode.ModeName.Length == 0 && !Activity.StockAutoOnNode && Stop.Target == StopTarget.None;

        /// <summary>A craft is running something. Alone, not with <see cref="Idle"/>, which is also true with nothing to say.</summary>
        public bool SubjectBusy => Subject != null && Activity.AnyLive;

        /// <summary>Whether the failure strip stays on glass, as the failure band's rules decide.</summary>
        public bool StripWanted => FailureBand.StripStays(SubjectBusy, FailureWhat.Length > 0, FailureAnswered, in Situation);

        /// <summary>
        /// The strip is still wanted with nothing running and no failure named.
        /// </summary>
        public bool FallAfterFailure => Subject != null && StripWanted && !SubjectBusy && FailureWhat.Length == 0;

        /// <summary>Who flies the craft now, named from its command.</summary>
        public string WhoFlies => FlownBy.Now(Activity);

        /// <summary>Empties the frame for the next build.</summary>
        public void Clear()
        {
            Subject = null;
            Mode = default;
            GuidanceOn = false;
            Editor = false;
            Eva = false;
            Stop = StopSpec.None;
            OtherStop = StopSpec.None;
            OtherStopCraft = "";
            TransferPasses = false;
            Lines.Clear();
            Situation = default;
            FailureWhat = "";
            FailureDetail = "";
            FailureSerial = 0;
            FailureAnswered = false;
        }

        /// <summary>The subject's flight, read once a frame for the footer below.</summary>
        public void ReadSituation()
        {
            var craft = Subject;
            if (craft == null)
            {
                return;
            }

            Situation = ReadFacts(craft);

            // Height and time to impact are only read while the craft is falling.
            if (SituationText.IsFalling(Situation.Where))
            {
                try
                {
                    var fall = Situation;
                    fall = fall with { HeightM = GuidanceWindow.GroundHeightM(craft),
                        ImpactS = GuidanceWindow.ImpactSeconds(craft, GuidanceOn) };
                    Situation = fall;
                }
                catch (System.Exception ex)
                {
                    // Logged once per exception type, so a failure every frame does not flood the log.
                    LogHelper.WarnOnce("afc-fall:" + ex.GetType().Name,
                        "[AFC] Reading the fall failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The facts the failure band is worded from: what failed, the engine, who flies, and the seconds to impact
        /// when off the ground.
        /// </summary>
        public BandFacts FailureFacts() => new BandFacts(FailureWhat, GuidanceWindow.EngineNowOf(Subject), WhoFlies,
            Situation.Where == CraftSituation.Ground ? double.NaN : GuidanceWindow.ImpactSeconds(Subject, GuidanceOn));

        /// <summary>
        /// The craft's flight, as facts: the situation that classes it, what it is around, periapsis and apoapsis in km,
        /// whether an engine burns. A read that fails gives no facts.
        /// </summary>
        public static SituationFacts ReadFacts(Vehicle v)
        {
            try
            {
                var parent = v.Parent;
                var orbit = v.Orbit;
                var atmosphere = parent.GetPhysicalAtmosphere();
                var hasAtmosphere = atmosphere != null && atmosphere.Height > 0.0;
                var radialVelocity = double3.Dot(orbit.StateVectors.VelocityCci, orbit.StateVectors.PositionCci);

                var where = SituationText.Classify(SituationEx.HasAnyContact(v.Situation), orbit.IsBound(),
                    orbit.Periapsis, parent.GetNearSurfaceRadius(), radialVelocity, hasAtmosphere);
                return new SituationFacts(where, ((IObjectId)parent).Id,
                    orbit.PeriapsisAltitude / 1000.0, orbit.ApoapsisAltitude / 1000.0, AnyEngineBurns(v),
                    hasAtmosphere, double.NaN, double.NaN);
            }
            catch (System.Exception ex)
            {
                LogHelper.WarnOnce("afc-situation:" + ex.GetType().Name, "[AFC] Situation check failed: " + ex.Message);
                return default;
            }
        }

        /// <summary>
        /// True only when the engines were read and none burns. A read that did not answer is not a yes.
        /// </summary>
        public static bool EngineKnownOff(Vehicle v)
        {
            try { return v != null && !AnyEngineBurns(v); }
            catch (System.Exception ex)
            {
                LogHelper.WarnOnce("afc-engine-off:" + ex.GetType().Name, "[AFC] Engine check failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The highest core throttle as a percent, or null with no vehicle or when the read fails.
        /// </summary>
        public static double? EnginePercent(Vehicle v)
        {
            try { return v == null ? (double?)null : HighestThrottle(v) * 100.0; }
            catch (System.Exception ex)
            {
                LogHelper.WarnOnce("afc-engine-percent:" + ex.GetType().Name, "[AFC] Engine throttle read failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Whether any engine core of the craft has throttle above zero.
        /// </summary>
        private static bool AnyEngineBurns(Vehicle v) => HighestThrottle(v) > 0.0f;

        /// <summary>The highest throttle among the craft's engine cores, whoever set it.</summary>
        private static float HighestThrottle(Vehicle v)
        {
            if (v.Parts?.States == null ||
                !ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>.TryGetFrom(v.Parts.States, out var states))
            {
                return 0.0f;
            }

            var throttle = 0.0f;
            var engines = v.Parts.Modules.Get<EngineController>();
            for (var m = 0; m < engines.Length; m++)
            {
                foreach (var core in engines[m].Cores)
                {
                    throttle = System.Math.Max(throttle, states.States[core.StatesIdx].Throttle);
                }
            }
            return throttle;
        }

        /// <summary>
        /// Build the stop control for <paramref name="vehicle"/> from its command: what to call its STOP, what it would
        /// out-turn, and what pressing it does. None when it is running nothing.
        /// </summary>
        public static StopSpec StopFor(Vehicle vehicle, in CraftActivity a)
        {
            var target = StopResolver.Resolve(in a);
            if (target == StopTarget.None)
            {
                return StopSpec.None;
            }

            var stop = StopAction(vehicle, target);
            return new StopSpec(target, StopResolver.Label(target, in a),
                StopResolver.OutcomeLine(target, in a), StopResolver.EngineOutcome(target, in a), stop);
        }

        /// <summary>
        /// The cancel for one stop target. Guidance targets go through the guidance window: a stop for the controlled
        /// vehicle, a request for any other. RCS, multi-pass and stock auto each cancel through their own owner.
        /// </summary>
        public static Action StopAction(Vehicle vehicle, StopTarget target) => target switch
        {
            StopTarget.SixDof or StopTarget.Landing or StopTarget.Hover or StopTarget.Boostback
                or StopTarget.Ascent or StopTarget.LaunchArmed or StopTarget.Registered =>
                vehicle != Program.ControlledVehicle
                    ? () => GuidanceWindow.RequestStop(vehicle, target)
                    : () => GuidanceWindow.StopGuidance(vehicle, target),
            StopTarget.Rcs => () => RcsStop.Cancel(vehicle),
            StopTarget.MultiPass => () => MultiPassController.Cancel(vehicle),
            StopTarget.StockAuto => () => BurnModeInput.StopAuto(vehicle),
            _ => null,
        };
    }
}
