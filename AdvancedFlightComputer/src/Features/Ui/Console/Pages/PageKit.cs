using System.Linq;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Pictures;
using Brutal.ImGui;
using KSA;
using StarMap.API;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

/// <summary>
/// Behavior shared by the guidance pages: the settings folds, the craft row, the pass bars and
/// the commit buttons.
/// </summary>
internal static class PageKit
{
    /// <summary>
    /// A guidance page's "how it flies" fold of finer settings. <paramref name="saying"/> is an
    /// extra line the fold shows.
    /// </summary>
    public static void HowItFlies(string id, ReadOnlySpan<FoldPart> parts, int changed, bool openByDefault, string saying = "") =>
        ConsoleUi.PartsFold("GNC", FoldId(id), parts, changed, openByDefault,
            "Finer settings of this page. The defaults need no change.Changed values stay with the craft until a save loads.",
            saying);

    /// <summary>
    /// The numbers a page works from, read only, under "PARAMETERS". The id stays one per page,
    /// so each page keeps its own open-or-closed state.
    /// </summary>
    public static void Numbers(string id, ReadOnlySpan<FoldPart> parts, bool openByDefault) =>
        ConsoleUi.PartsFold("PARAMETERS", "Numbers" + id, parts, 0, openByDefault,
            "Inputs of the plan, read-only.");

    /// <summary>The id a page's "how it flies" fold rests under, one for every page that has one.</summary>
    public static string FoldId(string id) => "How" + id;

    /// <summary>
    /// The plan's vehicle row: a combo of the vehicles in frame. <paramref name="pick"/> is called
    /// with the vehicle chosen when the choice changes.
    /// </summary>
    public static void CraftRow(KSA.Vehicle source, KSA.Vehicle subject, List<KSA.TransferObject> buffer,
        string shapeId, string comboId, Action<KSA.Vehicle> pick)
    {
        buffer.Clear();
        foreach (var v in KSA.Program.VehiclesInFrame)
            buffer.Add(new(v));
        var shown = buffer.Count > 0 && FormRules.PlanForShows(buffer.Count, source != subject);
        ConsoleUi.NoteShape(shapeId, shown ? 1 : 0);
        if (!shown) return;
        var target=new KSA.TransferObject(source);
        var before=target.GetKey();
        if (ConsoleUi.ComboRow("VEHICLE".AsSpan(), comboId.AsSpan(), ref target, buffer)
            && target.GetKey()!=before && (target.Body as KSA.Vehicle) is { } picked)
            pick(picked);
    }

    /// <summary>
    /// The remaining passes as bars on the burn strip, one per pass in order. Only the first bar
    /// can be lit, and only the last can be marked short of the goal.
    /// </summary>
    public static void AddPassBars(List<BurnBar> bars, PassPreview[] passes, int first,
        bool firstLit, bool shortOfGoal)
    {
        var now = KSA.Universe.GetElapsedSeconds();
        for (var i = 0; i < passes.Length; i++)
            bars.Add(new("PASS " + (first + i).ToString(Fmt.Inv), passes[i].DvVlf.Length(), passes[i].EstimatedBurnTimeSec,
                firstLit && i == 0, passes[i].BurnTime.Seconds() - now,
                shortOfGoal && i == passes.Length - 1));
    }

    /// <summary>
    /// The FLY BURN button for the next node: AFC burns it with the RCS thrusters, or it is
    /// handed to the stock flight computer. A DELETE BURN button sits beside it while a node exists.
    /// </summary>
    public static CommitSpec FlyNextNode(KSA.Vehicle craft, string status)
    {
        if (VehicleControlOwnership.HolderOf(craft) == ControlClaimant.RcsTranslation)
            return CommitSpec.StatusOnly("AFC: RCS BURN", true, "AFC");
        var viaRcs = BurnModeInput.ResolvesToRcs(craft);
        var node = BurnModeInput.NextNode(craft);
        var delete=node != null
            ? new CommitAction("DELETE BURN", "", "Removes the burn from the stock flight plan. Plan it again on MANEUVER or TRANSFER.",
                () => BurnModeInput.DeleteNode(craft, node), true)
            : null;
        return new("FLY BURN", viaRcs?"AFC":"STOCK AUTO", BurnModeInput.FlyNextRefusal(craft), status, false,
            viaRcs ? "AFC burns it with the RCS thrusters. STOP ends it."
                   : "Hands the burn to STOCK AUTO, like AUTO on the BURN gauge. It burns at the planned time.",
            false, () => BurnModeInput.FlyWithAuto(craft),
            viaRcs ? Owner.Afc : Owner.Stock, Secondary: delete);
    }

