/*
 * Holds per-vehicle hand-flying state and the pieces around it: the PILOT gauge buttons, the
 * hand-back of held keys, and the rate and attitude math. Harmony patches send clicks on AfcPilot
 * buttons to Press, which edits VehicleAutopilotState. IsLit and the pack-data postfix show that
 * state back on the gauge. Slots, keyed by vehicle, carry the keys hidden from stock, and
 * AfterPrepare ORs them back into the manual inputs once and then clears them. StandDown, Forget
 * and Reset are the three exit paths; they differ in whether the slot survives and whether the
 * attitude controller is released. ApplyPatches injects the gauge enum itself before it patches.
 */
using System.Runtime.CompilerServices;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.ImGuiApi;
using Brutal.Localization;
using Brutal.Logging;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using StarMap.API;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Hand flying: an INTERVENTION path, not a guidance mode. Holding a rate key commands
/// a model rate scaled by the selected share (30/50/80 %, the PILOT gauge buttons) of
/// the expected acceleration about that axis. <br/>
/// The PILOT buttons are injected into the flight computer gauge's enum types. Harmony
/// patches take over stock's toggle, disabled state and packed button data for those
/// buttons only; every other gauge button behaves as before.
/// </summary>
internal static class HandFlying
{
    /// <summary>
    /// Mutable per-vehicle record. StandDown resets its run fields but keeps Target, Raw,
    /// FiltRateCci and the slot itself, while Forget and Reset drop the slot entirely.
    /// </summary>
    private sealed class Slot
    {
        public bool Active;
        public doubleQuat Target;
        public doubleQuat Raw;
        public double3 FiltRateCci;
        public double3 RateModel;
        public ThrusterMapFlags Hidden;
        /// <summary>
        /// NaN makes every comparison with it false until a real time is stored; StandDown and
        /// Reset put it back.
        /// </summary>
        public double LastT = double.NaN;
        public HandFlyingLog? Log;
        /// <summary>
        /// Negative infinity is below every finite time, so the first check against it always
        /// passes; stand-downs restore it.
        /// </summary>
        public double LogAt = double.NegativeInfinity;
        /// <summary>The craft's aero the fins steer on, swept the way it moves through the air; null until the run's first tick.</summary>
        public KsaAeroSweep.Result? Aero;
    }

    /// <summary>Per-vehicle hand-flying state.</summary>
    private static readonly ConditionalWeakTable<Vehicle, Slot> Slots = new();

    internal const double StopS = 3.0;
    internal const double FallbackAccelDegS2 = 1.0;
    internal const double MaxRateDegS = 30.0;
    internal const double MaxLeadDeg = 15.0;
    internal const double SoftLeadDeg = 7.5;
    internal const double CommandOmega = 2.0;
    internal const double FollowS = 1.0;
    internal const double LogEveryS = 0.25;
    /// <summary>The six held keys: roll, pitch and yaw in the control frame.</summary>
    private const ThrusterMapFlags RotationKeys = ThrusterMapFlags.RollLeft
        | ThrusterMapFlags.RollRight | ThrusterMapFlags.PitchUp | ThrusterMapFlags.PitchDown
        | ThrusterMapFlags.YawLeft | ThrusterMapFlags.YawRight;

    /// <summary>
    /// Set only by a successful InjectGaugeEnum, so RemoveGaugeEnum strips the list only after this
    /// class added to it, and ApplyPatches injects only when this is still false.
    /// </summary>
    private static bool _enumInjected;

    /// <summary>
    /// Null when the reflected field was not found; Available and every use of the inputs test this
    /// first.
    /// </summary>
    private static AccessTools.FieldRef<Vehicle, ManualControlInputs?>? Inputs =>
        GameReflection.Vehicle_manualControlInputsRef;

    internal static bool Available => Inputs != null;

    // ---- buttons ---------------------------------------------------------------

