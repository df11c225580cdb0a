/*
 * Decides whether the selected transfer may be committed and, when it may, builds the departure
 * burn and queues it for the vehicle's flight computer. Refusal returns an empty string when every
 * check passes and a short status text otherwise. Create runs those same checks again before doing
 * anything, so the two never disagree. CreateRequestedBurn chooses between the first burn of a
 * multi-pass split, a flyby-targeted burn and the plain transfer burn, with fixed fallbacks
 * between them. It returns null when a requested flyby cannot be honoured. The plain burn's
 * impulse comes from TransferFlownPlan, keyed on the entry that TransferSession has selected.
 */
namespace AdvancedFlightComputer.Features.Transfer
{
    internal static class TransferCommitter
    {
        /// <summary>
        /// Shown when an execution is already registered for the vehicle at burn creation time; the
        /// plain transfer burn is still returned in that case.
        /// </summary>
        private const string ActiveExecAlert =
            "Multi-pass already running for this vehicle. Cancel it from the AFC head before starting a new one.";

        /// <summary>
        /// Checks run in a fixed order and the first failing one wins, so the text names the
        /// earliest blocking condition. For example, a session that is still solving shows SOLVING
        /// even if the orbit has also changed since. An empty string means the transfer may be
        /// committed.
        /// </summary>
        public static string Refusal()
        {
            KSA.Vehicle source = TransferSession.Source;
            if (source is null)
                return "NO CRAFT";
            if (TransferSession.Calculating)
                return "SOLVING";
            if (!TransferSession.Calculated)
                return "SOLVE FIRST";
            if (TransferSession.SelectedEntry is null)
                return "NO TRANSFER SELECTED";
            if (TransferSession.SelectedEntry.TransferData.DepartureInfeasible)
                return "NO DEPARTURE TRAJECTORY FOR THIS TRANSFER";
            if (TransferSession.Refining)
                return "REFINING INTERCEPT";
            // A transfer burn already created in this session blocks a second commit for the same
            // selection.
            if (TransferSession.TransferBurn is not null)
                return "TRANSFER CREATED";
            if (!TransferSession.BasisCurrent())
                return "ORBIT CHANGED. SOLVE AGAIN.";
            if (TransferSession.SelectedEntry.TransferData.Impacts
                || TransferSession.SelectedEntry.TransferData.BadEncounter)
                return "TRANSFER PASSES THROUGH ANOTHER BODY";
            if (MultiPass.MultiPassRegistry.Has(source.Id))
                return "MULTI-PASS ACTIVE";

            // The departure time must fall on one of the vehicle's current patches, and that patch
            // must still match the orbit the solve used; either failure means the solve is stale
            // even though BasisCurrent passed.
            KSA.UniverseTime start = TransferSession.SelectedEntry.TransferData.Start;
            KSA.PatchedConic patch = source.FlightPlan.TryFindPatch(start);
            if (patch is null)
                return "DEPARTURE NOT ON TRAJECTORY";
            if (!TransferSession.DepartureMatchesBasis(patch, start))
                return "DEPARTURE ORBIT CHANGED. SOLVE AGAIN.";

            // Flyby settings supply their own refusal text, which is returned unchanged when it is
            // non-empty.
            string flybyRefusal = Flyby.HohmannFlybyUI.CreateRefusal(source);
            if (flybyRefusal.Length > 0)
                return flybyRefusal;

            // An armed flyby moves the burn to its own time, so that time must also lie on the
            // trajectory. The check is skipped when a split is wanted, because the multi-pass path
            // does its own patch lookup for pass 0.
            if (Flyby.HohmannFlybyUI.TryGetArmed(source, out Flyby.FlybyTargeting.FlybyResult armed)
                && !MultiPass.HohmannMultiPassUI.WantsMultiPass
                && source.FlightPlan.TryFindPatch(armed.BurnTime) is null)
                return "FLYBY DEPARTURE NOT ON TRAJECTORY";

            return "";
        }

