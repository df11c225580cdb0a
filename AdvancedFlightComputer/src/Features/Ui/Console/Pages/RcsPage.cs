/*
 * Draws the RCS console page for the subject craft and returns the CommitSpec for its action bar.
 * The page shows a selectable list of the craft's pending burns and the multi-pass passes still to
 * come, per-burn options (burn with engine or RCS, attitude, thruster mix) and a propellant bar
 * picture. Each frame, Draw fills the shared static _rows list through CollectRows and reads the
 * focused burn once into a Picked snapshot. It then draws the flying or planning layout from that
 * snapshot and empties _rows in a finally block. Options live per burn in the craft's
 * RcsExecution, keyed by burn time and delta-v, and the first edit of a select creates them
 * through RcsExecRegistry. _focus outlives frames until FocusedNode finds it is no longer a node
 * of the craft, a list pick names the next burn, or Reset clears it.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.AutoRemove;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Pictures;
using AdvancedFlightComputer.Features.RcsTranslation;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

internal static partial class RcsPage
{
    /// <summary>
    /// Invariant culture, so the ON BOARD and estimate figures print with a '.' decimal separator
    /// whatever the player's locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps ATTITUDE select indices to strategies: DrawAttitudeRow reads a stored strategy's
    /// position here and writes AttitudeOrder[i] back, so this order and the select's label order
    /// go together.
    /// </summary>
    private static readonly RcsAttitudeStrategy[] AttitudeOrder =
    {
        RcsAttitudeStrategy.Auto, RcsAttitudeStrategy.Hold, RcsAttitudeStrategy.Align
    };

    /// <summary>
    /// Earliest first, by seconds from now, so planned burns and projected passes interleave by
    /// time rather than by source.
    /// </summary>
    private static readonly Comparison<ListRow> ByTime = (a, b) => a.Seconds.CompareTo(b.Seconds);

    /// <summary>
    /// The burn picked in the list when it is not the next burn; null means the page follows the
    /// next burn. Being static, it survives across frames and page switches.
    /// </summary>
    private static KSA.Burn _focus;

    // The craft's pending burns in time order, one per row. Filled per frame.
    private static readonly List<ListRow> _rows = new();
    /// <summary>
    /// Reused per frame to avoid allocation; DrawList clears both before filling them and hands
    /// them to the table as spans.
    /// </summary>
    private static readonly List<TableMark> _marks = new();
    private static readonly List<CellSwatch> _swatches = new();

    /// <summary>
    /// Opening on a burn that later leaves the plan is harmless, because FocusedNode drops a stale
    /// focus on the next draw.
    /// </summary>
    internal static void OpenFor(KSA.Burn burn)
    {
        _focus = burn;
        AfcConsole.Open(ConsolePage.Rcs);
    }

    internal static void Reset()
    {
        _focus = null;
    }

    /// <summary>
    /// The finally keeps rows from leaking into the next frame or into PlannedEngineCharges, even
    /// when drawing throws.
    /// </summary>
    public static CommitSpec Draw(in PageContext ctx)
    {
        try { return DrawPage(in ctx); }
        finally { _rows.Clear(); }
    }

    /// <summary>
    /// Order: fault banner, row collection, then one of the empty page, the no-node list, the
    /// flying layout or the planning layout. Each non-empty path returns a commit built from the
    /// same frame's rows.
    /// </summary>
    private static CommitSpec DrawPage(in PageContext ctx)
    {
        KSA.Vehicle vehicle = ctx.Subject;
        RcsExecution exec = null;
        // exec stays null when the RCS hooks did not load, so everything below treats the craft as
        // having no RCS execution.
        if (SharedVehicleHooks.RcsEnabled) RcsExecRegistry.TryGet(vehicle.Id, out exec);

        // The property pattern also rejects a null exec, so the banner needs no separate null
        // check.
        if (exec is { Faulted: true })
        {
            ConsoleUi.DangerWrapped(exec.CleanupPending
                ? "RCS STOPPED. CLEANUP FAILED."
                : "RCS STOPPED: INTERNAL ERROR. SEE LOG.");
            // RETRY CLEANUP is offered only when cleanup itself failed; an internal error without
            // pending cleanup shows text only.
            if (exec.CleanupPending && ConsoleWidgets.DangerButton("RETRY CLEANUP", "AfcRcsRetry"))
                RcsStop.RetryCleanup(exec);
        }

        // next is the craft's next node and node is the one being edited; they differ when the
        // list focused a later burn.
        KSA.Burn next = BurnModeInput.NextNode(vehicle);
        KSA.Burn node = FocusedNode(vehicle, next);
        MultiPassExecution passes = null;
        if (SharedVehicleHooks.MultiPassEnabled) MultiPassRegistry.TryGet(vehicle.Id, out passes);

        CollectRows(vehicle, next, exec, passes);
        ConsoleUi.NoteShape("AfcRcsList", _rows.Count);
        // Returns before stage and fuel reads, so a craft with no burns and no passes skips that
        // work.
        if (_rows.Count == 0) return DrawEmpty(in ctx);

        // pays is parallel to _rows, one entry per row in time order, and is built before
        // ReadRcsFuel fills each RcsKg.
        StageFuel[] stages = BurnBars.StagesOf(vehicle);
        BurnPay[] pays = PayRows(stages);
        ReadRcsFuel(vehicle, exec);
        // Rows without a node can happen when only projected passes remain (their Burn is null).
        // The list then shows without setup, and the commit flies the pass if a loop runs.
        if (node == null)
        {
            DrawList(vehicle, next, null, stages, pays, false);
            ctx.ToInputs();
            DrawAutoRemove();
            return passes == null ? CommitSpec.None : PageKit.FlyPass(vehicle, passes);
        }

        // isNext is true only when the focused burn is the craft's next node; it gates the
        // stock-auto lock, the estimate basis and whether the commit can fly now.
        Picked picked = ReadPicked(vehicle, node, ReferenceEquals(node, next), exec);
        bool picture = BurnList.RcsPictureShows(picked.Active, picked.Resolved == RcsExecutionMode.Rcs,
            picked.CanTranslate);
        ConsoleUi.NoteShape("AfcRcsRows", picked.RcsNow ? 1 : 0);
        if (ctx.Flying)
        {
            DrawFlying(in ctx, in picked, next, stages, pays, picture);
            return BuildCommit(in picked, FuelFact(stages, pays, next), passes, ctx.Frame.Activity);
        }

        DrawList(vehicle, next, node, stages, pays, false);
        // The ON BOARD readout is skipped only when RCS takes the focused burn and that burn is
        // the list's only row.
        if (!picked.RcsNow || _rows.Count > 1) DrawOnBoard(stages);

        // With panes, the picture sits above the setup. Otherwise DrawSetup draws it inline after
        // BURN WITH, so it is drawn once either way.
        bool withPict = picture && AfcConsole.HasPanes;
        if (withPict) DrawPicture(in picked);

        ctx.ToInputs();
        DrawSetup(in picked, picture && !withPict);
        DrawAutoRemove();

        ConsoleUi.Gap();
        DrawHowItFlies(in ctx, in picked);
        return BuildCommit(in picked, FuelFact(stages, pays, next), passes, ctx.Frame.Activity);
    }

    /// <summary>
    /// Status-only commit whose secondary action moves to the page that BurnList.EmptyNext picks
    /// for the craft's situation. cue is resolved before the lambda so the closure captures a
    /// string.
    /// </summary>
    private static CommitSpec DrawEmpty(in PageContext ctx)
    {
        ConsoleUi.Muted("NO BURN PLANNED");
        ctx.ToInputs();
        DrawAutoRemove();
        ConsolePage next = BurnList.EmptyNext(ctx.Frame.Situation.Where);
        string cue = ConsolePages.CueTarget(next, "");
        return CommitSpec.StatusOnly("", false, "-") with
        {
            Secondary = new CommitAction(PageText.NextLabel(next), "", ConsolePages.HoverCard(next),
                () => AfcConsole.Navigate(cue), false, true, false),
        };
    }

    private static void DrawFlying(in PageContext ctx, in Picked picked, KSA.Burn next, StageFuel[] stages,
        BurnPay[] pays, bool rcsPicture)
    {
        if (rcsPicture) DrawPicture(in picked);
        else OrbitPage.DrawBurnSketch(in ctx, picked.Vehicle, picked.Node);
        // The full list shows only when ListShowsWhileFlying allows this row count. Otherwise one
        // fuel line, drawn for an engine burn, covers the earliest row.
        if (BurnList.ListShowsWhileFlying(_rows.Count))
        {
            DrawList(picked.Vehicle, next, picked.Node, stages, pays, true);
            DrawOnBoard(stages);
        }
        else if (!picked.RcsNow && stages.Length != 0)
        {
            // pays[0] belongs to the earliest row, because _rows is sorted by time before PayRows
            // runs.
            BurnPay pay = pays[0];
            string shortage = FuelFact(stages, pays, next);
            ConsoleUi.NoteShape("AfcRcsFuelShort", shortage.Length > 0 ? 1 : 0);
            // A shortfall warning wins. The payer line shows only when the row is short by at most
            // 0.5 m/s.
            if (shortage.Length > 0) ConsoleUi.Warning(shortage);
            else if (pay.ShortMs <= 0.5)
            {
                // When no hues are found, the tank colour passed on is null, so the sentence is
                // drawn uncoloured.
                bool hued = BurnBars.PayerHues(picked.Vehicle, stages, in pay, out Rgb8 fuelTank,
                    out Rgb8? fuelThrust);
                ConsoleUi.StageSentence(PageText.BurnFuelLine(pay.FirstStage >= 0
                        ? BurnBudget.Payer(stages, in pay) : "", pay.PropellantKg, pay.ShortMs),
                    ConsoleStyle.TextMuted,
                    hued ? fuelTank : null,
                    fuelThrust);
            }
        }

        ConsoleUi.Gap();
        // A closed fold, or a false ToPlanForm, ends the flying layout here, so setup, IN USE and
        // delete draw only inside the open plan form.
        if (!ConsoleUi.Fold(FlightView.PlanLabel(PlanWords(in picked)), "FlightPlan", false,
                "Page setup. The line inside states what applies now.")) return;
        if (!ctx.ToPlanForm()) return;
        ctx.PlanHead();

        DrawSetup(in picked, false);
        // Shows what the running execution resolved, not what was asked: ALIGN with its axis, else
        // HOLD, plus the allocator.
        if (picked.Active && picked.Exec != null)
        {
            ConsoleUi.Readout("IN USE",
                (picked.Exec.ResolvedStrategy == RcsAttitudeStrategy.Align
                    ? "ALIGN " + RcsExecutor.AxisName(picked.Exec.ResolvedAxis)
                    : "HOLD") + ", " + RcsGaugePanel.ResolvedAllocator(picked.Exec));
        }

        DrawAutoRemove();
        ConsoleUi.Gap();
        DrawHowItFlies(in ctx, in picked);
        // Delete is offered only while the burn is not being flown, since an active burn's options
        // are frozen.
        if (!picked.Active)
        {
            (Vehicle vehicle, KSA.Burn node) = (picked.Vehicle, picked.Node);
            CraftActivity activity = ctx.Frame.Activity;
            (string label, string tip, string note) = PageKit.DeleteOf(vehicle, node, in activity);
            if (ConsoleUi.ButtonRight(label, "AfcRcsDelete"))
                BurnModeInput.DeleteNode(vehicle, node);
            if (ImGui.IsItemHovered()) ConsoleUi.Tooltip(tip);
            ConsoleUi.NoteShape("AfcRcsDeleteLine", note.Length > 0 ? 1 : 0);
            if (note.Length > 0) ConsoleUi.Muted(note);
        }
    }

    // The goal the running passes are working toward, a plan fact like any page's goal,
    // or the burn's own maneuver when no loop is running. Empty when neither applies.
    private static string PlanWords(in Picked p)
    {
        (string goal, int count) = OrbitPage.RunningGoal(p.Vehicle);
        // A running multi-pass goal takes precedence over the burn's own before/after orbit.
        if (goal.Length > 0) return PageText.PassesPlan(goal, count);
        KSA.Orbit before = p.Vehicle.Orbit;
        KSA.Orbit after = OrbitToolsPanel.OrbitAfter(p.Node);
        // Without a current orbit or a predicted post-burn orbit there is no goal to state.
        if (before == null || after == null) return "";
        // Altitudes are divided by 1000 to give km. Eccentricity below 1 tells BurnGoal the result
        // is a closed orbit.
        return PageText.BurnGoal(before.PeriapsisAltitude / 1000, before.ApoapsisAltitude / 1000,
            after.PeriapsisAltitude / 1000, after.ApoapsisAltitude / 1000, after.Eccentricity < 1);
    }

    // --- Data -------------------------------------------------------------

    private readonly record struct ListRow(
        KSA.Burn Burn,
        // The 1-based pass the row belongs to while the multi-pass loop runs; 0 when the
        // loop is off or the row is not one of its burns.
        int Pass,
        double Seconds,
        double DvMs,
        bool Flies,
        bool Rcs,
        // The propellant a row's options ask for, per their attitude; NaN where RCS does
        // not take it.
        double RcsKg,
        double ChargeMs);

    /// <summary>
    /// Read once per frame so the drawing and the commit judge the same state; Est is only
    /// meaningful when Estimates is true.
    /// </summary>
    private readonly record struct Picked(
        KSA.Vehicle Vehicle,
        KSA.Burn Node,
        bool IsNext,
        RcsExecution Exec,
        // The options keyed to this burn, or null when none were written. Editing the
        // selects below is what creates one.
        RcsBurnOptions Options,
        // This burn is the one RCS is executing now: its options are frozen.
        bool Active,
        // What the burn asks for and what it resolves to.
        RcsExecutionMode Mode,
        RcsExecutionMode Resolved,
        // Falsy when RCS adapter hooks are unavailable, even with thrusters present.
        bool HasThrusters,
        bool CanTranslate,
        RcsEstimates Est,
        bool Estimates,
        double Available,
        double Need)
    {
        // Whether RCS takes this burn for itself: asked, or resolved on its own.
        public bool RcsNow => BurnList.RcsTakes(Active, Mode == RcsExecutionMode.Rcs,
            Resolved == RcsExecutionMode.Rcs, CanTranslate);
    }

    /// <summary>
    /// Options are found by the node's time and delta-v magnitude; active further requires them to
    /// match the execution's active burn. Estimates are skipped for an active burn and without
    /// hooks or thrusters.
    /// </summary>
    private static Picked ReadPicked(Vehicle vehicle, KSA.Burn node, bool isNext, RcsExecution exec)
    {
        double time = node.Time.Seconds();
        double dvMs = node.DeltaVVlf.Length();
        RcsBurnOptions options = exec?.FindOptions(time, dvMs);
        bool active = exec != null && exec.IsActive && options != null
                      && options.Matches(exec.ActiveBurnTimeSec.Value, exec.ActiveBurnDvMs.Value);
        bool adapter = SharedVehicleHooks.RcsEnabled;
        // Thrusters count only when the hooks loaded, matching the HasThrusters note in Picked.
        bool hasThrusters = adapter && vehicle.Parts.Modules.Get<ThrusterController>().Length > 0;
        bool canTranslate = BurnModeInput.CanTranslate(vehicle);

        RcsEstimates est = default;
        bool estOk = adapter && hasThrusters && !active &&
                     RcsBurnPreview.TryGetEstimates(node, vehicle, vehicle.FlightComputer, exec,
                         out est, out _);
        // Without hooks, Resolved is forced to Engine. Need uses the stored attitude, or Auto when
        // no options exist, and stays 0 without estimates.
        return new Picked(vehicle, node, isNext, exec, options, active,
            options?.Mode ?? RcsExecutionMode.Default,
            adapter ? RcsExecutor.ResolveMode(vehicle, options) : RcsExecutionMode.Engine,
            hasThrusters, canTranslate, est, estOk,
            hasThrusters ? RcsExecutor.AvailablePropellantCached(vehicle) : 0,
            estOk ? est.RequiredPropellantKg(options?.Attitude ?? RcsAttitudeStrategy.Auto) : 0);
    }

    // A focused planned burn, kept only while it is still a node of this craft; else the
    // next burn.
    private static KSA.Burn FocusedNode(Vehicle vehicle, KSA.Burn next)
    {
        // The focus is dropped when it belongs to another craft, is a departure child burn, or the
        // burn plan no longer indexes it, so a deleted or flown burn falls back to next.
        if (_focus == null) return next;
        if (!ReferenceEquals(_focus.Vehicle, vehicle) || _focus.ParentDepartureBurn
            || vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(_focus) < 0)
        {
            _focus = null;
            return next;
        }

        return _focus;
    }

    private static void CollectRows(Vehicle vehicle, KSA.Burn next, RcsExecution exec, MultiPassExecution passes)
    {
        // Cleared here too because PlannedEngineCharges fills the same list outside drawing.
        _rows.Clear();
        FlightComputer fc = vehicle.FlightComputer;
        BurnPlan plan = fc.BurnPlan;
        double now = KSA.Universe.GetElapsedSeconds();

        bool flies = BurnModeInput.BurnFlies(vehicle);
        bool canTranslate = BurnModeInput.CanTranslate(vehicle);
        for (int i = 0; i < plan.BurnCount; i++)
        {
            // Departure child burns are excluded, like in FocusedNode, so they never get a row or
            // focus.
            if (!plan.TryGetBurn(i, out KSA.Burn burn) || burn == null || burn.ParentDepartureBurn)
                continue;
            double time = burn.Time.Seconds();
            double dvMs = burn.DeltaVVlf.Length();
            RcsBurnOptions options = exec?.FindOptions(time, dvMs);
            bool active = exec is { IsActive: true } && options != null
                          && options.Matches(exec.ActiveBurnTimeSec.Value, exec.ActiveBurnDvMs.Value);

            bool rcsTakes = BurnList.RcsTakes(active,
                options?.Mode == RcsExecutionMode.Rcs,
                RcsExecutor.ResolveMode(vehicle, options) == RcsExecutionMode.Rcs,
                canTranslate);
            // Only the next node can be marked flying, and only when the craft's burn is flying at
            // all.
            bool rowFlies = flies && ReferenceEquals(burn, next);
            double remaining = dvMs;

            // When the stock burn target is loaded for this burn, the charge uses its remaining
            // delta-v instead of the planned total, so a burn under way charges only what is left.
            BurnTarget target = fc.Burn;
            if (target != null && StockBurnIdentity.IsLoaded(target, burn))
                remaining = target.DeltaVToGoCci.Length();
            double charge = BurnList.Charge(time - now, rowFlies, dvMs, remaining);
            // PassIndex is 0-based, hence +1; rows outside the loop's current burn get 0.
            int pass = passes != null && ReferenceEquals(burn, passes.CurrentBurn) ? passes.PassIndex + 1 : 0;
            // RcsKg starts NaN; ReadRcsFuel fills it later for RCS rows with a node.
            _rows.Add(new ListRow(burn, pass, time - now, dvMs, rowFlies, rcsTakes, double.NaN, charge));
        }

        // The passes the running loop will add. They have no options yet.
        if (passes != null)
        {
            PassPreview[] running = MultiPassUI.RunningPasses(vehicle, passes);
            // Projected passes have no options, so whether RCS takes them follows the craft-level
            // resolution.
            bool engineOff = BurnModeInput.ResolvesToRcs(vehicle);
            // The first preview is skipped when the loop's current burn exists, because that pass
            // is already a planned row. Example: PassIndex 2 makes the current burn pass 3, and
            // running[1] becomes pass 4.
            for (int i = passes.CurrentBurn != null ? 1 : 0; i < running.Length; i++)
            {
                double dvMs = running[i].DvVlf.Length();
                // A null Burn marks a projected row. It is never flying and its charge is its full
                // delta-v.
                _rows.Add(new ListRow(null, passes.PassIndex + 1 + i,
                    running[i].BurnTime.Seconds() - now, dvMs, false, engineOff, double.NaN, dvMs));
            }
        }

        _rows.Sort(ByTime);
    }

    // The engine charge of every pending maneuver in time order; zero for rows RCS takes.
    public static double[] PlannedEngineCharges(Vehicle vehicle)
    {
        RcsExecution exec = null;
        if (SharedVehicleHooks.RcsEnabled) RcsExecRegistry.TryGet(vehicle.Id, out exec);
        MultiPassExecution passes = null;
        if (SharedVehicleHooks.MultiPassEnabled) MultiPassRegistry.TryGet(vehicle.Id, out passes);
        CollectRows(vehicle, BurnModeInput.NextNode(vehicle), exec, passes);
        var charges = new double[_rows.Count];
        for (int i = 0; i < charges.Length; i++)
            charges[i] = _rows[i].Rcs ? 0 : _rows[i].ChargeMs;
        _rows.Clear();
        return charges;
    }

    // What each row draws from the stages; rows RCS takes draw nothing.
    private static BurnPay[] PayRows(StageFuel[] stages)
    {
        // RCS rows charge zero, so BurnBudget.Pay spreads stage fuel only over engine rows in time
        // order.
        var charges = new double[_rows.Count];
        for (int i = 0; i < charges.Length; i++)
            charges[i] = _rows[i].Rcs ? 0 : _rows[i].ChargeMs;
        return BurnBudget.Pay(stages, charges);
    }

    // One simulation per RCS row, so only when some burn is set to RCS.
    private static void ReadRcsFuel(Vehicle vehicle, RcsExecution exec)
    {
        // Projected rows have no node to simulate and are skipped. A failed estimate leaves RcsKg
        // as NaN for BurnList.RcsFuel to show.
        for (int i = 0; i < _rows.Count; i++)
        {
            ListRow row = _rows[i];
            if (!row.Rcs || row.Burn == null) continue;
            RcsAttitudeStrategy strategy = exec?.FindOptions(row.Burn.Time.Seconds(), row.DvMs)?.Attitude
                                           ?? RcsAttitudeStrategy.Auto;
            if (!RcsBurnPreview.TryGetEstimates(row.Burn, vehicle, vehicle.FlightComputer, exec,
                    out RcsEstimates est, out _)) continue;
            // ListRow is a readonly record struct, so the updated copy must be written back into
            // the list.
            _rows[i] = row with { RcsKg = est.RequiredPropellantKg(strategy) };
        }
    }

    // The STATUS fact: the speed the next burn lacks when the stages fall short, else empty.
    private static string FuelFact(StageFuel[] stages, BurnPay[] pays, KSA.Burn next)
    {
        // ahead sums the engine charges of every row up to and including next. Example: engine
        // 300, RCS, then next as engine 500 gives 800 m/s compared against on-board.
        double ahead = 0;
        for (int i = 0; i < _rows.Count && i < pays.Length; i++)
        {
            if (!_rows[i].Rcs) ahead += _rows[i].ChargeMs;
            if (!ReferenceEquals(_rows[i].Burn, next)) continue;
            // Empty when next goes to RCS or lacks no more than 0.5 m/s; the negated comparison
            // also treats a NaN shortfall as not short.
            return _rows[i].Rcs || !(pays[i].ShortMs > 0.5)
                ? ""
                : PageText.FuelShort(ahead, BurnBudget.OnBoard(stages));
        }

        // Empty too when next is not among the rows.
        return "";
    }

    // --- Drawing ----------------------------------------------------------

    // The flight plan as the choice: one selectable row per pending burn and per pass to
    // come, and the row picks the burn BURN WITH edits. With openPlan a pick opens the
    // plan fold.
    private static void DrawList(Vehicle vehicle, KSA.Burn next, KSA.Burn node, StageFuel[] stages,
        BurnPay[] pays, bool openPlan)
    {
        var cells = new string[_rows.Count][];
        var cards = new string[_rows.Count];
        int selected = -1;
        for (int i = 0; i < cells.Length; i++)
        {
            // selected stays -1 when the edited node has no row; projected rows are never
            // selected.
            if (_rows[i].Burn != null && ReferenceEquals(_rows[i].Burn, node)) selected = i;
        }

        _marks.Clear();
        _swatches.Clear();
        for (int i = 0; i < cells.Length; i++)
        {
            ListRow row = _rows[i];
            string fuel = row.Rcs ? BurnList.RcsFuel(row.RcsKg) : BurnList.EngineFuel(stages, in pays[i]);
            cells[i] = BurnList.Row(i, row.Pass, row.Seconds, row.Flies, row.DvMs, row.Rcs, fuel);
            // Only projected rows get a hover card, explaining why they have no options.
            cards[i] = row.Burn == null
                ? "AFC adds this pass when the previous pass ends. It has no options yet."
                : "";
            // Short marks only for engine rows with stages and more than 0.5 m/s missing.
            BurnList.MarksOf(i, i == selected, row.Rcs, !row.Rcs && stages.Length != 0 && pays[i].ShortMs > 0.5, _marks);

            // A fuel swatch needs an engine row the stages fully pay and a payer colour from
            // PayerHues.
            if (!row.Rcs && pays[i].ShortMs <= 0.5
                && BurnBars.PayerHues(vehicle, stages, in pays[i], out Rgb8 tank, out Rgb8? thrust))
                _swatches.Add(new CellSwatch(i, BurnList.FuelSwatchColumn, tank, thrust));
        }

        int clicked = ConsoleUi.ChoiceTable("AfcRcsBurns", BurnList.Heads, cells, selected, cards,
            tip: "Burns of the stock flight plan and the passes to come. A row selects the burn that BURN WITH "
            + "sets, and options are kept per burn.", marks: CollectionsMarshal.AsSpan(_marks),
            swatches: CollectionsMarshal.AsSpan(_swatches));
        // Clicks on projected rows do nothing, since there is no burn to edit.
        if (clicked < 0 || _rows[clicked].Burn is not { } chosen) return;

        // Picking next clears the focus, so the page keeps following whichever burn is next as the
        // plan changes.
        _focus = ReferenceEquals(chosen, next) ? null : chosen;
        if (openPlan) ConsoleUi.OpenFold("FlightPlan");
    }

    // The speed the stages hold, beside the burn list. Skipped with no stages.
    private static void DrawOnBoard(StageFuel[] stages)
    {
        if (stages.Length == 0) return;
        // The tilde marks the stage total as rounded to whole m/s.
        ConsoleUi.Readout("ON BOARD", "~" + BurnBudget.OnBoard(stages).ToString("F0", Inv) + " m/s");
    }

    private static void DrawSetup(in Picked p, bool rcsPicture)
    {
        // Setup stops early without hooks or without thrusters, so no option selects are drawn
        // then.
        if (!SharedVehicleHooks.RcsEnabled)
        {
            ConsoleUi.MutedWrapped("RCS translation is unavailable. Its game hooks did not load.");
            return;
        }

        if (!p.HasThrusters)
        {
            ConsoleUi.Muted("No RCS thrusters.");
            return;
        }

        (Vehicle vehicle, KSA.Burn node) = (p.Vehicle, p.Node);

        // The stock auto lock applies only to the next burn, the one stock auto is set on.
        bool stockAuto = p.IsNext && BurnModeInput.StockAutoOnNode(vehicle);
        // Index 1 stores Rcs and index 0 restores Default. The row is disabled while the burn is
        // active or locked by stock auto.
        BurnOptionRow(vehicle, node, p.Active || stockAuto, "BURN WITH", "AfcRcsFlyWith",
            PageText.FlyWithLabels, PageText.FlyWithCards,
            stockAuto ? "LOCKED: STOCK AUTO BURN. STOP TO EDIT." : "",
            "Selects engine or RCS for this burn. BY in the list shows who flies it now.\n\nSaved per burn.",
            o => o?.Mode == RcsExecutionMode.Rcs ? 1 : 0,
            (o, i) => o.Mode = i == 1 ? RcsExecutionMode.Rcs : RcsExecutionMode.Default);
        if (rcsPicture) DrawPicture(in p);

        // ATTITUDE matters only when RCS flies the burn, so it is hidden otherwise.
        if (p.RcsNow)
        {
            DrawAttitudeRow(vehicle, node, p.Active, "");
        }

        if (p.RcsNow && !p.CanTranslate && !p.IsNext)
            ConsoleUi.Muted("No active thruster with propellant can translate.");
    }

    // The page's "how it flies" fold: the thruster mix, listed while RCS takes the burn.
    private static void DrawHowItFlies(in PageContext ctx, in Picked p)
    {
        (Vehicle vehicle, KSA.Burn node, bool active) = (p.Vehicle, p.Node, p.Active);
        // Without options the fold summary assumes Lp; the summary label index uses the same order
        // as DrawAllocatorRow, where 1 is Lp.
        RcsAllocator allocator = p.Options?.Allocator ?? RcsAllocator.Lp;
        PageKit.HowItFlies("rcs",
        [
            new FoldPart("THRUSTER MIX", SharedVehicleHooks.RcsEnabled && p.HasThrusters && p.RcsNow,
                () => DrawAllocatorRow(vehicle, node, active),
                PageText.AllocatorLabels[allocator == RcsAllocator.Lp ? 1 : 0]),
        ], allocator == RcsAllocator.Lp ? 0 : 1, ctx.FoldsOpen);
    }

    private static void DrawAutoRemove()
    {
        if (SharedVehicleHooks.AutoRemoveEnabled) AutoRemoveFeature.DrawSwitch();
    }

    /// <summary>
    /// Checks in order: an active RCS burn gives status only; stock auto on the craft defers to it;
    /// a later burn is only set; otherwise the next burn can fly subject to refusals.
    /// </summary>
    private static CommitSpec BuildCommit(in Picked p, string fuelFact, MultiPassExecution passes,
        in CraftActivity activity)
    {
        (Vehicle craft, KSA.Burn node) = (p.Vehicle, p.Node);
        if (p.Active)
            return CommitSpec.StatusOnly("AFC: RCS BURN", true, "AFC");

        (string ccap, string cctip, string cnote) = PageKit.DeleteOf(craft, node, in activity);
        // The secondary cancel deletes the edited node, not necessarily the next one.
        var cancel = new CommitAction(ccap, "", cctip, () => BurnModeInput.DeleteNode(craft, node),
            true, false, false);
        if (BurnModeInput.StockAutoOnNode(craft))
        {
            if (!p.IsNext) return CommitSpec.StatusOnly("STOCK AUTO: NEXT BURN", true, "STOCK AUTO") with { Secondary = cancel };
            return PageKit.StockAutoFlies(craft);
        }

        bool rcsBurns = p.RcsNow;
        if (!p.IsNext)
            return CommitSpec.StatusOnly("SET FOR LATER BURN", false, rcsBurns ? "AFC" : "STOCK AUTO")
            with
            { Secondary = cancel };
        // The RCS refusal applies only when the burn resolves to RCS; if it is empty, the general
        // fly refusal is used.
        string refusal = p.Resolved == RcsExecutionMode.Rcs
            ? BurnModeInput.RcsRefusal(p.CanTranslate, p.Mode == RcsExecutionMode.Rcs, p.Estimates, p.Need,
                p.Available)
            : "";
        if (refusal.Length == 0) refusal = BurnModeInput.FlyRefusal(craft);
        // When the node is the loop's current burn, the action is labelled as flying that pass.
        bool fliesNow = passes != null && ReferenceEquals(node, passes.CurrentBurn);
        return new CommitSpec(fliesNow ? PlanVerbs.FlyPass(passes.PassIndex + 1) : "FLY BURN",
            rcsBurns ? "AFC" : "STOCK AUTO",
            refusal, cnote, false,
            rcsBurns
                ? "AFC burns it with the RCS thrusters. STOP ends it."
                : "Hands the burn to STOCK AUTO, like AUTO on the BURN gauge. It burns at the planned time.",
            false, () => BurnModeInput.FlyWithAuto(craft),
            rcsBurns ? Owner.Afc : Owner.StockAuto,
            "", cancel, fliesNow, "", fuelFact, false, false, false, "", 1);
    }

    private static void DrawPicture(in Picked p)
    {
        // Probes the frame first to size the title, then opens a picture tall enough for the rows.
        // Example at scale 1 with three rows: 3*24 + 4 + foot lane, plus title height.
        PictureFrame c = Picture.Probe();
        float titleH = Picture.HeadHeight(in c, "", false);
        float footH = p.Active ? 0 : Picture.TextLaneHeight(1);
        int rows = p.Active ? 1 : 3;
        using PictureScope scope =
            Picture.Open(Picture.FrameHeight(titleH + rows * 24 * c.Scale + 4 * c.Scale + footH));
        PictureFrame f = scope.Frame;
        float s = f.Scale;
        PictureLanes rect = Picture.Lanes(in f, titleH, 0, 0, footH, 16);
        RcsEstimates est = p.Est;
        // NaN marks an infeasible or unavailable estimate; Bar then draws no fill and EstimateText
        // shows NOT POSSIBLE.
        double hold = p.Estimates && est.HoldFeasible ? est.HoldPropellantKg : double.NaN;
        double align = p.Estimates && est.AlignFeasible ? est.AlignTotalPropellantKg : double.NaN;
        // The shared scale is the largest of on-board and finite estimates, and at least 1 to
        // avoid dividing by zero. Example: 40 kg on board, HOLD 17 kg, ALIGN NaN gives 40, so HOLD
        // fills 17/40 of its track.
        double scaleMax = Math.Max(1, Math.Max(p.Available,
            Math.Max(double.IsFinite(hold) ? hold : 0, double.IsFinite(align) ? align : 0)));
        ConsoleUi.PushSmall();
        try
        {
            // Bars start after the widest label, RCS ON BOARD, so every label fits in front of its
            // bar.
            float left = f.Min.X + 4 * s + ImGui.CalcTextSize("RCS ON BOARD").X + 8 * s;
            float right = f.Max.X - 10 * s;
            PicBox plot = rect.Plot;
            float top = plot.Y + 2 * s, step = 24 * s;

            Bar(in f, "RCS ON BOARD", p.Available, scaleMax, left, right, top, Palette.Dim,
                Fmt.Kg(p.Available));
            if (!p.Active)
            {
                Bar(in f, "HOLD", hold, scaleMax, left, right, top + step,
                    hold > p.Available ? Palette.Warn : Palette.Plan,
                    EstimateText(hold, est.HoldDurationSec, p.Available));
                Bar(in f, "ALIGN", align, scaleMax, left, right, top + step * 2,
                    align > p.Available ? Palette.Warn : Palette.Plan,
                    EstimateText(align, est.AlignDurationSec, p.Available));
            }
        }
        finally { ConsoleStyle.PopFont(); }

        // An active burn shows only the on-board bar, with no estimate rows or foot lane.
        if (p.Active) return;
        PicBox lane = rect.Bottom;
        Picture.LaneText(in f, in lane,
            p.Estimates
                ? PageText.EstimateBasis(p.IsNext
                                         && RcsBurnUi.HasEstimatesFor(p.Node, p.Vehicle.FlightComputer.Burn, p.Exec))
                : "NO ESTIMATE", Palette.Dim.Solid);
    }

    // "~17 kg, ~7m 49s", and NOT ENOUGH when it exceeds what is on board.
    private static string EstimateText(double kg, double seconds, double available)
    {
        // Non-finite kg means the estimate is missing or infeasible.
        if (!double.IsFinite(kg)) return "NOT POSSIBLE";
        string text = string.Format(Inv, "~{0:F0} kg, ~{1}", kg, FormatHelper.FormatDuration(seconds));
        return kg > available ? text + ". NOT ENOUGH" : text;
    }

    // The bars share one needed-versus-available scale.
    private static void Bar(in PictureFrame f, string label, double kg, double max,
        float left, float right, float y, Rgb colour, string text)
    {
        float s = f.Scale;
        f.Dl.AddText(new float2(f.Min.X + 4 * s, y), Palette.Dim.Solid, label);
        float top = y + 17 * s, bottom = y + 20 * s;
        // The grey track is drawn even for NaN or zero; the coloured fill is clamped to the track
        // width.
        f.Dl.AddRectFilled(new float2(left, top), new float2(right, bottom), Palette.Grid.A(0.35f), 1 * s, 0);
        if (double.IsFinite(kg) && kg > 0)
            f.Dl.AddRectFilled(new float2(left, top), new float2(left + (float)Math.Min(kg / max, 1.0) * (right - left), bottom),
                colour.A(0.85f), 1 * s, 0);
        // Text is drawn above the bar and cut with an ellipsis to the track width.
        f.Dl.AddText(new float2(left, y), Palette.Text.Solid, ConsoleUi.FitEllipsis(text, right - left));
    }

    private static void DrawAttitudeRow(Vehicle vehicle, KSA.Burn node, bool active, string note)
    {
        // Without options the select shows Auto's position in AttitudeOrder.
        BurnOptionRow(vehicle, node, active, "ATTITUDE", "AfcRcsAttitude",
            PageText.AttitudeLabels, PageText.AttitudeCards, note,
            "Sets the attitude AFC holds during an RCS burn.\n\nSaved per burn.",
            o => Array.IndexOf(AttitudeOrder, o?.Attitude ?? RcsAttitudeStrategy.Auto),
            (o, i) => o.Attitude = AttitudeOrder[i]);
    }

    private static void DrawAllocatorRow(Vehicle vehicle, KSA.Burn node, bool active)
    {
        // Index 1 stores Lp and any other index stores DirectThrottle; missing options read as
        // index 0.
        BurnOptionRow(vehicle, node, active, "THRUSTER MIX", "AfcRcsAllocator",
            PageText.AllocatorLabels, PageText.AllocatorCards, "",
            "Sets how AFC splits the burn among the RCS thrusters.\n\nSaved per burn.",
            o => o?.Allocator == RcsAllocator.Lp ? 1 : 0,
            (o, i) => o.Allocator = i == 1 ? RcsAllocator.Lp : RcsAllocator.DirectThrottle);
    }

    /// <summary>
    /// Reads options fresh from the registry by the node's time and delta-v. It writes only when
    /// the row is enabled and a choice was made, creating the execution and the options on first
    /// edit.
    /// </summary>
    private static void BurnOptionRow(Vehicle vehicle, KSA.Burn node, bool disabled, string label,
        string id, string[] labels, string[] cards, string note, string tip,
        Func<RcsBurnOptions, int> current, Action<RcsBurnOptions, int> write)
    {
        double time = node.Time.Seconds();
        double dvMs = node.DeltaVVlf.Length();
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        // The disabled scope lasts to the end of the method, so it covers the choice row it greys
        // out.
        using var _ = new ImGuiDisabledScope(disabled);
        int index = ConsoleUi.ChoiceRow(label, id, labels, current(exec?.FindOptions(time, dvMs)),
            cards: cards, note: note, tip: tip);
        if (!disabled && index >= 0)
            write(RcsExecRegistry.GetOrCreate(vehicle.Id).GetOrCreateOptions(time, dvMs), index);
    }
}