    internal static double ShareOf(AfcPilot rate) =>
        rate == AfcPilot.Rate30 ? 0.30 : rate == AfcPilot.Rate80 ? 0.80 : 0.50;

    /// <summary>
    /// Stock turns hand flying off and Afc turns it on. Any other button only picks the share and
    /// leaves on or off alone, so the share can be chosen before hand flying is switched on.
    /// </summary>
    internal static void Press(Vehicle vehicle, AfcPilot button)
    {
        var state = VehicleAutopilotState.For(vehicle);
        switch (button)
        {
            case AfcPilot.Stock:
                // The stand-down runs only if hand flying was on. The attitude controller is
                // released only while state.ControlAcquired is false.
                if (state.HandFlyAfc)
                    StandDown(vehicle, release: !state.ControlAcquired);
                state.HandFlyAfc = false;
                break;
            case AfcPilot.Afc:
                state.HandFlyAfc = true;
                break;
            default:
                state.HandFlyShare = ShareOf(button);
                break;
        }
    }

    /// <summary>
    /// A vehicle with no autopilot state shows Stock and Rate50 lit. Rate buttons compare shares
    /// within 1e-9 because the share is a double; for example, a share of 0.30 lights Rate30 only.
    /// </summary>
    internal static bool IsLit(Vehicle vehicle, AfcPilot button) =>
        !VehicleAutopilotState.TryGet(vehicle, out var state)
            ? button is AfcPilot.Stock or AfcPilot.Rate50
            : button switch
            {
                AfcPilot.Stock => !state.HandFlyAfc,
                AfcPilot.Afc => state.HandFlyAfc,
                _ => Math.Abs(state.HandFlyShare - ShareOf(button)) < 1e-9,
            };

    /// <summary>
    /// True when held keys are not to be handed back to stock: no controlled vehicle is
    /// active, ImGui holds the keyboard, or the simulation speed exceeds
    /// <see cref="MaxRateDegS"/>.
    /// </summary>
    private static bool StockClearsHeldInput()
    {
        if (!Program.IsControlledVehicleActive)
            return true;
        if (ImGui.GetIO().WantCaptureKeyboard)
            return true;
        return Universe.GetSimulationSpeed() > HandFlying.MaxRateDegS;
    }

    // ---- physics sync ----------------------------------------------------------

    /// <summary>
    /// Returns the keys hidden from stock to the vehicle's command flags, unless stock
    /// clears held input, and forgets them.
    /// </summary>
    internal static void AfterPrepare(Vehicle vehicle)
    {
        // Returns early when reflection failed, the vehicle is null, it has no slot, or nothing
        // was hidden.
        if (Inputs == null || vehicle == null
            || !Slots.TryGetValue(vehicle, out var slot) || slot.Hidden == ThrusterMapFlags.None)
            return;
        // ORing the hidden flags back means stock sees the held keys again.
        if (!StockClearsHeldInput())
            Inputs(vehicle).ThrusterCommandFlags |= slot.Hidden;
        // Cleared whether or not the keys were restored, so each hidden set is handed back at most
        // once.
        slot.Hidden = ThrusterMapFlags.None;
    }