        /// <summary>
        /// Refusal is rechecked so that a stale button press does nothing. The burn is queued
        /// through BurnUpdateBuffer with AddBurn set, and the session hears of it only when a burn
        /// exists; a null from CreateRequestedBurn leaves the session unchanged.
        /// </summary>
        public static void Create()
        {
            if (Refusal().Length > 0)
                return;

            KSA.Vehicle source = TransferSession.Source;
            KSA.OrbitalTransfers.PorkChopEntry entry = TransferSession.SelectedEntry;
            KSA.PatchedConic patch = source.FlightPlan.TryFindPatch(entry.TransferData.Start);
            if (patch is null)
                return;

            KSA.OrbitPointCce point = patch.Orbit.GetPointAt(entry.TransferData.Start);
            // The impulse is the finite-burn refined one, which falls back to the impulsive
            // transfer delta-v whenever no finite plan could be built.
            KSA.Burn burn = CreateRequestedBurn(point, entry.TransferData.Start.Seconds(),
                TransferFlownPlan.DvVlf(source, entry), patch, source);
            if (burn is null)
                return;

            // Every burn made here has its gizmo turned off; the flyby and multi-pass builders do
            // the same.
            burn.IsGizmoActive = false;
            KSA.InputEvents.BurnUpdateBuffer.Add(new KSA.InputEvents.BurnUpdateData()
            {
                Burn = burn,
                FlightComputer = source.FlightComputer,
                AddBurn = true
            });

            TransferSession.OnCreated(burn);
        }

        /// <summary>
        /// Tries an armed multi-pass first, then an armed flyby, then the plain burn at time with
        /// deltaVVlf. Whenever the flyby setting is on and no flyby burn results, the method
        /// returns null through RefuseFlyby instead of the plain burn. Every other failure falls
        /// back to the plain burn with an alert.
        /// </summary>
        private static KSA.Burn CreateRequestedBurn(KSA.OrbitPointCce point, double time,
            Brutal.Numerics.double3 deltaVVlf, KSA.PatchedConic patch, KSA.Vehicle vehicle)
        {
            // An execution that is already registered is left running; no second one is started
            // and the plain burn is returned.
            if (MultiPass.MultiPassRegistry.Has(vehicle.Id))
            {
                Core.AfcAlerts.Info(ActiveExecAlert, Brutal.Numerics.Color.Yellow, 5.0, vehicle);
                return KSA.Burn.Create(point, time, deltaVVlf, patch, vehicle);
            }

            try
            {
                if (MultiPass.HohmannMultiPassUI.TryGetArmedState(vehicle,
                    out int armedCount, out MultiPass.HohmannTransferIntent intent, out MultiPass.SplitMode armedMode))
                {
                    // Null means pass 0 could not be planned or placed on a patch; nothing has
                    // been registered in that case, so falling back here is possible.
                    KSA.Burn multiPassBurn = TryStartMultiPass(vehicle, intent, armedCount, armedMode);
                    if (multiPassBurn is not null)
                        return multiPassBurn;

                    // Multi-pass setup refused this vehicle. If a flyby is also requested, fall back to that
                    // single burn rather than silently dropping back to a normal orbit-insertion transfer.
                    if (Flyby.HohmannFlybyUI.TryGetSingleDeparture(vehicle, out Flyby.FlybyTargeting.FlybyResult departureForFlyby))
                    {
                        KSA.Burn flybyBurn = TryCreateFlybyBurn(vehicle, departureForFlyby);
                        if (flybyBurn is not null)
                        {
                            Core.AfcAlerts.Info("Multi-pass setup failed; firing a single flyby burn instead.",
                                Brutal.Numerics.Color.Yellow, 4.0, vehicle);
                            return flybyBurn;
                        }
                    }

                    // The settings ask for a flyby and the flyby cannot be built: stop rather than fire
                    // the transfer the pilot did not ask for.
                    if (Flyby.HohmannFlybyUI.FlybyRequested)
                        return RefuseFlyby(vehicle, "the passes and the single flyby departure could not be set up");

                    Core.AfcAlerts.Info("Multi-pass setup failed, falling back to single burn",
                        Brutal.Numerics.Color.Yellow, 4.0, vehicle);
                    return KSA.Burn.Create(point, time, deltaVVlf, patch, vehicle);
                }

                if (Flyby.HohmannFlybyUI.TryGetArmed(vehicle, out Flyby.FlybyTargeting.FlybyResult flyby))
                {
                    if (MultiPass.HohmannMultiPassUI.WantsMultiPass)
                    {
                        Core.AfcAlerts.Info("Multi-pass could not be armed; firing a single flyby burn instead.",
                            Brutal.Numerics.Color.Yellow, 4.0, vehicle);
                        Brutal.Logging.DefaultCategory.Log.Warning(
                            "[AFC] TransferCommitter: vehicle=" + vehicle.Id
                            + " requested a split but multi-pass was not armed; falling back to a single flyby burn.");
                    }

                    KSA.Burn flybyBurn = TryCreateFlybyBurn(vehicle, flyby);
                    return flybyBurn ?? RefuseFlyby(vehicle, "the departure time is not on the trajectory");
                }

                // The settings ask for a flyby but no flyby could be armed: stop rather than fire the
                // unmodified transfer as if the pilot had chosen it.
                if (Flyby.HohmannFlybyUI.FlybyRequested)
                    return RefuseFlyby(vehicle, "no valid flyby departure");

                // This only raises an alert; the plain burn is still created below.
                if (MultiPass.HohmannMultiPassUI.WantedMultiPassButPreviewFailed())
                {
                    Core.AfcAlerts.Info("Multi-pass preview failed; firing single burn instead.",
                        Brutal.Numerics.Color.Yellow, 4.0, vehicle);
                }

                if (Core.DebugConfig.Flyby)
                {
                    Brutal.Logging.DefaultCategory.Log.Debug(
                        "[AFC] TransferCommitter: single burn for vehicle=" + vehicle.Id + " "
                        + "t=" + time.ToString("F0") + "s dv=" + deltaVVlf.Length().ToString("F1") + "m/s "
                        + "(flybyRequested=" + Flyby.HohmannFlybyUI.FlybyRequested + ").");
                }

                return KSA.Burn.Create(point, time, deltaVVlf, patch, vehicle);
            }
            catch (System.Exception ex)
            {
                // Any exception from the setup paths ends here. When a flyby is requested the
                // result is still a refusal and never the plain burn.
                if (Flyby.HohmannFlybyUI.FlybyRequested)
                {
                    Brutal.Logging.DefaultCategory.Log.Warning(
                        "[AFC] TransferCommitter: " + ex);

                    return RefuseFlyby(vehicle, "the flyby setup failed");
                }

                Brutal.Logging.DefaultCategory.Log.Warning(
                    "[AFC] TransferCommitter: " + ex + "; falling back to the single transfer burn.");
                return KSA.Burn.Create(point, time, deltaVVlf, patch, vehicle);
            }
        }

