/*
 * Draws the planned burns into the console panel and charges each burn's delta-v against the
 * vehicle's stages through BurnBudget. StagesOf builds the stage list from the multi-pass cache;
 * Draw takes it directly or as precomputedStages. If earlier planned delta-v is given, Draw
 * subtracts it first and then pays each row. A single burn is shown as one summary line; several
 * burns get an optional header and one row each, with the label, the delta-v text, an optional
 * proportional bar and the payer text. Draw resets and then refills the three static Last* values,
 * and returns the fuel-short sentence or "".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Pictures
{
    /// <summary>
    /// One line of the burn bar: a label, a Δv, the burn's duration, whether it is lit, when it
    /// fires, and whether its fuel runs out.
    /// </summary>
    internal readonly record struct BurnBar(
        string Label,
        double DvMs,
        double BurnTimeS = double.NaN,
        bool Lit = false,
        double InS = double.NaN,
        bool FuelEnds = false);

    /// <summary>
    /// The planned burns against the vehicle's delta-v budget: one row per burn -- its label,
    /// its delta-v and how long it will take -- and which stage's propellant pays for it.
    /// With nothing to say it draws nothing. Draw returns the fuel-short sentence, or "".
    /// </summary>
    internal static class BurnBars
    {
        /// <summary>
        /// Invariant culture keeps the formatted numbers in the header and shortfall text
        /// independent of the user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>How far the planned burns exceed the delta-v on board at the last draw, in m/s; zero when not short.</summary>
        public static double LastShortMs { get; private set; }

        /// <summary>
        /// The delta-v on board at the last draw, in m/s; NaN when no engine data was known
        /// or nothing drew.
        /// </summary>
        public static double LastOnBoardMs { get; private set; } = double.NaN;

        /// <summary>The planned burns' total delta-v at the last draw, in m/s; NaN when nothing drew.</summary>
        public static double LastTotalMs { get; private set; } = double.NaN;

        /// <summary>
        /// The vehicle's sequence stack as burn-budget stages -- split out so a caller
        /// drawing more than once in a frame derives it once.
        /// </summary>
        public static StageFuel[] StagesOf(Vehicle vehicle) {
            SequenceBurnState sequences = MultiPassPreviewCache.GetSequenceState(vehicle);
            // Stages keep the order of the sequence list, and the indices in BurnPay.FirstStage
            // and LastStage point into this array, as PayerHues reads them.
            StageFuel[] stages = new StageFuel[sequences.Sequences.Count];
            for (int i = 0 ; i < stages.Length ; i++) {
                SequenceInfo info = sequences.Sequences[i];
                stages[i] = new StageFuel(info.Number, info.StartMassKg, info.FuelMassKg, info.ExhaustVelocityMs);
            }
            return stages;
        }

        /// <param name="plannedBefore">
        /// Earlier planned delta-v, subtracted from the stages (BurnBudget.After) before the
        /// rows are charged, so the rows are billed only against what's left.
        /// </param>
        public static string Draw(Vehicle vehicle, IReadOnlyList<BurnBar> bars, double[]? plannedBefore = null,
                                  bool burnFits = true, StageFuel[]? precomputedStages = null) {
            // Resetting the values first means an early return leaves LastShortMs at zero and the
            // other two at NaN, rather than values from an earlier draw.
            LastShortMs = 0.0;
            LastOnBoardMs = double.NaN;
            LastTotalMs = double.NaN;
            // A lone burn under 0.05 m/s counts as nothing: one bar of 0.03 m/s draws nothing and
            // returns "". Two or more bars always draw, even at zero.
            bool any = bars.Count > 1 || (bars.Count == 1 && bars[0].DvMs >= 0.05);
            ConsoleUi.NoteShape("AfcBurnRows", any ? bars.Count : 0);
            if (!any)
                return "";
            // The probe power's remaining time is read once and reused for every row's warning
            // check.
            double remaining = ProbePower.RemainingSeconds(vehicle);

            var ui_scale = ImGuiHelper.InterfaceScale;
            bool booked = plannedBefore != null;
            StageFuel[] stages = precomputedStages ?? StagesOf(vehicle);
            bool known = stages.Length > 0;
            // When earlier burns are booked, the rows are billed against the stages left after
            // them; otherwise they are billed against the full stages.
            StageFuel[] budget = booked ? BurnBudget.After(stages, plannedBefore!) : stages;

            // One computation shared by the rows, the one-burn line and the shortfall sentence.
            double[] rowDv = new double[bars.Count];
            // maxDv starts at 1.0, so the bar-fill division never divides by zero; rows that are
            // all 0 m/s simply draw empty bars.
            double maxDv = 1.0, totalMs = 0.0;
            for (int i = 0 ; i < bars.Count ; i++) {
                // Negative delta-v is clamped to zero, so it neither fills a bar nor lowers the
                // total.
                rowDv[i] = System.Math.Max(0.0, bars[i].DvMs);
                maxDv = System.Math.Max(maxDv, rowDv[i]);
                totalMs += rowDv[i];
            }
            BurnPay[] pays = BurnBudget.Pay(budget, rowDv);
            double onBoardMs = BurnBudget.OnBoard(budget);
            // With no stages known, LastOnBoardMs stays NaN, as its summary promises.
            if (known)
                LastOnBoardMs = onBoardMs;
            LastTotalMs = totalMs;
            bool short_ = known && BurnBudget.IsShort(onBoardMs, totalMs);
            // For example, a total of 1200 m/s against 1000 m/s on board gives LastShortMs 200,
            // provided IsShort judges it short; it is never negative.
            LastShortMs = short_ ? System.Math.Max(0.0, totalMs - onBoardMs) : 0.0;

            if (bars.Count == 1) {
                // One burn: its budget as a single line, colored by the paying stage.
                BurnPay pay = pays.Length == 0 ? default : pays[0];
                // When burnFits is false the line is left out, but the power warning and the
                // shortfall return still happen.
                string line = burnFits ? OneBurnLine(known, budget, pay) : "";
                ConsoleUi.NoteShape("AfcBurnLine", line.Length > 0 ? 1 : 0);
                if (line.Length > 0) {
                    // Without a hue for the first paying stage, the sentence is drawn without
                    // swatches.
                    bool hued = PayerHues(vehicle, budget, pay, out Rgb8 firstStageHue, out Rgb8? secondStageHue);
                    ConsoleUi.StageSentence(line.AsSpan(), in KSA.ConsoleStyle.TextMuted,
                                            hued ? firstStageHue : null, secondStageHue);
                    ImGui.Spacing();
                }
                DrawPowerWarning(remaining, bars[0]);
                return short_ ? PageText.FuelShort(totalMs, onBoardMs, booked) : "";
            }

            // A non-empty name means every row that has a payer is paid by the same stages.
            string perBurn = OnePayer(budget, pays);
            // Aggregate mode covers several burns paid in different ways with engine data known.
            // It has no header, draws a proportional bar per row and names each row's payer. With
            // one shared payer, the header names it instead and the rows show only the propellant
            // mass.
            bool aggregate = perBurn.Length == 0 && known;
            string header = !known
                ? string.Format(Inv, "{0:F0} m/s IN {1} BURNS, NO ENGINE DATA", totalMs, bars.Count)
                : aggregate ? "" : PageText.PassesPaidBy(perBurn);
            ConsoleUi.NoteShape("AfcBurnHead", header.Length > 0 ? 1 : 0);
            if (header.Length > 0) {
                // Colored by the first paying stage's hue(s).
                int firstPayer = System.Array.FindIndex(pays, p => p.FirstStage >= 0);
                Rgb8 firstStageHue = default;
                Rgb8? secondStageHue = null;
                bool hued = known && firstPayer >= 0 && PayerHues(vehicle, budget, pays[firstPayer], out firstStageHue, out secondStageHue);
                ConsoleUi.StageSentence(header.AsSpan(), in KSA.ConsoleStyle.TextMuted,
                                        hued ? firstStageHue : null, secondStageHue);
            }

            // Columns: label, aligned delta-v, and right-aligned text that elides to keep the
            // label and number.
            float width = KSA.ConsoleStyle.ContentAvailWidth();
            float rowH = KSA.ConsoleStyle.FrameHeightPx;
            float spacing_x = ImGui.GetStyle().ItemSpacing.X;
            float barH = 3.0f * ui_scale;
            float rowInner = rowH - barH;
            // The label column is at least 64 scaled pixels and widens to the widest label plus
            // item spacing, so every row's delta-v text starts at the same x.
            float labelColumn = 64.0f * ui_scale;
            for (int i = 0 ; i < bars.Count ; i++)
                labelColumn = System.Math.Max(labelColumn, ImGui.CalcTextSize(bars[i].Label, false).X + spacing_x);
            // The bar area keeps at least 20 scaled pixels even when long labels take up most of
            // the width.
            float barWidth = System.Math.Max(20.0f * ui_scale, width - labelColumn);

            ImDrawListPtr drawList = ImGui.GetWindowDrawList();
            bool warned = false; // At most one power warning per draw.
            for (int i = 0 ; i < bars.Count ; i++) {
                float2 origin = ImGui.GetCursorScreenPos();
                BurnBar bar = bars[i];
                // Centers the text vertically in the row above the bar.
                float texty = (rowInner - ImGui.GetFontSize()) * 0.5f;

                drawList.AddText(origin + new float2(0.0f, texty),
                                    bar.FuelEnds ? Palette.Warn.Solid
                                    : bar.Lit ? Palette.Afc.Solid : Palette.Text.Solid, bar.Label);

                float barX = origin.X + labelColumn;
                float barY = origin.Y + rowInner;
                if (aggregate) {
                    // Each fill is proportional to the largest row. With rows of 300 and 100 m/s,
                    // the second fills one third of barWidth.
                    float fill = (float)(rowDv[i] / maxDv) * barWidth;
                    drawList.AddRectFilled(new float2(barX, barY), new float2(barX + barWidth, barY + barH),
                                           Palette.Grid.A(0.35f), 1.0f * ui_scale);
                    if (fill > 0f)
                        drawList.AddRectFilled(new float2(barX, barY), new float2(barX + fill, barY + barH),
                                               Palette.Plan.A(bar.Lit ? 0.95f : 0.7f), 1.0f * ui_scale);
                }

                // Delta-v and, when known, the time until the burn.
                string dvText = double.IsFinite(bar.InS) && bar.InS > 0.0
                    ? $"{Fmt.Dv(rowDv[i])}  IN {FormatHelper.FormatDuration(bar.InS)}" : Fmt.Dv(rowDv[i]);
                drawList.AddText(new float2(barX, origin.Y + texty), Palette.Text.Solid, dvText);

                // Hovering the row shows how long the burn itself runs.
                float dvTextW = ImGui.CalcTextSize(dvText, false).X;
                // The tooltip appears only for burns longer than half a second, and only while the
                // window is hovered and the pointer is inside this row's rectangle.
                if (bar.BurnTimeS > 0.5 && ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows)
                    && ImGui.IsMouseHoveringRect(origin, origin + new float2(width, rowH)))
                    ConsoleUi.Tooltip($"Burns for {FormatHelper.FormatDuration(bar.BurnTimeS)}");

                // Guards against Pay returning fewer entries than there are rows.
                BurnPay pay = i < pays.Length ? pays[i] : default;
                Rgb white = Palette.Dim;
                string payer;
                // Precedence: fuel running out, then no engine data, then a shortfall over 0.5
                // m/s, then a paid burn; anything else gets no payer text.
                if (bar.FuelEnds) {
                    payer = "OUT OF FUEL";
                    white = Palette.Warn;
                } else if (!known) {
                    payer = "";
                } else if (pay.ShortMs > 0.5) {
                    payer = string.Format(Inv, "~{0:F0} m/s SHORT", pay.ShortMs);
                    white = Palette.Text;
                } else if (pay.FirstStage >= 0) {
                    payer = aggregate ? $"{BurnBudget.Payer(budget, pay)}, ~{Fmt.Mass(pay.PropellantKg)}"
                                      : $"~{Fmt.Mass(pay.PropellantKg)}";
                } else {
                    payer = "";
                }
                if (payer.Length > 0) {
                    // The paying stage's swatches beside the payer text.
                    Rgb8 rowHue = default;
                    Rgb8? rowVar = null;
                    // Swatches appear only in aggregate mode, on rows that are fully paid and not
                    // out of fuel.
                    bool hued = aggregate && pay.ShortMs <= 0.5 && !bar.FuelEnds
                                && PayerHues(vehicle, budget, pay, out rowHue, out rowVar);
                    float swatchRoom = hued ? ConsoleUi.SwatchRoom * (rowVar.HasValue ? 2 : 1) : 0f;
                    // The payer text gets what the bar area leaves after the delta-v text, spacing
                    // and swatches. For example, with barWidth 200, dvTextW 80, spacing 8 and no
                    // swatch, it has 112; a 150-wide payer string then starts 112 from the right
                    // edge and FitText shortens it.
                    float payerRoom = System.Math.Max(0f, barWidth - dvTextW - spacing_x - swatchRoom);
                    float rightX = origin.X + width - System.Math.Min(payerRoom, ImGui.CalcTextSize(payer, false).X);
                    if (hued) ConsoleUi.DrawSwatches(drawList, rightX - swatchRoom, origin.Y + rowInner * 0.5f, rowHue, rowVar);
                    ConsoleUi.FitText(new float2(rightX, origin.Y), payerRoom, rowInner, payer, white.U32);
                }

                // Everything above was drawn through the draw list, which doesn't move the cursor,
                // so the Dummy reserves the row's space and moves to the next row.
                ImGui.Dummy(new float2(width, rowH));
                // Once one row has warned, later rows skip the check.
                if (!warned)
                    warned = DrawPowerWarning(remaining, bars[i]);
            }
            ImGui.Spacing();
            return short_ ? PageText.FuelShort(totalMs, onBoardMs, booked) : "";
        }

        /// <summary>PageText.ProbePowerWarning's words, shown as a wrapped warning; false when there is none.</summary>
        private static bool DrawPowerWarning(double remaining, in BurnBar bar) {
            string advice = PageText.ProbePowerWarning(remaining, bar.InS, bar.Label);
            if (advice.Length == 0)
                return false;
            ConsoleUi.WarningWrapped(advice);
            return true;
        }

        /// <summary>
        /// The payer's stage hue(s): the first paying stage's hue, and the last paying stage's
        /// when the payment spans more than one stage. False when the first stage has no hue.
        /// </summary>
        public static bool PayerHues(Vehicle vehicle, StageFuel[] stages, in BurnPay pay,
                                     out Rgb8 first, out Rgb8? second) {
            first = default;
            second = null;
            // Rejects an unpaid or out-of-range first stage before indexing stages.
            if (pay.FirstStage < 0 || pay.FirstStage >= stages.Length)
                return false;
            StageHueRange range = StageHues.Of(vehicle, stages[pay.FirstStage].Number);
            if (!range.Any)
                return false;
            first = ColorRules.Stage(range.First);
            // A second hue is looked up only when the payment ends in a different, in-range stage,
            // and it is set only if that stage has hues.
            if (pay.LastStage != pay.FirstStage && pay.LastStage < stages.Length) {
                StageHueRange rhs = StageHues.Of(vehicle, stages[pay.LastStage].Number);
                if (rhs.Any)
                    second = ColorRules.Stage(rhs.First);
            }
            return true;
        }

        /// <returns>The one payer string down the bill, or "" when burns are paid different ways.</returns>
        private static string OnePayer(StageFuel[] stages, BurnPay[] pays) {
            string first = "";
            foreach (var pay in pays) {
                // Rows with no paying stage don't break uniformity. If no row pays at all, the
                // result is "".
                if (pay.FirstStage < 0) continue;
                string name = BurnBudget.Payer(stages, pay);
                if (first.Length > 0 && name != first)
                    return "";
                first = name;
            }
            return first;
        }

        /// <summary>
        /// One burn's budget as a line (PageText.BurnFuelLine), or "NO ENGINE DATA" when the
        /// stages are unknown.
        /// </summary>
        private static string OneBurnLine(bool known, StageFuel[] stages, in BurnPay pay) {
            if (!known)
                return "NO ENGINE DATA";
            // A burn with no paying stage passes an empty payer name, leaving BurnFuelLine to word
            // the line from the mass and shortfall alone.
            return PageText.BurnFuelLine(pay.FirstStage >= 0 ? BurnBudget.Payer(stages, pay) : "", pay.PropellantKg, pay.ShortMs);
        }
    }
}