    /// <summary>
    /// The status of a pass of a multi-pass maneuver: who flies it, or MANUAL when the craft
    /// in control has a node to burn.
    /// </summary>
    public static CommitSpec FlyPass(KSA.Vehicle craft, MultiPassExecution exec)
    {
        var label=string.Create(Fmt.Inv, $"PASS {exec.PassIndex + 1} OF {exec.PassCountTotal}");
        if (VehicleControlOwnership.HolderOf(craft) == ControlClaimant.RcsTranslation)
            return CommitSpec.StatusOnly($"{label}: RCS", true, "AFC");
        if (BurnModeInput.StockAutoOnNode(craft))
            return CommitSpec.StatusOnly($"{label}: STOCK AUTO", true, "AFC PLANS + STOCK AUTO");
        if (BurnModeInput.NextNode(craft) == null || craft != KSA.Program.ControlledVehicle)
            return CommitSpec.StatusOnly(label, false, "AFC PLANS + STOCK AUTO");
        return CommitSpec.StatusOnly($"{label}: MANUAL", false, "MANUAL");
    }

    /// <summary>
    /// The FLY button of a pass while its node waits, for the craft in control. None while the
    /// craft has no passes, a burn already runs, or there is no node.
    /// </summary>
    public static CommitAction? PassToFly(KSA.Vehicle craft)
    {
        if (!MultiPassRegistry.TryGet(((KSA.Astronomical)craft).Id, out var exec) || VehicleControlOwnership.HolderOf(craft) == ControlClaimant.RcsTranslation
            || BurnModeInput.StockAutoOnNode(craft)
            || BurnModeInput.NextNode(craft) == null || craft != KSA.Program.ControlledVehicle)
            return null;
        return new(PlanVerbs.FlyPass(exec.PassIndex + 1), BurnModeInput.FlyNextRefusal(craft),
            PageText.FlyPassTip(BurnModeInput.ResolvesToRcs(craft)),
            () => BurnModeInput.FlyWithAuto(craft));
    }

    /// <summary>
    /// The verb and consequence of deleting the node ahead: the pass word for pass N of M, a
    /// landing-stopping delete while a landing is live on its deorbit burn, otherwise a plain delete.
    /// </summary>
    public static (string Verb, string Action, string Consequence) DeleteOf(KSA.Vehicle craft, Burn node,
        in CraftActivity a)
    {
        if (MultiPassRegistry.TryGet(((KSA.Astronomical)craft).Id, out var exec) && (object)node == exec.CurrentBurn)
            return (PlanVerbs.DeletePass(exec.PassIndex + 1),
                "Removes the pass from the stock flight plan and ends the passes. "
                    + "Plan them again on the page that made them.",
                PageText.DeletePassLine(exec.PassIndex + 1, exec.PassCountTotal));
        return a.DeorbitChainLive && GuidanceWindow.IsDeorbitBurn(node)
            ? ("DELETE BURN", "Removes the burn from the stock flight plan and stops the landing.",
               "DELETE BURN also stops the landing.")
            : ("DELETE BURN", "Removes the burn from the stock flight plan. Plan it again on MANEUVER or TRANSFER.",
               "");
    }

    /// <summary>The status for a craft whose stock auto flies the burn, with DELETE BURN beside it.</summary>
    public static CommitSpec StockAutoFlies(KSA.Vehicle craft)
    {
        var node = BurnModeInput.NextNode(craft);
        var delete=node != null
            ? new CommitAction("DELETE BURN", "", "Removes the burn from the stock flight plan. Plan it again on MANEUVER or TRANSFER.",
                () => BurnModeInput.DeleteNode(craft, node), true)
            : null;
        return CommitSpec.StatusOnly("STOCK AUTO: BURN", true, "STOCK AUTO") with { Secondary = delete };
    }

    /// <summary>
    /// The guidance pages' shared opening: refuses while the guidance hooks did not load or
    /// guidance is off. <paramref name="refusal"/> carries the spec a page answers with on a false.
    /// </summary>
    public static bool GuidanceReady(in PageContext ctx, out CommitSpec refusal)
    {
        if (!SharedVehicleHooks.GuidanceEnabled)
        {
            ConsoleUi.MutedWrapped("Guidance is unavailable because its game hooks did not load.");
            refusal=CommitSpec.StatusOnly("GUIDANCE UNAVAILABLE", false, "-");
            return false;
        }
        if (!ctx.Frame.GuidanceOn)
        {
            ConsoleUi.MutedWrapped("GUIDANCE OFF. SET IN AFC MENU OR TUNE > PREFERENCES.");
            refusal=CommitSpec.StatusOnly("GUIDANCE OFF", false, "-");
            return false;
        }
        refusal=CommitSpec.None;
        return true;
    }