        /// <summary>
        /// No burn is created when the transfer has been asked to target a flyby but none could be
        /// armed. The settings stay as they are, so the pilot sees why nothing happened.
        /// </summary>
        private static KSA.Burn RefuseFlyby(KSA.Vehicle vehicle, string reason)
        {
            Core.AfcAlerts.Info("No burn created: " + reason
                + ". Change the flyby or turn TARGET FLYBY PERIAPSIS off.",
                Brutal.Numerics.Color.Yellow, 6.0, vehicle);
            Brutal.Logging.DefaultCategory.Log.Warning(
                "[AFC] TransferCommitter: flyby requested for vehicle=" + vehicle.Id
                + ", no burn created: " + reason + ".");
            // Callers return this null directly as their burn, and Create treats it as no burn,
            // leaving the session open.
            return null;
        }

        /// <summary>
        /// Builds the burn at the flyby's own burn time rather than the transfer start, using an
        /// impulse refined by RefineDeparture for that patch. Null is returned only when that time
        /// lies on no patch. When the target is a parent body with a stored flyby request, the new
        /// burn and the requested periapsis are passed to FlybyCourse.OnDepartureCreated.
        /// </summary>
        private static KSA.Burn TryCreateFlybyBurn(KSA.Vehicle vehicle, Flyby.FlybyTargeting.FlybyResult flyby)
        {
            KSA.PatchedConic patch = vehicle.FlightPlan.TryFindPatch(flyby.BurnTime);
            if (patch == null)
            {
                Brutal.Logging.DefaultCategory.Log.Warning(
                    "[AFC] TransferCommitter: no patch at flyby burn time " + flyby.BurnTime.Seconds().ToString("F0") +
                    "s for vehicle=" + vehicle.Id);
                return null;
            }

            KSA.OrbitPointCce point = patch.Orbit.GetPointAt(flyby.BurnTime);
            Brutal.Numerics.double3 dv = Flyby.HohmannFlybyUI.RefineDeparture(vehicle, patch, flyby);
            KSA.Burn burn = KSA.Burn.Create(point, flyby.BurnTime.Seconds(), dv, patch, vehicle);
            burn.IsGizmoActive = false;

            if (TransferSession.Info?.Target is KSA.IParentBody tbBody
                && Flyby.HohmannFlybyUI.TryGetRequest(tbBody, out double requestedPe, out Flyby.FlybySide rs))
            {
                Flyby.FlybyCourse.OnDepartureCreated(vehicle, TransferSession.Info.Target, requestedPe, burn);
            }

            if (Core.DebugConfig.Flyby)
            {
                Brutal.Logging.DefaultCategory.Log.Debug(
                    "[AFC] TransferCommitter: single flyby burn for vehicle=" + vehicle.Id + " "
                    + "t=" + flyby.BurnTime.Seconds().ToString("F0") + "s dv=" + dv.Length().ToString("F1") + "m/s "
                    + "(impulsive " + flyby.DvVlf.Length().ToString("F1") + "m/s) "
                    + "rp=" + flyby.TargetPeRadiusMeters.ToString("F0") + "m b=" + flyby.ImpactParameterMeters.ToString("F0") + "m.");
            }

            return burn;
        }

