using System;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console
{
    internal static partial class ConsoleFooter
    {
        private static readonly VerbGuard _guard = new VerbGuard();
        private static float _lastFooterY = float.NaN;

        /// <summary>
        /// A fixed space, not <c>GetTextLineHeight</c>: the answer wraps over two lines on a narrow window,
        /// and the gap between that wrap and the line above would grow with the window size.
        /// </summary>
        private static float TopGap => 4f * ImGuiHelper.InterfaceScale;

        public static void Reset()
        {
            _guard.Reset();
            _lastFooterY = float.NaN;
        }

        /// <summary>The guard is fed on every console render; a console with no footer still feeds it.</summary>
        public static void NoteNoFooter() => _guard.Update("\n", mouseOver: false, DateTime.UtcNow.Ticks / 1e7, moved: false);

        /// <summary>
        /// The width a footer's text may wrap to. A call site measuring where text will land has to pass the footer's
        /// own width here, not its own: the footer is laid out by window pixels, so the two widths disagree.
        /// </summary>
        public static float Width(in ConsoleLayout layout) =>
            System.Math.Max(0f, layout.FooterSize.X - ConsoleStyle.FooterHorizontalPaddingPx * 2f);

        private static bool HasVerb(CommitSpec commit) =>
            commit.Verb.Length > 0 || (commit.Secondary != null && commit.Secondary.Verb.Length > 0);

        /// <summary>
        /// The status rides in the stock footer, in the stock footer's own text size, only when no button shows
        /// and the status fits the width.
        /// </summary>
        private static bool StatusInStockFooter(CommitSpec commit, float width)
        {
            var text = commit.AnswerStatus;
            if (HasVerb(commit) || text.Length == 0)
            {
                return false;
            }

            ConsoleStyle.PushValueFont();
            var took = ImGui.CalcTextSize(text).X + ImGui.GetFontSize();
            ConsoleStyle.PopFont();
            return took <= width;
        }

        // --- The answer: what we heard, and beside it who will carry the keys ---

        /// <summary>
        /// Width the owner mark takes: its captions, and the chip with a gap to each caption beside it.
        /// </summary>
        private static float MarkRoom(in OwnerMark mark)
        {
            var gap = ChipGap;
            var room = ConsoleUi.SmallWidth(mark.After) + ConsoleUi.SmallWidth(mark.Before);
            if (mark.Chip.Length > 0)
            {
                room += ConsoleUi.OwnerChipWidth(Owner.Stock, mark.Chip);
                if (mark.Before.Length > 0) room += gap;
                if (mark.After.Length > 0) room += gap;
            }
            return room;
        }

        private static float ChipGap => 4f * ImGuiHelper.InterfaceScale;

        private static bool MarkOwnRow(string block, CommitSpec commit, float markRoom, float width)
        {
            var lastRow = block.Length > 0
                ? ImGui.CalcTextSize(SentenceWrap.LastRow(ConsoleUi.BreakSentence(block, width))).X
                : 0f;
            return FormRules.MarkOwnRow(
                lastRow, markRoom, width,
                ImGui.GetStyle().ItemSpacing.X, commit.ShownOwner == Owner.StockThenAfc);
        }

        private static float WrappedHeight(string text, float width) =>
            text.Length > 0
                ? ImGui.CalcTextSize(ConsoleUi.BreakSentence(text, width), false, MathF.Max(1f, width)).Y
                : 0f;

        /// <summary>The answer and its owner mark take the room the footer reserves for them, when there is a command — nothing otherwise.</summary>
        public static float AnswerHeight(CommitSpec commit, float width)
        {
            var text = StatusInStockFooter(commit, width) ? string.Empty : commit.AnswerStatus;
            var outcome = commit.ShownOutcome;
            var mark = commit.Mark;
            if (text.Length == 0 && outcome.Length == 0 && mark.IsEmpty)
            {
                return 0f;
            }

            ConsoleStyle.PushValueFont();
            try
            {
                var block = text.Length > 0 && outcome.Length > 0
                    ? WrappedHeight(text, width) + ImGui.GetStyle().ItemSpacing.Y + MarkedBlockHeight(outcome, commit, mark, width)
                    : MarkedBlockHeight(text.Length > 0 ? text : outcome, commit, mark, width);
                return TopGap + block;
            }
            finally
            {
                ConsoleStyle.PopFont();
            }
        }

        /// <summary>Wrapped height of a block that is sometimes set beside a right-hand mark and sometimes beneath one on its own row.</summary>
        private static float MarkedBlockHeight(string text, CommitSpec commit, in OwnerMark mark, float width)
        {
            var markRoom = MarkRoom(mark);
            var height = WrappedHeight(text, width);
            return MarkOwnRow(text, commit, markRoom, width)
                ? height + ImGui.GetStyle().ItemSpacing.Y + ImGui.GetTextLineHeight()
                : Math.Max(markRoom > 0f ? ImGui.GetTextLineHeight() : 0f, height);
        }

        public static void DrawAnswer(CommitSpec commit)
        {
            var origin = ImGui.GetCursorScreenPos();
            var width = ConsoleStyle.ContentAvailWidth();
            var text = StatusInStockFooter(commit, width) ? string.Empty : commit.AnswerStatus;
            var outcome = commit.ShownOutcome;
            var mark = commit.Mark;
            var firstY = origin.Y + TopGap;
            ConsoleUi.NoteRow("AfcFooterAnswer", origin, new float2(width, ConsoleStyle.FrameHeightPx));

            ConsoleStyle.PushValueFont();
            try
            {
                var markRoom = MarkRoom(mark);
                float y;
                if (text.Length > 0 && outcome.Length > 0)
                {
                    Wrapped(new float2(origin.X, firstY), width, text, StatusInk(commit));
                    GoodOver(new float2(origin.X, firstY), commit.GoodWord);
                    y = firstY + WrappedHeight(text, width) + ImGui.GetStyle().ItemSpacing.Y;
                }
                else
                {
                    y = firstY;
                }
                var block = outcome.Length > 0 ? outcome : text;
                var ownRow = MarkOwnRow(block, commit, markRoom, width);
                var blockHeight = WrappedHeight(block, width);
                if (markRoom > 0f)
                {
                    DrawMark(commit, mark, origin.X + width,
                        ownRow
                            ? y + blockHeight + ImGui.GetStyle().ItemSpacing.Y
                            : y + Math.Max(0f, blockHeight - ImGui.GetTextLineHeight()), markRoom);
                }
                if (outcome.Length > 0)
                {
                    Wrapped(new float2(origin.X, y), width, outcome, ConsoleStyle.TextLabel);
                }
                else if (text.Length > 0)
                {
                    Wrapped(new float2(origin.X, y), width, text, StatusInk(commit));
                    GoodOver(new float2(origin.X, y), commit.GoodWord);
                }
            }
            finally
            {
                ConsoleStyle.PopFont();
            }
        }

        /// <summary>Draws the owner mark right-aligned at <paramref name="right"/>, and names who flies on hover.</summary>
        private static void DrawMark(CommitSpec commit, in OwnerMark mark, float right, float y, float room)
        {
            var draw = ImGui.GetWindowDrawList();
            var font = ImGui.GetTextLineHeight();
            var x = right;
            if (mark.After.Length > 0)
            {
                x -= ConsoleUi.SmallWidth(mark.After);
                PlainAt(draw, mark.After, x, y, font, commit.MarkDim);
                if (mark.Chip.Length > 0) x -= ChipGap;
            }
            if (mark.Chip.Length > 0)
            {
                x -= ConsoleUi.OwnerChipWidth(Owner.Stock, mark.Chip);
                ConsoleUi.OwnerChipAt(draw, new float2(x, y), font, Owner.Stock, mark.Chip, commit.MarkDim);
                if (mark.Before.Length > 0) x -= ChipGap;
            }
            if (mark.Before.Length > 0)
            {
                PlainAt(draw, mark.Before, x - ConsoleUi.SmallWidth(mark.Before), y, font, commit.MarkDim);
            }

            var rect = new float2(right - room, y);
            ConsoleUi.NoteRow("AfcFooterMark", rect, new float2(room, font));
            var detail = PageText.FlownByCard(commit.ShownOwner);
            if (detail.Length > 0 && ImGui.IsWindowHovered(ImGuiHoveredFlags.None) &&
                ImGui.IsMouseHoveringRect(rect, new float2(right, y + font)))
            {
                ConsoleUi.Card("EXEC", detail);
            }
        }

        private static float4 StatusInk(CommitSpec commit)
        {
            if (commit.AnswerInWarnInk)
            {
                return ConsoleUi.WarnInk;
            }
            if (ActorInk(commit) is { } ink)
            {
                return ink.F4;
            }
            return ConsoleStyle.TextPrimary;
        }

        /// <summary>
        /// While a command is unanswered the status is the actor's: AFC's colour when AFC is running it, stock's when stock is.
        /// </summary>
        private static Rgb? ActorInk(CommitSpec commit)
        {
            if (!commit.StatusPending)
            {
                return null;
            }
            return commit.ShownOwner switch
            {
                Owner.Afc => Palette.Afc,
                Owner.Stock or Owner.StockThenAfc => Palette.Stock,
                _ => null,
            };
        }

        /// <summary>
        /// The unanswered status in the stock footer's place, fronted by a dot and drawn in the actor's colour.
        /// </summary>
        public static void ActorStatusInStockFooter(string escaped, Rgb actor)
        {
            var layout = ConsoleStyle.CurrentLayout;
            var x = ImGui.GetCursorScreenPos().X;
            ConsoleStyle.PushValueFont();
            var line = ImGui.GetFontSize();
            var dot = line * 0.3f;
            var mid = layout.FooterPos.Y + layout.FooterSize.Y * 0.5f;
            ImGui.GetWindowDrawList().AddCircleFilled(new float2(x + dot * 0.5f, mid), dot * 0.5f,
                ConsoleStyle.ApplyAlpha(actor.U32));
            ImGui.SetCursorScreenPos(new float2(x + dot + line * 0.3f, layout.FooterPos.Y + (layout.FooterSize.Y - line) * 0.5f));
            ImGui.TextColored(actor.F4, escaped);
            ConsoleStyle.PopFont();
        }

        private static void Wrapped(float2 at, float width, string text, in float4 ink)
        {
            ImGui.SetCursorScreenPos(at);
            ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + Math.Max(1f, width));
            ImGui.PushStyleColor(ImGuiCol.Text, ink);
            ImGui.Text(ConsoleUi.BreakSentence(text, width));
            ImGui.PopStyleColor();
            ImGui.PopTextWrapPos();
        }

        // --- Commit buttons ---

        public static Action? DrawCommit(CommitSpec commit)
        {
            var layout = ConsoleStyle.CurrentLayout;
            var width = Width(layout);
            var second = commit.Secondary;
            var hasSecondary = second != null && second.Verb.Length > 0;
            var hasPrimary = commit.Verb.Length > 0;
            var now = DateTime.UtcNow.Ticks / 1e7;
            var moved = MathF.Abs(layout.FooterPos.Y - _lastFooterY) > 0.5f;
            _lastFooterY = layout.FooterPos.Y;
            var signature = commit.ButtonLabel + "\n" + second?.Verb;
            _guard.Update(signature, ImGui.IsMouseHoveringRect(layout.FooterPos, layout.FooterPos + layout.FooterSize, false), now, moved);
            var takesClicks = _guard.TakesClicks(now);

            if (!hasPrimary && !hasSecondary)
            {
                // No button beside it, so the status keeps the stock footer's own text and size when it fits.
                if (StatusInStockFooter(commit, width))
                {
                    var status = ConsoleUi.EscapeFormat(commit.AnswerStatus);
                    if (commit.AnswerInWarnInk) { ConsoleStyle.FooterWarning(status); }
                    else if (ActorInk(commit) is { } actor) { ActorStatusInStockFooter(status, actor); }
                    else { ConsoleStyle.FooterStatus(status, pending: commit.StatusPending); }
                }
                return null;
            }

            var h = ConsoleWidgets.ButtonHeight;
            var gap = ImGui.GetStyle().ItemSpacing.X;
            ConsoleStyle.FooterRightAlign(width);

            Action? act = null;
            if (hasSecondary && second!.Lead && second.Enabled && hasPrimary)
            {
                // a leading secondary: primary first at its own width, the secondary takes the rest
                var sw = ConsoleWidgets.ButtonWidth(commit.ButtonLabel);
                act ??= DrawPrimary(commit, sw, h, takesClicks);
                width -= sw + gap;
                ImGui.SameLine(0f, gap);
                return DrawSecond(second, width, h, takesClicks) ?? act;
            }

            if (hasSecondary)
            {
                var sw = hasPrimary ? ConsoleWidgets.ButtonWidth(second!.Verb) : width;
                act = DrawSecond(second!, sw, h, takesClicks);
                if (!hasPrimary)
                {
                    return act;
                }
                width -= sw + gap;
                ImGui.SameLine(0f, gap);
            }
            return DrawPrimary(commit, width, h, takesClicks) ?? act;
        }

        private static Action? DrawPrimary(CommitSpec commit, float width, float h, bool takesClicks)
        {
            bool clicked;
            using (var dim = new ImGuiDisabledScope(!commit.Enabled))
            {
                if (commit.Lit && _guard.MayLight)
                {
                    clicked = ConsoleWidgets.PrimaryButton(commit.ButtonLabel, "AfcFooterCommit", new float2(width, h));
                }
                else
                {
                    clicked = ConsoleWidgets.Button(commit.ButtonLabel, "AfcFooterCommit", new float2(width, h));
                }
            }
            ConsoleUi.NoteItem("AfcFooterCommit");
            var verbCard = commit.VerbCard;
            if (verbCard.Length > 0 && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled)) ConsoleUi.Card(commit.ButtonLabel, verbCard);
            return clicked && commit.Enabled && takesClicks ? commit.Act : null;
        }

        private static Action? DrawSecond(CommitAction second, float width, float h, bool takesClicks)
        {
            var size = new float2(width, h);
            bool clicked;
            using (var dim = new ImGuiDisabledScope(!second.Enabled))
            {
                clicked = second.Lead && !second.Quiet && second.Enabled && _guard.MayLight
                    ? ConsoleWidgets.PrimaryButton(second.Verb, "AfcFooterSecondary", size)
                    : second.Danger
                        ? ConsoleWidgets.DangerButton(second.Verb, "AfcFooterSecondary", size)
                        : ConsoleWidgets.Button(second.Verb, "AfcFooterSecondary", size);
            }
            ConsoleUi.NoteItem("AfcFooterSecondary");
            // A refused action says why first, then its ordinary tooltip.
            var detail = second.Refusal.Length > 0
                ? second.Refusal + (second.Tooltip.Length > 0 ? "\n\n" + second.Tooltip : string.Empty)
                : second.Tooltip;
            if (detail.Length > 0 && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled)) ConsoleUi.Card(second.Verb, detail);
            return clicked && second.Enabled && takesClicks ? second.Act : null;
        }
    }
}
