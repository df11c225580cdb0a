/*
 * The guidance settings and state of one vehicle. Every GuidanceSettingSpecs key has a public field
 * of the same name and exact type (double for a number, bool for a switch), because SettingAccess
 * finds them by name; each starts at its spec's default. The other fields are what the settings
 * file and the setting owners read: the body whose defaults are in force, the engine groups, the
 * ascent method, the planned moon and the target the chase follows. One state per vehicle, created
 * on first use and held weakly, so a vehicle that is gone takes its state with it.
 */
using System.Runtime.CompilerServices;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Per-vehicle guidance settings and state.</summary>
internal sealed class VehicleAutopilotState
{
    /// <summary>
    /// Static and shared by all vehicles for the life of the process. ConditionalWeakTable compares
    /// keys by reference, not by Equals, so a new Vehicle object gets its own fresh state even if
    /// it stands for the same craft. An entry lives only while its Vehicle is reachable from
    /// elsewhere; the table does not keep it alive. Snapshot copies the entries with ToArray at
    /// call time, so later additions or collections do not change an array already returned.
    /// </summary>
    private static readonly ConditionalWeakTable<Vehicle, VehicleAutopilotState> _states = new();

    /// <summary>The vehicle's state, if it has one yet.</summary>
    internal static bool TryGet(Vehicle vehicle, out VehicleAutopilotState state)
        => _states.TryGetValue(vehicle, out state!);

    /// <summary>The vehicle's state, created at the defaults on first use.</summary>
    internal static VehicleAutopilotState For(Vehicle vehicle)
        => _states.GetValue(vehicle, static _ => new VehicleAutopilotState());

    /// <summary>Every vehicle that has a state, with it; disposed vehicles may still be listed until collected.</summary>
    internal static IEnumerable<KeyValuePair<Vehicle, VehicleAutopilotState>> Snapshot()
        => _states.ToArray();

    /// <summary>The body whose per-body defaults the settings follow; empty for the built-ins.</summary>
    public string DefaultsBody = "";

    /// <summary>The player's landing engine groups, by the key of the set they belong to.</summary>
    public Dictionary<string, LandingEngineGroups> EngineGroups = new(StringComparer.Ordinal);

    /// <summary>The ascent method picked for this vehicle.</summary>
    public GuidanceWindow.AscentMethod AscentMethod;

    /// <summary>The moon a transfer is planned to after the ascent; empty for none.</summary>
    public string MoonTransferId = "";

    /// <summary>Whether the planned moon transfer ends in a capture.</summary>
    public bool MoonTransferCapture;

    /// <summary>The target the ascent chases; empty for none.</summary>
    public string TargetId = "";

    /// <summary>Whether the chase sets the orbit (from the target, or the plane target's plane).</summary>
    public bool ChaseDriven;

    /// <summary>The plane the ascent aims for when no target is chased; null for none.</summary>
    public AscentPlaneTarget? PlaneTarget;

    /// <summary>Set when parts left the vehicle (a released fairing row), so the stage model is built again.</summary>
    public bool StageModelDirty;

    /// <summary>Hand flying (the PILOT gauge's AFC button): held rotation keys command a rate through the attitude controller.</summary>
    public bool HandFlyAfc;

    /// <summary>The hand-flying share of the expected acceleration about an axis (the 30/50/80 % buttons).</summary>
    public double HandFlyShare = 0.5;

    /// <summary>Whether a guidance loop holds the vehicle's controls; hand flying then leaves the actuators to it.</summary>
    public bool ControlAcquired;