        /// <summary>
        /// Plans pass 0 of passCount, creates its burn and registers the execution with that burn
        /// as the current one and PassIndex 0. Registration comes only after the burn exists, so
        /// every null return leaves the registry untouched.
        /// </summary>
        private static KSA.Burn TryStartMultiPass(KSA.Vehicle vehicle, MultiPass.HohmannTransferIntent intent,
            int passCount, MultiPass.SplitMode mode)
        {
            MultiPass.MultiPassExecution exec = new MultiPass.MultiPassExecution
            {
                SaveId = Core.SaveLoadObserver.CurrentSaveId,
                VehicleId = vehicle.Id,
                Intent = intent,
                Mode = mode,
                PassCountTotal = passCount,
                PassIndex = 0,
            };

            MultiPass.PassPlanResult planned = intent.RecomputePass(vehicle, 0, passCount, mode);
            if (planned.Pass is not { } pass)
            {
                Brutal.Logging.DefaultCategory.Log.Warning(
                    "[AFC] TransferCommitter: pass 0 plan failed: " + (planned.FailureReason ?? "unknown"));
                return null;
            }

            KSA.PatchedConic patch = vehicle.FlightPlan.TryFindPatch(pass.BurnTime);
            if (patch == null)
            {
                Brutal.Logging.DefaultCategory.Log.Warning(
                    "[AFC] TransferCommitter: no patch at pass 0 time " + pass.BurnTime.Seconds().ToString("F0") + "s");
                return null;
            }

            KSA.OrbitPointCce point = patch.Orbit.GetPointAt(pass.BurnTime);
            KSA.Burn burn = KSA.Burn.Create(point, pass.BurnTime.Seconds(), pass.DvVlf, patch, vehicle);
            burn.IsGizmoActive = false;
            exec.AssignCurrentBurn(burn);
            // From here on, Refusal reports MULTI-PASS ACTIVE for this vehicle and no further
            // execution is started for it.
            MultiPass.MultiPassRegistry.Add(exec);

            if (MultiPass.MultiPassDebug.Enabled)
            {
                Brutal.Logging.DefaultCategory.Log.Debug(
                    "[AFC] TransferCommitter: started " + passCount + "-pass execution "
                    + "for vehicle=" + vehicle.Id + ", pass 0 t=" + pass.BurnTime.Seconds().ToString("F0") + "s "
                    + "dv=" + pass.DvVlf.Length().ToString("F1") + "m/s.");
            }

            return burn;
        }
    }
}