    /// <summary>
    /// The per-frame law, run on each vehicle tick. It hands back the keys hidden on the last tick
    /// (stock has prepared its inputs by now), and while AFC hand flying is on and no guidance loop
    /// holds the controls it reads the held rotation keys, hides them from stock, and flies them:
    /// each held axis aims at the full rate <see cref="MaxRateDegS"/> in its sense, reached at the
    /// selected share of the expected acceleration (AdmissibleAim); a released axis comes back to
    /// rest at the same acceleration. The model rate turns the target attitude, whose lead over the
    /// craft is damped past <see cref="SoftLeadDeg"/>, and the attitude controller steers to it.
    /// </summary>
    internal static void Tick(Vehicle vehicle)
    {
        AfterPrepare(vehicle);
        if (Inputs == null || vehicle == null || vehicle.IsDisposed)
            return;
        var state = VehicleAutopilotState.TryGet(vehicle, out var s) ? s : null;
        var live = Slots.TryGetValue(vehicle, out var existing) && existing.Active;
        if (state is not { HandFlyAfc: true } || state.ControlAcquired)
        {
            if (live)
                StandDown(vehicle, release: state is not { ControlAcquired: true });
            return;
        }
        if (!live && !VehicleControlOwnership.Claim(vehicle, ControlClaimant.HandFlying))
            return;

        var slot = Slots.GetValue(vehicle, static _ => new Slot());
        var now = Universe.GetElapsedTime().Seconds();
        var attitude = vehicle.GetAsmb2Cci();
        if (!slot.Active)
        {
            slot.Active = true;
            slot.Target = slot.Raw = attitude;
            slot.FiltRateCci = double3.Zero;
            slot.RateModel = double3.Zero;
            slot.Log = HandFlyingLog.Start(vehicle, state.HandFlyShare);
            slot.Aero = null;
        }
        var dt = double.IsFinite(slot.LastT) && now > slot.LastT ? now - slot.LastT : 0.0;
        slot.LastT = now;

        // The held keys leave stock's inputs until the next tick hands them back.
        var inputs = Inputs(vehicle);
        var keys = (inputs?.ThrusterCommandFlags ?? ThrusterMapFlags.None) & RotationKeys;
        if (inputs != null)
            inputs.ThrusterCommandFlags &= ~keys;
        slot.Hidden |= keys;

        // Keys in stock's control frame (roll, pitch, yaw) onto the model axes: pitch about mx,
        // yaw about my, roll about mz.
        var keyAxes = new double3(KeyAxis(keys, ThrusterMapFlags.RollRight, ThrusterMapFlags.RollLeft),
            KeyAxis(keys, ThrusterMapFlags.PitchUp, ThrusterMapFlags.PitchDown),
            KeyAxis(keys, ThrusterMapFlags.YawRight, ThrusterMapFlags.YawLeft));
        var want = new double3(keyAxes.Y, keyAxes.Z, keyAxes.X);
        var spare = AttitudeController.Last(vehicle).SpareAccelRadS2;
        var scale = new ShareScale { share = state.HandFlyShare, fallback = FallbackAccelDegS2 * Math.PI / 180.0 };
        var accel = new double3(ShareOfAccel(spare.X, ref scale), ShareOfAccel(spare.Y, ref scale), ShareOfAccel(spare.Z, ref scale));
        var cap = MaxRateDegS * Math.PI / 180.0;
        double Step(double wantAxis, double accelAxis, double craft)
        {
            var aim = AdmissibleAim(wantAxis, cap, accelAxis, craft);
            return craft + Math.Clamp(aim - craft, -accelAxis * dt, accelAxis * dt);
        }
        slot.RateModel = new double3(Step(want.X, accel.X, slot.RateModel.X), Step(want.Y, accel.Y, slot.RateModel.Y),
            Step(want.Z, accel.Z, slot.RateModel.Z));

        KsaFrameBridge.BodyAxes(vehicle, out var mx, out var my, out var mz);
        var rateCci = Double3Ex.Transform(slot.RateModel.X * mx + slot.RateModel.Y * my + slot.RateModel.Z * mz, attitude);
        var leadCci = Double3Ex.Transform(RotationVector(attitude, slot.Target), attitude);
        rateCci = DampLeadRate(rateCci, leadCci, SoftLeadDeg, MaxLeadDeg);
        slot.Raw = Turned(slot.Raw, rateCci, dt);
        slot.Target = Turned(slot.Target, rateCci, dt);
        // The flown rate is the craft's, followed over FollowS for the log.
        var flownCci = Double3Ex.Transform(vehicle.BodyRates, attitude);
        slot.FiltRateCci += (flownCci - slot.FiltRateCci) * Math.Min(dt / FollowS, 1.0);

        // In the air the fins steer too, on the craft's aero swept nose or tail first as it moves
        // through the air, again when that way turns over.
        var frame = Double3Ex.Transform(vehicle.VelocityCci, doubleQuat.Inverse(attitude)).X >= 0
            ? BodyAeroFrame.NoseFirst : BodyAeroFrame.TailFirst;
        if (slot.Aero?.Frame != frame)
            slot.Aero = KsaAeroSweep.Sweep(vehicle, frame);
        var report = AttitudeController.Steer(vehicle, slot.Target, rateCci, AttitudeController.Settings.Default with
        {
            BandwidthRadS = CommandOmega,
            UseGimbals = vehicle.Throttle > 0f,
        }, slot.Aero);
        if (slot.Log != null && now - slot.LogAt >= LogEveryS)
        {
            slot.LogAt = now;
            var flown = Double3Ex.Transform(slot.FiltRateCci, doubleQuat.Inverse(attitude));
            slot.Log.Row(now, keyAxes, state.HandFlyShare, accel, slot.RateModel,
                new double3(double3.Dot(flown, mx), double3.Dot(flown, my), double3.Dot(flown, mz)),
                LeadDeg(attitude, slot.Target), report);
        }
    }

