// The burn bar: one horizontal bar per planned burn, drawn with ImGui. Everything it computes
// comes from Logic; the numeric types it takes are Brutal's, the vehicle is KSA's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Core;

namespace AdvancedFlightComputer.Features.Ui.Pictures
{
    /// <summary>
    /// The burn bar. One horizontal bar per burn: its Δv, when it fires, and the stage that
    /// pays for it, with a headline naming the payer and a fuel warning returned to the caller.
    /// </summary>
    internal static class BurnBars
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// How far the whole queue's Δv exceeds the propellant on board, in metres a second;
        /// zero when the fuel suffices. Reset at the top of every Draw.
        /// </summary>
        public static double LastShortMs { get; private set; }

        /// <summary>
        /// The propellant on board in metres a second. NaN when the last Draw had no stages
        /// to weigh.
        /// </summary>
        public static double LastOnBoardMs { get; private set; } = double.NaN;

        /// <summary>
        /// The whole queue's Δv in metres a second, rewritten by every Draw that shows bars.
        /// </summary>
        public static double LastTotalMs { get; private set; } = double.NaN;

        /// <summary>
        /// The craft's staging as the burn bar wants it, read from MultiPassPreviewCache.
        /// </summary>
        public static StageFuel[] StagesOf(KSA.Vehicle vehicle) =>
            MultiPassPreviewCache.GetSequenceState(vehicle).Sequences
            .Select(s => new StageFuel(s.Number, s.StartMassKg, s.FuelMassKg, s.ExhaustVelocityMs))
            .ToArray();