    /// <summary>
    /// The link a verb's fit points to next: picking the landing site, a landing solver, or
    /// another console page. None when the fit points nowhere.
    /// </summary>
    public static CommitAction? NextLink(in VerbFit fit, KSA.Vehicle? craft = null)
    {
        if (fit.NextPicksSite)
            return new(GuidanceWindow.PickSiteArmed ? "CANCEL PICK" : "PICK SITE", "",
                GuidanceWindow.PickSiteArmed
                    ? "Waits for a click on the map or in the world to move the landing site. Right click or this button cancels."
                    : "The next click on the map or in the world moves the landing site. Right click cancels.",
                GuidanceWindow.TogglePickSite, false, true, false);
        if (fit.NextSolver is { } solver && craft is not null)
            return new(LandSolvers.Label(solver) + " >", "", PageText.PickRowTip(solver),
                () => GuidanceWindow.PickLandSolver(craft, solver), false, true, false);
        if (fit.NextPage is not { } page)
            return null;
        var cue = ConsolePages.CueTarget(page, fit.NextWay is { } way ? ConsolePages.EnumKey(way) : "");
        var label = fit.NextLabel.Length > 0 ? fit.NextLabel : PageText.NextLabel(page, fit.NextWay);
        if (fit.NextWay is null && fit.NextLabel.Length == 0 && ConsoleHead.TakeCueFor(page) is { } line)
        {
            cue = line.CueTarget;
            label = NextStep.LinkLabel(in line);
        }
        return new(label, "", ConsolePages.HoverCard(page), () => AfcConsole.Navigate(cue), false, true, fit.NextQuiet);
    }

    /// <summary>
    /// The commit button of a guidance mode: a status while the mode is live or refused,
    /// otherwise the verb that starts or takes over guidance, with its outcome and next link.
    /// </summary>
    public static CommitSpec GuidanceCommit(in PageContext ctx, GuidanceModeId? modeId, string readyText, string hint,
        bool readyPending = false)
    {
        if (modeId is not { } mode)
            return CommitSpec.StatusOnly(readyText.Length > 0 ? readyText : "NO ACTION", false, "AFC");
        var subject = ctx.Subject;
        var gates = GuidanceWindow.CommitGatesFor(subject, mode, ctx.Frame.Situation);
        if (ctx.Frame.FailureWhat.Length > 0 && PageText.FailureOf(ctx.Frame.FailureWhat, mode))
        {
            gates.PageFact = "Retries.";
            gates.PageFactNext = null;
            gates.PageFactSolver = null;
            gates.PageFactCalm = true;
        }
        var activity = ctx.Frame.Activity;
        var view = CommitResolver.Resolve(mode, in activity, in gates);
        var running = StopResolver.Resolve(in activity);
        var when = PageText.VerbWhen(mode);
        var detail = view.Detail.Length > 0 ? view.Detail + "\n\n" + when : when;
        if (hint.Length > 0)
            detail += "\n\n" + hint;
        const string backend = "AFC";
        var falling = SituationText.IsFalling(ctx.Frame.Situation.Where);
        var owner = mode == GuidanceModeId.DeorbitLand && !falling ? Owner.AfcPlansStockAuto : Owner.Afc;
        var facts = GuidanceWindow.CommitOutcomeFacts(subject);
        facts = facts with { Falling = falling };
        var outcome = PageText.GuidanceOutcome(mode, view.Verb, in facts);
        if (mode == GuidanceModeId.DeorbitLand && !view.NeedsTakeOver && outcome.Length > 0)
        {
            detail = detail.Length > 0 ? outcome + "\n\n" + detail : outcome;
            outcome = "";
        }
        if (!view.Enabled && view.Live)
        {
            var live = view.Reason == "STOCK AUTO: DEORBIT BURN"
                ? CommitSpec.StatusOnly(view.Reason, true, "STOCK AUTO") with { Owner = Owner.Stock }
                : CommitSpec.StatusOnly(view.Reason, true, backend) with
                {
                    // A launch that plans or waits for its window keeps saying so on the pad.
                    Owner = Owner.Afc, HoldsFooter = activity.ConvexLaunchPending || activity.LaunchArmed,
                };
            return ctx.Frame.FailureWhat.Length > 0 ? live with { Caution = ctx.Frame.FailureWhat + "." } : live;
        }
        if (!view.Enabled)
            return new(view.Verb, backend, view.Reason, "", false, detail, false, null, owner, outcome, null, false,
                "", "", gates.HoverTwrBelowOne);
        var registered = activity.RegisteredModeLive;
        var takenOver = view.NeedsTakeOver ? CommitResolver.ModeName(running, registered) : "";
        var ready = view.NeedsTakeOver ? "" : readyText;
        if (view.NeedsTakeOver)
            outcome = view.PressEnds ? "" : PageText.TakeOverOutcome(mode, takenOver);
        var endsOnly = view.EndsOnly ? PlanVerbs.EndsOnly(StopResolver.Label(running, in activity)) : "";
        var hoverProblem = mode == GuidanceModeId.Hover && gates.HoverProblem.Length > 0;
        var refused = GuidanceWindow.RefusedAnswer(mode, ctx.Frame.Lines,
            hoverProblem ? gates.HoverProblem : view.Fit.Text);
        var fit = view.Fit;
        return new(view.Verb, backend, "", ready, readyPending, detail, view.NeedsTakeOver,
            () => GuidanceWindow.Commit(subject, mode, view, running, registered), owner, outcome,
            NextLink(in fit, subject), false, takenOver, refused.Length > 0 ? refused : view.Fit.Text,
            (refused.Length == 0 || gates.HoverProblem == "NO HOVER (THRUST)") && view.Fit.Calm,
            view.EndsOnly, view.PressEnds || refused.Length > 0, endsOnly);
    }
}