    // ---- the command model -----------------------------------------------------

    /// <summary>
    /// Once the lead exceeds <paramref name="softLeadDeg"/>, removes the part of the
    /// desired rate that would grow it further, fully so at <paramref name="maxLeadDeg"/>.
    /// </summary>
    internal static double3 DampLeadRate(double3 desiredRateCci, double3 leadVecCci,
        double softLeadDeg, double maxLeadDeg)
    {
        // Worked example with soft 7.5 and max 15: a lead of 11.25° gives keep = (15 − 11.25) /
        // 7.5 = 0.5. A desired rate of 2 along the lead then becomes 2 − 0.5·2 = 1. At 15° or
        // more, keep is 0 and the whole closing part goes; components across the lead pass
        // unchanged.
        var leadDeg = leadVecCci.Length() * 180.0 / Math.PI;
        // The length test stops the division on the next line from running with a zero-length
        // lead.
        if (leadDeg <= softLeadDeg || leadVecCci.Length() < 1e-12)
            return desiredRateCci;
        var leadDir = leadVecCci / leadVecCci.Length();
        var closing = double3.Dot(desiredRateCci, leadDir);
        // A rate that shrinks the lead or keeps it level is never damped.
        if (closing <= 0.0)
            return desiredRateCci;
        // The floor prevents division by zero when max equals soft; keep then drops straight to 0
        // once past soft.
        var span = Math.Max(maxLeadDeg - softLeadDeg, 1e-6);
        var keep = Math.Clamp((maxLeadDeg - leadDeg) / span, 0.0, 1.0);
        return desiredRateCci - (1.0 - keep) * closing * leadDir;
    }

    /// <summary>
    /// THE stand-down: resets the slot, closes its log, releases the control claim and,
    /// when asked, the actuators.
    /// </summary>
    private static void StandDown(Vehicle vehicle, bool release)
    {
        // The slot is reset but not removed. The hand-flying control claim is released even when
        // no slot exists.
        if (Slots.TryGetValue(vehicle, out var slot))
        {
            slot.Active = false;
            slot.Hidden = ThrusterMapFlags.None;
            slot.RateModel = double3.Zero;
            slot.LastT = double.NaN;
            slot.Log?.Close();
            slot.Log = null;
            slot.LogAt = double.NegativeInfinity;
        }
        VehicleControlOwnership.Release(vehicle, ControlClaimant.HandFlying);
        if (release)
            AttitudeController.Release(vehicle);
    }