        /// <summary>
        /// Draws the bars and returns the fuel warning under them ("" when the fuel is
        /// sufficient). <paramref name="plannedBefore"/> is the Δv already committed before
        /// these burns, null when there is none.
        /// </summary>
        public static string Draw(
            KSA.Vehicle vehicle,
            IReadOnlyList<BurnBar> bars,
            double[]? plannedBefore = null,
            bool burnFits = true)
        {
            // Computed this Draw, or reset.
            LastShortMs = 0.0;
            LastOnBoardMs = double.NaN;
            LastTotalMs = double.NaN;
            bool reportable = bars.Count > 1 || (bars.Count == 1 && bars[0].DvMs >= 0.05);
            ConsoleUi.NoteShape("AfcBurnRows", reportable ? bars.Count : 0);
            if (!reportable)
                return "";

            float UI = ImGuiHelper.InterfaceScale;

            bool hasCommitted = plannedBefore != null;
            StageFuel[] stages = StagesOf(vehicle);
            bool hasStages = stages.Length > 0;
            StageFuel[] onBoard = hasCommitted ? BurnBudget.After(stages, plannedBefore!) : stages;

            double[] dvs = new double[bars.Count];
            double maxDv = 1.0;
            double totalDv = 0.0;
            for (int i = 0; i < bars.Count; i++)
            {
                dvs[i] = Math.Max(0.0, bars[i].DvMs);
                maxDv = Math.Max(maxDv, dvs[i]);
                totalDv += dvs[i];
            }

            BurnPay[] pays = BurnBudget.Pay(onBoard, dvs);
            double onBoardMs = BurnBudget.OnBoard(onBoard);
            LastOnBoardMs = hasStages ? onBoardMs : double.NaN;
            LastTotalMs = totalDv;
            bool isShort = hasStages && BurnBudget.IsShort(onBoardMs, totalDv);
            LastShortMs = isShort ? Math.Max(0.0, totalDv - onBoardMs) : 0.0;

            if (bars.Count == 1)
            {
                // A lone burn gets its words as one sentence instead of a bar.
                BurnPay only = pays.Length == 0 ? default : pays[0];
                string line = burnFits ? OneBurnLine(hasStages, onBoard, in only) : "";
                ConsoleUi.NoteShape("AfcBurnLine", line.Length > 0 ? 1 : 0);
                if (line.Length > 0)
                {
                    bool linePaid = PayerHues(vehicle, onBoard, in only, out Rgb8 lineFirst, out Rgb8? lineSecond);
                    ConsoleUi.StageSentence(line, ConsoleStyle.TextMuted,
                        linePaid ? lineFirst : (Rgb8?)null, lineSecond);
                    ImGui.Spacing();
                }
                if (!isShort)
                    return "";
                return PageText.FuelShort(totalDv, onBoardMs, hasCommitted);
            }

            // The headline names the payer when every burn is paid by the same stages.
            string payer = OnePayer(onBoard, pays);
            bool mixedPayers = payer.Length == 0 & hasStages;
            string head = !hasStages
                ? string.Format(Inv, "{0:F0} m/s IN {1} BURNS, NO ENGINE DATA", totalDv, bars.Count)
                : mixedPayers ? "" : PageText.PassesPaidBy(payer);
            ConsoleUi.NoteShape("AfcBurnHead", head.Length > 0 ? 1 : 0);
            if (head.Length > 0)
            {
                int firstPaid = Array.FindIndex(pays, p => p.FirstStage >= 0);
                Rgb8 headFirst = default;
                Rgb8? headSecond = null;
                bool headPaid = hasStages && firstPaid >= 0
                    && PayerHues(vehicle, onBoard, in pays[firstPaid], out headFirst, out headSecond);
                ConsoleUi.StageSentence(head, ConsoleStyle.TextMuted,
                    headPaid ? headFirst : (Rgb8?)null, headSecond);
            }

            float avail = ConsoleStyle.ContentAvailWidth();
            float rowH = ConsoleStyle.FrameHeightPx;
            float sp = ImGui.GetStyle().ItemSpacing.X;
            float barH = 3 * UI;
            float barsY = rowH - barH;// the label's vCenter under the bars
            // The label column: the widest label, floored at 64 px.
            float W = 64f * UI;
            for (int i = 0; i < bars.Count; i++)
                W = MathF.Max(W, ImGui.CalcTextSize(bars[i].Label).X + sp);
            float barMax = MathF.Max(20f * UI, avail - W);

            var dl = ImGui.GetWindowDrawList();
            for (int barI = 0; barI < bars.Count; barI++)
            {
                float2 p0 = ImGui.GetCursorScreenPos();
                var b = bars[barI];
                float labelVY = (barsY - ImGui.GetFontSize()) * 0.5f;
                dl.AddText(p0 + new float2(0f, labelVY),
                    b.FuelEnds ? Palette.Warn.Solid : b.Lit ? Palette.Afc.Solid : Palette.Text.Solid, b.Label);

                float roomX = p0.X + W;

                float yTop = p0.Y + barsY;
                if (mixedPayers)
                {
                    // The bar's length is its Δv against the largest in the queue.
                    float w = (float)(dvs[barI] / maxDv) * barMax;
                    dl.AddRectFilled(new float2(roomX, yTop),
                        new float2(roomX + barMax, yTop + barH),
                        Palette.Grid.A(0.35f), 1f * UI);
                    if (w > 0f)
                        dl.AddRectFilled(new float2(roomX, yTop),
                            new float2(roomX + w, yTop + barH),
                            Palette.Plan.A(b.Lit ? 0.95f : 0.7f), 1f * UI);
                }

                string dv = double.IsFinite(b.InS) && b.InS > 0 ? $"{Fmt.Dv(dvs[barI])}  IN {FormatHelper.FormatDuration(b.InS)}" : Fmt.Dv(dvs[barI]);
                dl.AddText(new float2(roomX, p0.Y + labelVY), Palette.Text.Solid, dv);
                float detailW = ImGui.CalcTextSize(dv).X;

                if (b.BurnTimeS > 0.5 && ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows))
                {
                    float2 m0 = p0, m1 = m0 + new float2(avail, rowH);
                    if (ImGui.IsMouseHoveringRect(m0, m1, true))
                        ConsoleUi.Tooltip($"Burns for {FormatHelper.FormatDuration(b.BurnTimeS)}");
                }

                // The detail column, right-aligned: who pays and how much propellant, or the
                // shortfall.
                BurnPay pay = barI < pays.Length ? pays[barI] : default;
                Rgb payHue = Palette.Dim;
                string detail;
                if (b.FuelEnds)
                    (detail, payHue) = ("OUT OF FUEL", Palette.Warn);
                else if (!hasStages)
                    detail = "";
                else if (pay.ShortMs > 0.5)
                    (detail, payHue) = (string.Format(Inv, "~{0:F0} m/s SHORT", pay.ShortMs), Palette.Text);
                else if (pay.FirstStage >= 0)
                    detail = mixedPayers ? $"{BurnBudget.Payer(onBoard, in pay)}, ~{Fmt.Mass(pay.PropellantKg)}"
                        : $"~{Fmt.Mass(pay.PropellantKg)}";
                else detail = "";
                if (detail.Length > 0)
                {
                    Rgb8 pay0 = default;
                    Rgb8? pay1 = null;
                    bool paid = mixedPayers && pay.ShortMs <= 0.5 && !b.FuelEnds
                        && PayerHues(vehicle, onBoard, in pay, out pay0, out pay1);
                    float sw = paid ? ConsoleUi.SwatchRoom * (pay1.HasValue ? 2f : 1f) : 0f;
                    float x = Math.Max(0f, barMax - detailW - sp - sw);
                    float rx = p0.X + avail - MathF.Min(x, ImGui.CalcTextSize(detail).X);
                    if (paid) ConsoleUi.DrawSwatches(dl, rx - sw, p0.Y + barsY * 0.5f, pay0, pay1);
                    ConsoleUi.FitText(new float2(rx, p0.Y), x, barsY, detail, payHue.U32);
                }

                ImGui.Dummy(new float2(avail, rowH));
            }

