using System;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

/// <summary>
/// LAND: choose the landing approach from a tab row and commit the matching
/// guidance mode. In flight the page shows the live picture and the plan form;
/// otherwise it lays out the site rows, the method rows, the picture and the
/// page rows for the chosen approach.
/// </summary>
internal static class LandPage
{
    // Tooltip cards for the approach tabs, in display order.
    private static readonly string[] WayCards = Array.ConvertAll(LandWays.DisplayOrder, PageText.WayCard);

    // The cards with the current situation's note, rebuilt each frame.
    private static readonly string[] WayCardsNow = new string[LandWays.DisplayOrder.Length];

    public static CommitSpec? Draw(in PageContext ctx)
    {
        if (!PageKit.GuidanceReady(in ctx, out CommitSpec refusal)) return refusal;

        LandWay way = AfcConsole.LandWay;
        LandRead read;
        if (ctx.Flying)
        {
            read = GuidanceWindow.ReadLandForm(ctx.Subject, way);
            GuidanceWindow.DrawLandPicture(ctx.Subject, ctx.PictureHeight, way, statusRow: true);
            GuidanceWindow.DrawLandLive(ctx.Subject, ctx.Width, way);
            if (GuidanceWindow.DrawLandPlanRow(way, ctx.Frame.Activity) && ctx.ToPlanForm())
            {
                ctx.PlanHead();
                GuidanceWindow.DrawLandPlanLine(way);
                DrawWayRow(in ctx);
                way = AfcConsole.LandWay;
                read = GuidanceWindow.ReadLandForm(ctx.Subject, way);
                GuidanceWindow.DrawLandInputRows(ctx.Subject, way, in ctx.Frame.Situation, in read, withConfig: false);
                GuidanceWindow.DrawLandPage(ctx.Subject, ctx.Width, way, ctx.FoldsOpen, in read, withConfig: true);
            }
        }
        else
        {
            DrawWayRow(in ctx);
            way = AfcConsole.LandWay;
            read = GuidanceWindow.ReadLandForm(ctx.Subject, way);
            ctx.ToInputs();
            GuidanceWindow.DrawLandSiteRows(ctx.Subject, way, in ctx.Frame.Situation, wide: true);
            ctx.ToPicture();
            GuidanceWindow.DrawLandMethodRows(ctx.Subject, way, in ctx.Frame.Situation, in read);
            GuidanceWindow.DrawLandPicture(ctx.Subject, ctx.PictureHeight, way,
                statusRow: !AfcConsole.HasPanes || !LandWays.HasSolver(way));
            ctx.ToInputs();
            GuidanceWindow.DrawLandPage(ctx.Subject, ctx.Width, way, ctx.FoldsOpen, in read, withConfig: false);
        }

        GuidanceModeId? mode = ConsolePages.ModeIdFor(ConsolePage.Land, way,
            GuidanceWindow.LandSolverRoute, GuidanceWindow.CurrentAscentChoice());
        CommitSpec result = Commit(in ctx, mode);
        // PICK SITE leads the LANDING view's footer.
        bool lead = result.NextLeads && result.Secondary.Verb is "PICK SITE" or "CANCEL PICK";
        GuidanceWindow.NoteFooterPicksSite(lead);
        if (GuidanceWindow.LandWayCannotFly(ctx.Subject, way, in ctx.Frame.Situation)) return result with { MarkDim = true };
        return result;
    }

    /// <summary>
    /// The commit targets the approach's own mode. BOOSTBACK and ENTRY HERE carry
    /// a hint, DEORBIT TO LAND carries the press timing; every other commit
    /// carries no hint.
    /// </summary>
    private static CommitSpec Commit(in PageContext ctx, GuidanceModeId? mode)
    {
        if (mode == GuidanceModeId.Boostback)
        {
            CommitSpec spec = PageKit.GuidanceCommit(in ctx, mode, "", GuidanceWindow.BoostbackCommitHintText());
            if (ctx.Frame.Situation.Where != CraftSituation.Ground || !GuidanceWindow.NoStageHome) return spec;
            // On the ground with no stage able to fly home, the tooltip says so first.
            return spec with { Tooltip = "Takes the craft, also on the pad. No stage can fly home.\n\n" + spec.Tooltip };
        }
        if (mode == GuidanceModeId.DeorbitLand)
        {
            return PageKit.GuidanceCommit(in ctx, mode, GuidanceWindow.PressTimingText(), "");
        }
        if (mode == GuidanceModeId.EntryHere)
        {
            if (GuidanceWindow.EntryBodyAirless(ctx.Subject))
            {
                return PageKit.GuidanceCommit(in ctx, mode, "", "NO AIR: NO PLAN, ENGINE OFF. " +
                    "STOP, THEN USE TOUCHDOWN OR G-FOLD.\n\n" +
                    "Flies the glide with the engine off and lights it at the planned ignition. With TOUCHDOWN FOR BURN END on, TOUCHDOWN flies the last seconds of the burn once its standby plan is ready. A lit engine goes off at start. Without air it gets no plan and holds the engine off.");
            }
            return PageKit.GuidanceCommit(in ctx, mode, "",
                "Flies the glide with the engine off and lights it at the planned ignition. With TOUCHDOWN FOR BURN END on, TOUCHDOWN flies the last seconds of the burn once its standby plan is ready. A lit engine goes off at start. Without air it gets no plan and holds the engine off.");
        }
        return PageKit.GuidanceCommit(in ctx, mode, "", "");
    }

    // The approaches as a tab bar; the tab fitting the current situation gets a dot.
    private static void DrawWayRow(in PageContext ctx)
    {
        CraftSituation where = ctx.Frame.Situation.Where;
        bool hasAir = ctx.Frame.Situation.HasAir;
        bool nearSurface = GuidanceWindow.BelowBrakingStart(ctx.Subject);
        // No dot while the ascent runs.
        LandWay? would = LandWays.FitsNow(where, hasAir, nearSurface);
        int dot = ctx.Frame.Activity.AscentRunning || !would.HasValue
            ? -1 : LandWays.DisplayIndex(would.GetValueOrDefault());
        for (int i = 0; i < WayCards.Length; i++)
        {
            string say = SituationVerbs.WayNow(LandWays.DisplayOrder[i], where, hasAir, nearSurface, GuidanceWindow.NoStageHome);
            // A situation note takes the card's tail; otherwise the dotted tab's card explains the dot.
            WayCardsNow[i] = say.Length > 0 ? WayCards[i] + "\n\n" + say
                : i == dot ? WayCards[i] + "\n\nDot: mode fits the current situation." : WayCards[i];
        }
        int clicked = ConsoleUi.PlaceTabs("", "AfcLandWay", LandWays.Labels, LandWays.DisplayIndex(AfcConsole.LandWay),
            WayCardsNow, dot);
        if (clicked >= 0 && LandWays.DisplayOrder[clicked] != AfcConsole.LandWay)
        {
            AfcConsole.LandWay = LandWays.DisplayOrder[clicked];
            AfcConsole.SavePreferences();
        }
    }
}