    /// <summary>Drops the vehicle's slot outright and releases its control claim.</summary>
    internal static void Forget(Vehicle vehicle)
    {
        if (vehicle == null)
            return;
        // Unlike StandDown, this removes the slot and never releases the attitude controller.
        if (Slots.TryGetValue(vehicle, out var slot))
        {
            slot.Active = false;
            slot.Hidden = ThrusterMapFlags.None;
            slot.Log?.Close();
            slot.Log = null;
            Slots.Remove(vehicle);
        }
        VehicleControlOwnership.Release(vehicle, ControlClaimant.HandFlying);
    }

    /// <summary>Session-restart reset: stands every slot down, releasing the actuators of
    /// active ones, and drops all slots.</summary>
    internal static void Reset()
    {
        foreach (var pair in Slots)
        {
            // Active is read before it is cleared, so the actuator release below applies only to
            // runs that were live.
            var wasActive = pair.Value.Active;
            pair.Value.Active = false;
            pair.Value.Hidden = ThrusterMapFlags.None;
            pair.Value.RateModel = double3.Zero;
            pair.Value.LastT = double.NaN;
            pair.Value.Log?.Close();
            pair.Value.Log = null;
            pair.Value.LogAt = double.NegativeInfinity;
            VehicleControlOwnership.Release(pair.Key, ControlClaimant.HandFlying);
            // Disposed vehicles are skipped. Each release is caught separately, so one failure
            // does not stop the rest of the loop.
            if (wasActive && !pair.Key.IsDisposed)
                try { AttitudeController.Release(pair.Key); }
                catch (Exception exception)
                {
                    LogHelper.WarnOnce($"hand-flying-release:{exception.GetType().Name}",
                        $"[AFC] Hand flying could not release actuators for " +
                        $"'{pair.Key.Id}': {exception}");
                }
        }
        // All slots are dropped only after every claim and log has been closed.
        Slots.Clear();
    }

    /// <summary>The attitude <b>rotated</b> by a body rate over a time span.</summary>
    private static doubleQuat Turned(doubleQuat q, double3 rateCci, double seconds)
    {
        // The angle is |rate|·seconds; for example, 10°/s for 0.5 s turns 5° about the rate's
        // axis. The negated test also returns q unchanged when the angle is NaN.
        var angle = rateCci.Length() * seconds;
        return !(angle > 1e-12) ? q
            : doubleQuat.Concatenate(q, QuaternionEx.CreateFromAxisAngle(rateCci / rateCci.Length(), angle));
    }

    /// <summary>Rotation vector turning <paramref name="from"/> onto <paramref name="to"/>
    /// (radians, <paramref name="from"/> frame): the state error.</summary>
    private static double3 RotationVector(doubleQuat from, doubleQuat to)
    {
        // This is the relative rotation from `from` to `to`. W is clamped so that rounding just
        // past ±1 cannot make Acos return NaN.
        var q = doubleQuat.Concatenate(doubleQuat.Inverse(from), to);
        var w = Math.Clamp(q.W, -1.0, 1.0);
        var v = new double3(q.X, q.Y, q.Z);
        // q and −q are the same rotation, so flipping to w ≥ 0 picks the short arc and keeps the
        // angle at or below 180°. For example, w = cos 15° gives a 30° vector, about 0.524 rad.
        if (w < 0.0)
        {
            w = -w;
            v = -v;
        }
        var s = v.Length();
        return s < 1e-12 ? double3.Zero : v / s * (2.0 * Math.Acos(w));
    }