            ImGui.Spacing();
            if (!isShort)
                return "";
            return PageText.FuelShort(totalDv, onBoardMs, hasCommitted);
        }

        /// <summary>
        /// The hues of the stages this burn pays from: the first paying stage's own, and the
        /// last paying stage's when the payment crosses stages. False when the first stage is
        /// unknown or has no hue.
        /// </summary>
        public static bool PayerHues(KSA.Vehicle vehicle, StageFuel[] stages, in BurnPay pay,
            out Rgb8 first, out Rgb8? second)
        {
            first = default;
            second = null;
            if (pay.FirstStage < 0 || pay.FirstStage >= stages.Length)
                return false;
            StageHueRange firstRange = StageHues.Of(vehicle, stages[pay.FirstStage].Number);
            if (!firstRange.Any)
                return false;
            first = ColorRules.Stage(firstRange.First);
            if (pay.LastStage != pay.FirstStage && pay.LastStage < stages.Length)
            {
                StageHueRange lastRange = StageHues.Of(vehicle, stages[pay.LastStage].Number);
                if (lastRange.Any)
                    second = ColorRules.Stage(lastRange.First);
            }
            return true;
        }

        /// <summary>
        /// The named payer when every paid burn agrees; "" for none or a mix.
        /// </summary>
        private static string OnePayer(StageFuel[] stages, BurnPay[] pays)
        {
            string payer = "";
            foreach (var p in pays)
            {
                if (p.FirstStage < 0) continue;
                string q = BurnBudget.Payer(stages, p);
                if (payer.Length > 0 && q != payer) return "";
                payer = q;
            }
            return payer;
        }

        /// <summary>
        /// The one burn's words: who pays, the propellant and any shortfall, or
        /// "NO ENGINE DATA" when there is no engine data to weigh it against.
        /// </summary>
        private static string OneBurnLine(bool known, StageFuel[] stages,
            in BurnPay pay)
        {
            if (!known) return "NO ENGINE DATA";
            return PageText.BurnFuelLine(
                pay.FirstStage >= 0 ? BurnBudget.Payer(stages, in pay) : "",
                pay.PropellantKg, pay.ShortMs);
        }
    }
}