    // The settings, one per GuidanceSettingSpecs key, at their spec's default.
    public double PeKm = GuidanceSettingSpecs.PeKm.Default;
    /// <summary>
    /// Instance field initializers run on every construction. Each state that For creates therefore
    /// reads the spec defaults at that moment, while a state created earlier keeps whatever values
    /// it already holds.
    /// </summary>
    public double ApKm = GuidanceSettingSpecs.ApKm.Default;
    public double IncDeg = GuidanceSettingSpecs.IncDeg.Default;
    public double LanDeg = GuidanceSettingSpecs.LanDeg.Default;
    public double ArgPeDeg = GuidanceSettingSpecs.ArgPeDeg.Default;
    public double ChaseOffsetKm = GuidanceSettingSpecs.ChaseOffsetKm.Default;
    public double MoonTransferPeKm = GuidanceSettingSpecs.MoonTransferPeKm.Default;
    public double GLimitG = GuidanceSettingSpecs.GLimitG.Default;
    public double TurnStartAltKm = GuidanceSettingSpecs.TurnStartAltKm.Default;
    public double TurnRateDegS = GuidanceSettingSpecs.TurnRateDegS.Default;
    public double ForceRollDeg = GuidanceSettingSpecs.ForceRollDeg.Default;
    public double ConvexQMaxKpa = GuidanceSettingSpecs.ConvexQMaxKpa.Default;
    public double FairingAltitudeKm = GuidanceSettingSpecs.FairingAltitudeKm.Default;
    public double FairingQKpa = GuidanceSettingSpecs.FairingQKpa.Default;
    public double ConvexThrottleMinPct = GuidanceSettingSpecs.ConvexThrottleMinPct.Default;
    public double ConvexQAlphaMax = GuidanceSettingSpecs.ConvexQAlphaMax.Default;
    public double ConvexHandoverAltKm = GuidanceSettingSpecs.ConvexHandoverAltKm.Default;
    /// <summary>
    /// A bool field only compiles if the spec's Default converts implicitly to bool. A double field
    /// also compiles against a Default of any numeric type that widens to double, so a successful
    /// build does not confirm that a spec's type matches exactly.
    /// </summary>
    public bool GLimitEnabled = GuidanceSettingSpecs.GLimitEnabled.Default;
    public bool AutoLaunch = GuidanceSettingSpecs.AutoLaunch.Default;
    public bool MatchTargetArgPe = GuidanceSettingSpecs.MatchTargetArgPe.Default;
    public bool ArgPeFixed = GuidanceSettingSpecs.ArgPeFixed.Default;
    public bool OptimiseInsertion = GuidanceSettingSpecs.OptimiseInsertion.Default;
    public bool InsertBeforeApoapsis = GuidanceSettingSpecs.InsertBeforeApoapsis.Default;
    public bool FlyConvexAscent = GuidanceSettingSpecs.FlyConvexAscent.Default;
    public bool ConvexOptimiseTiming = GuidanceSettingSpecs.ConvexOptimiseTiming.Default;
    public bool ShowConvexPlan = GuidanceSettingSpecs.ShowConvexPlan.Default;
    public bool ForceRoll = GuidanceSettingSpecs.ForceRoll.Default;
    public bool AscentOwnAttitude = GuidanceSettingSpecs.AscentOwnAttitude.Default;
    public bool AscentAeroControl = GuidanceSettingSpecs.AscentAeroControl.Default;
    public bool LaunchDescending = GuidanceSettingSpecs.LaunchDescending.Default;
    public bool Engage = GuidanceSettingSpecs.Engage.Default;
    public bool AutoStage = GuidanceSettingSpecs.AutoStage.Default;
    /// <summary>
    /// Each initializer reads its own spec and none reads another field, so the order of these
    /// declarations has no effect on the values. The fields can be regrouped without changing any
    /// default.
    /// </summary>
    public double BoostbackSeparationS = GuidanceSettingSpecs.BoostbackSeparationS.Default;
    public double BoostbackPitchDeg = GuidanceSettingSpecs.BoostbackPitchDeg.Default;
    public double GlideMaxAoaDeg = GuidanceSettingSpecs.GlideMaxAoaDeg.Default;
    public double GlideNominalAoaDeg = GuidanceSettingSpecs.GlideNominalAoaDeg.Default;
    public double BoostbackGlideMissKm = GuidanceSettingSpecs.BoostbackGlideMissKm.Default;
    public double BoosterCorrectionDvMs = GuidanceSettingSpecs.BoosterCorrectionDvMs.Default;
    public double BoostbackLargeMissKm = GuidanceSettingSpecs.BoostbackLargeMissKm.Default;
    public double BoostbackClearanceM = GuidanceSettingSpecs.BoostbackClearanceM.Default;
    public double BoostbackSlewDegS = GuidanceSettingSpecs.BoostbackSlewDegS.Default;
    public double GlideKp = GuidanceSettingSpecs.GlideKp.Default;
    public double GlideKi = GuidanceSettingSpecs.GlideKi.Default;
    public double GlideKd = GuidanceSettingSpecs.GlideKd.Default;
    public double SiteLatDeg = GuidanceSettingSpecs.SiteLatDeg.Default;
    public double SiteLonDeg = GuidanceSettingSpecs.SiteLonDeg.Default;
    public double BrakingAltitudeKm = GuidanceSettingSpecs.BrakingAltitudeKm.Default;
    public double DeorbitArrivalDescentDeg = GuidanceSettingSpecs.DeorbitArrivalDescentDeg.Default;
    public double DescentRate = GuidanceSettingSpecs.DescentRate.Default;
    public double LandingVerticalGateM = GuidanceSettingSpecs.LandingVerticalGateM.Default;
    public double DownrangeFactor = GuidanceSettingSpecs.DownrangeFactor.Default;
    public double AimAltKm = GuidanceSettingSpecs.AimAltKm.Default;
    public double GateUprangeKm = GuidanceSettingSpecs.GateUprangeKm.Default;
    public double GfoldHandoffTgo = GuidanceSettingSpecs.GfoldHandoffTgo.Default;
    public double VehicleHeightM = GuidanceSettingSpecs.VehicleHeightM.Default;
    public double GfoldHoverHandoffAltM = GuidanceSettingSpecs.GfoldHoverHandoffAltM.Default;
    public double LandingAccelLimitG = GuidanceSettingSpecs.LandingAccelLimitG.Default;
    public double LegsDeployBufferS = GuidanceSettingSpecs.LegsDeployBufferS.Default;
    public double LandingPlanFloorMargin = GuidanceSettingSpecs.LandingPlanFloorMargin.Default;
    public bool DeorbitArrivalAngleEnabled = GuidanceSettingSpecs.DeorbitArrivalAngleEnabled.Default;
    public bool LandingGimbalSteers = GuidanceSettingSpecs.LandingGimbalSteers.Default;
    public bool VehicleHeightAuto = GuidanceSettingSpecs.VehicleHeightAuto.Default;
    public bool ParkIdleEngines = GuidanceSettingSpecs.ParkIdleEngines.Default;
    public bool LegsAutoDeploy = GuidanceSettingSpecs.LegsAutoDeploy.Default;
    public double GfoldGlideSlopeDeg = GuidanceSettingSpecs.GfoldGlideSlopeDeg.Default;
    public double GfoldPointingDeg = GuidanceSettingSpecs.GfoldPointingDeg.Default;
    public double GfoldVMaxMs = GuidanceSettingSpecs.GfoldVMaxMs.Default;
    public double GfoldThrottleMin = GuidanceSettingSpecs.GfoldThrottleMin.Default;
    public double GfoldThrottleMax = GuidanceSettingSpecs.GfoldThrottleMax.Default;
    public double GfoldSlewReg = GuidanceSettingSpecs.GfoldSlewReg.Default;
    public double GfoldIntervalS = GuidanceSettingSpecs.GfoldIntervalS.Default;
    public double GfoldNodes = GuidanceSettingSpecs.GfoldNodes.Default;
    public double GfoldKp = GuidanceSettingSpecs.GfoldKp.Default;
    public double GfoldKd = GuidanceSettingSpecs.GfoldKd.Default;
    public double GfoldSmoothTau = GuidanceSettingSpecs.GfoldSmoothTau.Default;
    public double GfoldSolveTimeLimitS = GuidanceSettingSpecs.GfoldSolveTimeLimitS.Default;
    /// <summary>
    /// A renamed field or a changed field type still compiles. Only a failed lookup by the spec
    /// key's name at run time would show the mismatch, so rename or retype a field together with
    /// its spec.
    /// </summary>
    public double SixDofNodes = GuidanceSettingSpecs.SixDofNodes.Default;
    public double SixDofSurfaceShare = GuidanceSettingSpecs.SixDofSurfaceShare.Default;
    public double SixDofTiltDeg = GuidanceSettingSpecs.SixDofTiltDeg.Default;
    public double SixDofThrottleFloor = GuidanceSettingSpecs.SixDofThrottleFloor.Default;
    public double SixDofSigmaSeed = GuidanceSettingSpecs.SixDofSigmaSeed.Default;
    public double SixDofSigmaSamples = GuidanceSettingSpecs.SixDofSigmaSamples.Default;
    public double SixDofGlideSlopeDeg = GuidanceSettingSpecs.SixDofGlideSlopeDeg.Default;
    public double SixDofFunnelNearDeg = GuidanceSettingSpecs.SixDofFunnelNearDeg.Default;
    public double SixDofFunnel300Deg = GuidanceSettingSpecs.SixDofFunnel300Deg.Default;
    public double SixDofFunnel1000Deg = GuidanceSettingSpecs.SixDofFunnel1000Deg.Default;
    public double SixDofSideSpeedPerM = GuidanceSettingSpecs.SixDofSideSpeedPerM.Default;
    public double SixDofLastSecondsSmooth = GuidanceSettingSpecs.SixDofLastSecondsSmooth.Default;
    public double SixDofVzMaxMs = GuidanceSettingSpecs.SixDofVzMaxMs.Default;
    public double SixDofNodeDtTarget = GuidanceSettingSpecs.SixDofNodeDtTarget.Default;
    public double SixDofColdIntervalS = GuidanceSettingSpecs.SixDofColdIntervalS.Default;
    public double SixDofReplanSec = GuidanceSettingSpecs.SixDofReplanSec.Default;
    public double SixDofRateDampShare = GuidanceSettingSpecs.SixDofRateDampShare.Default;
    public double SixDofControlSmooth = GuidanceSettingSpecs.SixDofControlSmooth.Default;
    public double SixDofProximal = GuidanceSettingSpecs.SixDofProximal.Default;
    public double SixDofTrackKp = GuidanceSettingSpecs.SixDofTrackKp.Default;
    public double SixDofTrackKd = GuidanceSettingSpecs.SixDofTrackKd.Default;
    public bool CutSupervisorOn = GuidanceSettingSpecs.CutSupervisorOn.Default;
    public double CutSupervisorSinkMs = GuidanceSettingSpecs.CutSupervisorSinkMs.Default;
    public double CutSupervisorShortfallM = GuidanceSettingSpecs.CutSupervisorShortfallM.Default;
    public double CutSupervisorMaxHeightM = GuidanceSettingSpecs.CutSupervisorMaxHeightM.Default;
    public double CutSupervisorWatchHeightM = GuidanceSettingSpecs.CutSupervisorWatchHeightM.Default;
    public bool SixDofTrack = GuidanceSettingSpecs.SixDofTrack.Default;
    public bool SixDofFloorAuto = GuidanceSettingSpecs.SixDofFloorAuto.Default;
    public bool SixDofGfoldSeed = GuidanceSettingSpecs.SixDofGfoldSeed.Default;
    public bool SixDofFixedTime = GuidanceSettingSpecs.SixDofFixedTime.Default;
    public bool SixDofVzEnabled = GuidanceSettingSpecs.SixDofVzEnabled.Default;
    public bool SixDofNodeGates = GuidanceSettingSpecs.SixDofNodeGates.Default;
    public bool SixDofThreaded = GuidanceSettingSpecs.SixDofThreaded.Default;
    public bool ScvxClarabel = GuidanceSettingSpecs.ScvxClarabel.Default;
    public bool SixDofSpreadCold = GuidanceSettingSpecs.SixDofSpreadCold.Default;
    public bool SixDofBiasEnabled = GuidanceSettingSpecs.SixDofBiasEnabled.Default;
    public double ThreeDofEngageTgoS = GuidanceSettingSpecs.ThreeDofEngageTgoS.Default;
    public double ThreeDofEngageQkPa = GuidanceSettingSpecs.ThreeDofEngageQkPa.Default;
    public double ThreeDofSixDofTimeS = GuidanceSettingSpecs.ThreeDofSixDofTimeS.Default;
    public double ThreeDofSmoothTau = GuidanceSettingSpecs.ThreeDofSmoothTau.Default;
    public double ThreeDofTurnAccelDegS2 = GuidanceSettingSpecs.ThreeDofTurnAccelDegS2.Default;
    public double ThreeDofGlideCeiling = GuidanceSettingSpecs.ThreeDofGlideCeiling.Default;
    public double ThreeDofBurnCeiling = GuidanceSettingSpecs.ThreeDofBurnCeiling.Default;
    public double ThreeDofTrackKp = GuidanceSettingSpecs.ThreeDofTrackKp.Default;
    public double ThreeDofTrackKd = GuidanceSettingSpecs.ThreeDofTrackKd.Default;
    public double ThreeDofTrackTiltDeg = GuidanceSettingSpecs.ThreeDofTrackTiltDeg.Default;
    /// <summary>
    /// These are plain public fields with no setter logic. Any value written to them, whether in
    /// range or not, stays exactly as written until other code reads it.
    /// </summary>
    public double OrbitalEntryQMaxKPa = GuidanceSettingSpecs.OrbitalEntryQMaxKPa.Default;
    public double OrbitalEntryGMax = GuidanceSettingSpecs.OrbitalEntryGMax.Default;
    public double OrbitalEntryHeatMaxKWm2 = GuidanceSettingSpecs.OrbitalEntryHeatMaxKWm2.Default;
    public double OrbitalEntryNoseRadiusM = GuidanceSettingSpecs.OrbitalEntryNoseRadiusM.Default;
    public double OrbitalEntryBankMinDeg = GuidanceSettingSpecs.OrbitalEntryBankMinDeg.Default;
    public double OrbitalEntryBankMaxDeg = GuidanceSettingSpecs.OrbitalEntryBankMaxDeg.Default;
    public double OrbitalEntryOverbankDeg = GuidanceSettingSpecs.OrbitalEntryOverbankDeg.Default;
    public double OrbitalEntryRollRateDegS = GuidanceSettingSpecs.OrbitalEntryRollRateDegS.Default;
    public double OrbitalEntryTrackRollRateDegS = GuidanceSettingSpecs.OrbitalEntryTrackRollRateDegS.Default;
    public double OrbitalEntryHandoverAltKm = GuidanceSettingSpecs.OrbitalEntryHandoverAltKm.Default;
    public double OrbitalEntryHandoverMach = GuidanceSettingSpecs.OrbitalEntryHandoverMach.Default;
    public double OrbitalEntryBellyflopArmMach = GuidanceSettingSpecs.OrbitalEntryBellyflopArmMach.Default;
    public double OrbitalEntryBellyflopAimUprangeM = GuidanceSettingSpecs.OrbitalEntryBellyflopAimUprangeM.Default;
    public double OrbitalEntryRetroAimShortKm = GuidanceSettingSpecs.OrbitalEntryRetroAimShortKm.Default;
    public double OrbitalEntryBellyflopTouchdownS = GuidanceSettingSpecs.OrbitalEntryBellyflopTouchdownS.Default;
    public double OrbitalEntryBellyflopAngleMaxDeg = GuidanceSettingSpecs.OrbitalEntryBellyflopAngleMaxDeg.Default;
    public double OrbitalEntryBellyflopPitchUpDeg = GuidanceSettingSpecs.OrbitalEntryBellyflopPitchUpDeg.Default;
    public double OrbitalEntryBellyflopBankMaxDeg = GuidanceSettingSpecs.OrbitalEntryBellyflopBankMaxDeg.Default;
    public double OrbitalEntryBellyflopResolveS = GuidanceSettingSpecs.OrbitalEntryBellyflopResolveS.Default;
    public double OrbitalEntryStartDragMs2 = GuidanceSettingSpecs.OrbitalEntryStartDragMs2.Default;
    public double OrbitalEntryAoaDeg = GuidanceSettingSpecs.OrbitalEntryAoaDeg.Default;
    public double OrbitalEntryAoaMinDeg = GuidanceSettingSpecs.OrbitalEntryAoaMinDeg.Default;
    public double OrbitalEntryAoaMaxDeg = GuidanceSettingSpecs.OrbitalEntryAoaMaxDeg.Default;
    public double OrbitalEntryBellyAxis = GuidanceSettingSpecs.OrbitalEntryBellyAxis.Default;
    public double OrbitalEntryResolveS = GuidanceSettingSpecs.OrbitalEntryResolveS.Default;
    public bool OrbitalEntryTrimAoa = GuidanceSettingSpecs.OrbitalEntryTrimAoa.Default;
    public bool OrbitalEntryOwnAttitude = GuidanceSettingSpecs.OrbitalEntryOwnAttitude.Default;
    public bool OrbitalEntryUseRcs = GuidanceSettingSpecs.OrbitalEntryUseRcs.Default;
    public double OrbitalEntryRcsDeadbandDeg = GuidanceSettingSpecs.OrbitalEntryRcsDeadbandDeg.Default;
    public double OrbitalEntryTrackOmega = GuidanceSettingSpecs.OrbitalEntryTrackOmega.Default;
    public double OrbitalEntryMeasureSmoothS = GuidanceSettingSpecs.OrbitalEntryMeasureSmoothS.Default;
    public double OrbitalEntryGainDragFloor = GuidanceSettingSpecs.OrbitalEntryGainDragFloor.Default;
    public double OrbitalEntryReversalBandDeg = GuidanceSettingSpecs.OrbitalEntryReversalBandDeg.Default;
    public double OrbitalEntryCorridorWeight = GuidanceSettingSpecs.OrbitalEntryCorridorWeight.Default;
    public double OrbitalEntrySmoothS = GuidanceSettingSpecs.OrbitalEntrySmoothS.Default;
    public bool OrbitalEntryEngageInAir = GuidanceSettingSpecs.OrbitalEntryEngageInAir.Default;
    public double OrbitalEntryAimFraction = GuidanceSettingSpecs.OrbitalEntryAimFraction.Default;
    public double OrbitalEntryAimMaxCrossKm = GuidanceSettingSpecs.OrbitalEntryAimMaxCrossKm.Default;
    public double OrbitalEntryAimHorizonH = GuidanceSettingSpecs.OrbitalEntryAimHorizonH.Default;
    public bool OrbitalEntryAimDeorbit = GuidanceSettingSpecs.OrbitalEntryAimDeorbit.Default;
    public bool LandFlip = GuidanceSettingSpecs.LandFlip.Default;
    public bool EntryFlip = GuidanceSettingSpecs.EntryFlip.Default;
    public bool ThreeDofNewAttitude = GuidanceSettingSpecs.ThreeDofNewAttitude.Default;
    public double ThreeDofRcsDeadbandDeg = GuidanceSettingSpecs.ThreeDofRcsDeadbandDeg.Default;
    public double TermTouchdownRate = GuidanceSettingSpecs.TermTouchdownRate.Default;
    public double TermConstAltM = GuidanceSettingSpecs.TermConstAltM.Default;
    public double TermQuadK = GuidanceSettingSpecs.TermQuadK.Default;
    public double TermMaxDescRate = GuidanceSettingSpecs.TermMaxDescRate.Default;
    public double TermMaxTiltDeg = GuidanceSettingSpecs.TermMaxTiltDeg.Default;
    public double TermNudgeStep = GuidanceSettingSpecs.TermNudgeStep.Default;
    public double TermKpV = GuidanceSettingSpecs.TermKpV.Default;
    public double TermKiV = GuidanceSettingSpecs.TermKiV.Default;
    public double TermKdV = GuidanceSettingSpecs.TermKdV.Default;
    public double TermKpL = GuidanceSettingSpecs.TermKpL.Default;
    public double TermKiL = GuidanceSettingSpecs.TermKiL.Default;
    public double TermKdL = GuidanceSettingSpecs.TermKdL.Default;
    /// <summary>
    /// This is the last setting field. A new spec key needs a field added here with the same name
    /// and a matching type, or the lookup by name finds nothing for it.
    /// </summary>
    public double ThreeDofStandbyQkPa = GuidanceSettingSpecs.ThreeDofStandbyQkPa.Default;
}