    /// <summary>
    /// Slew toward <paramref name="to"/> on the short arc, by at most
    /// <paramref name="maxDeg"/>, landing exactly when reached.
    /// </summary>
    private static doubleQuat Toward(doubleQuat from, doubleQuat to, double maxDeg)
    {
        // The same short-arc setup as RotationVector.
        var q = doubleQuat.Concatenate(doubleQuat.Inverse(from), to);
        var w = Math.Clamp(q.W, -1.0, 1.0);
        var v = new double3(q.X, q.Y, q.Z);
        if (w < 0.0)
        {
            w = -w;
            v = -v;
        }
        var arc = 2.0 * Math.Acos(w);
        var s = v.Length();
        // Returns the target itself when the two are already together, which also avoids dividing
        // by a zero axis length.
        if (arc < 1e-9 || s < 1e-12)
            return to;
        // The sweep is capped at the remaining arc, so the step never overshoots. For example,
        // with arc 20° and max 5° the step is 5°; with arc 3° it is 3°.
        var sweep = Math.Min(maxDeg * Math.PI / 180.0, arc);
        return doubleQuat.Concatenate(from, QuaternionEx.CreateFromAxisAngle(v / s, sweep));
    }

    /// <summary>Full angle between two attitudes, degrees.</summary>
    private static double LeadDeg(doubleQuat a, doubleQuat b)
    {
        // The absolute dot covers q and −q. Min keeps Acos in range; for example, dot = cos 5°
        // gives 10°.
        var dot = Math.Abs(a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W);
        return 2.0 * Math.Acos(Math.Min(dot, 1.0)) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Reads the live list rather than _enumInjected, so it also reports an entry that another path
    /// added.
    /// </summary>
    internal static bool GaugeEnumInjected =>
        GameReflection.GaugeButtonFlightComputer_EnumTypes?.GetValue(null)
            is List<EnumTypeOption> list
        && list.Exists(o => o.Type == typeof(AfcPilot));

    internal static bool InjectGaugeEnum()
    {
        // A missing field or a value of another type leaves the buttons unregistered and returns
        // false.
        if (GameReflection.GaugeButtonFlightComputer_EnumTypes?.GetValue(null)
                is not List<EnumTypeOption> list)
        {
            Log.Warning("[AFC] GaugeButtonFlightComputer.EnumTypes is not a List<EnumTypeOption>; the PILOT gauge buttons are not registered.");
            return false;
        }
        // The Exists check keeps repeated calls from adding duplicates.
        if (!list.Exists(o => o.Type == typeof(AfcPilot)))
            list.Add(new EnumTypeOption(typeof(AfcPilot)));
        return _enumInjected = true;
    }

    internal static void RemoveGaugeEnum()
    {
        if (_enumInjected
            && GameReflection.GaugeButtonFlightComputer_EnumTypes?.GetValue(null)
                is List<EnumTypeOption> list)
            list.RemoveAll(o => o.Type == typeof(AfcPilot));
        _enumInjected = false;
    }

    internal static void ApplyPatches(Harmony harmony)
    {
        // The enum is injected first so that the AfcPilot buttons exist once the patches are live.
        if (!_enumInjected)
            InjectGaugeEnum();
        var togglePatch = GameReflection.Vehicle_ToggleEnum;
        var isDisabledPatch = GameReflection.GaugeButtonFlightComputer_IsDisabled;
        var packDataPatch = GameReflection.GaugeButtonFlightComputer_PackData;

        // All four anchors are required; if any one is missing, no patch is applied at all.
        if (togglePatch == null || isDisabledPatch == null || packDataPatch == null
            || GameReflection.GaugeButtonFlightComputer_enumValueRef == null)
        {
            Log.Warning("[AFC] HandFlying gauge anchors were not found; PILOT gauge buttons are disabled while Guidance continues.");
            return;
        }
        // A throw partway through leaves the patches that were already applied in place.
        try
        {
            harmony.Patch(togglePatch,
                prefix: new HarmonyMethod(typeof(TogglePatch), nameof(TogglePatch.Prefix)));
            harmony.Patch(isDisabledPatch,
                postfix: new HarmonyMethod(typeof(ButtonIsDisabledPatch), nameof(ButtonIsDisabledPatch.Postfix)));
            harmony.Patch(packDataPatch,
                postfix: new HarmonyMethod(typeof(ButtonPackDataPatch), nameof(ButtonPackDataPatch.Postfix)));
        }
        catch (Exception exception)
        {
            Log.Warning($"[AFC] Could not patch HandFlying PILOT gauge buttons, so only manual intervention buttons are disabled: {exception}");
        }
    }

    private static bool IsPilotButton(GaugeButtonFlightComputer button, out AfcPilot value)
    {
        value = AfcPilot.Stock;
        return GameReflection.GaugeButtonFlightComputer_enumValueRef?.Invoke(button) is AfcPilot pilot
            && (value = pilot) == pilot || value != AfcPilot.Stock;
    }

    /// <summary>
    /// One key axis: +1 when the plus key is held, -1 for the minus key, 0 for neither or both.
    /// </summary>
    internal static double KeyAxis(ThrusterMapFlags k, ThrusterMapFlags plus, ThrusterMapFlags minus) =>
        (((k & plus) != 0 ? 1.0 : 0.0) - ((k & minus) != 0 ? 1.0 : 0.0));

    /// <summary>
    /// The held share of the EXPECTED acceleration about an axis, with the fallback used
    /// when the expected value is not a usable positive number.
    /// </summary>
    private static double ShareOfAccel(double expectedAccel, ref ShareScale scale) =>
        scale.share * (double.IsFinite(expectedAccel) && expectedAccel > 1e-6 ? expectedAccel : scale.fallback);

    /// <summary>
    /// Share and fallback travel together by ref. For example, share 0.5 with an expected
    /// acceleration of 4 gives 2; an expected value of NaN or ≤ 1e-6 gives 0.5 × fallback.
    /// </summary>
    private struct ShareScale
    {
        public double share;
        public double fallback;
    }

    /// <summary>
    /// The model's admissible aim on one demanded axis: 0 when the demand is dead 0,
    /// otherwise the demanded rate clamped to within one second of acceleration of the
    /// craft's rate.
    /// </summary>
    internal static double AdmissibleAim(double wantAxis, double capAxis, double accelAxis, double craft)
    {
        // Demands below 1e-3 count as dead zero, so an aim of 0 is returned instead of a clamp.
        if (Math.Abs(wantAxis) < 1e-3)
            return 0.0;
        // The 1.0 is one second of acceleration. For example, want 1 × cap 20 = 20, clamped to
        // craft 5 ± accel 3, gives 8.
        return Math.Clamp(wantAxis * capAxis, craft - accelAxis * 1.0,
            craft + accelAxis * 1.0);
    }

    internal static class TogglePatch
    {
        internal static bool Prefix(Vehicle __instance, Enum enumValue)
        {
            // Only AfcPilot values are taken over; every other toggle returns true and stock runs
            // as before.
            if (enumValue is not AfcPilot button)
                return true;
            HandFlying.Press(__instance, button);
            return false;       // handled here; stock's toggle is skipped
        }
    }

    internal static class ButtonIsDisabledPatch
    {
        internal static void Postfix(GaugeButtonFlightComputer __instance, ref bool __result)
        {
            // Only PILOT buttons are overridden. They are disabled with no controlled vehicle, on
            // an EVA kitten, or when the inputs field was not found.
            if (IsPilotButton(__instance, out _))
                __result = Program.ControlledVehicle is null or KittenEva || !Available;
        }
    }

    internal static class ButtonPackDataPatch
    {
        internal static void Postfix(GaugeButtonFlightComputer __instance, ref uint2 __result)
        {
            if (!IsPilotButton(__instance, out var button)
                || Program.ControlledVehicle is not { } vehicle || vehicle is KittenEva)
                return;
            // Only bit 0 of stock's X is kept; bit 8 or 4 is then set by availability, and bit 2
            // is set below when lit. For example, X = 0b1011, available and lit, gives 1|8|2 = 11.
            // Y passes through.
            var packed = __result.X & 0x1u | (uint)(Available ? 8 : 4);
            if (IsLit(vehicle, button))
                packed |= 2u;
            __result = new uint2(packed, __result.Y);
        }
    }
}
