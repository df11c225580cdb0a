/*
 * The console's choosing controls: a row of segments (ChoiceRow), a strip of place tabs
 * (PlaceTabs), a table whose rows are picked (ChoiceTable), and the owner chip and the changed
 * mark drawn beside a row. Each returns the index clicked this frame or -1. Their measuring and
 * painting helpers (SegmentWidths, PlaceTabsFit, Plate, CellMarks, ...) live in ConsoleUi.cs.
 */
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Core;

internal static partial class ConsoleUi
{
    // ====================  segments  ====================

    /// <summary>
    /// A label and one segment per <paramref name="labels"/> entry, the one at
    /// <paramref name="current"/> raised. The segments sit beside the label when they fit there,
    /// else they take the next line whole. A <paramref name="disabled"/> segment cannot be picked;
    /// <paramref name="cards"/> give each segment a card on hover, <paramref name="tip"/> the row;
    /// <paramref name="marks"/> lead each segment with a swatch and tint it while chosen; a
    /// <paramref name="note"/> follows the row as a muted sentence. A click on the current segment
    /// counts only with <paramref name="activeClicks"/>. Returns the segment clicked or -1.
    /// </summary>
    public static int ChoiceRow(string label, string id, ReadOnlySpan<string> labels, int current,
        ReadOnlySpan<bool> disabled = default, ReadOnlySpan<string> cards = default, string note = "",
        string tip = "", bool activeClicks = false, ReadOnlySpan<Rgb8> marks = default)
    {
        SectionRow();
        var room = ConsoleStyle.ContentAvailWidth();
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        var rowTop = origin;
        var beside = label.Length == 0 || ChoiceRowFits(label, labels);
        RowLabel(label, origin);
        _rowLabelEnd = origin.X + (label.Length > 0 ? LabelWidth(label) : 0f);
        if (!beside)
        {
            ImGui.Dummy(new float2(room, rowH));
            origin = ImGui.GetCursorScreenPos();
        }
        var left = beside ? LabelColumn(label) : 0f;
        var width = room - left;

        Span<float> widths = stackalloc float[labels.Length];
        SegmentWidths(labels, width, widths);
        var dl = ImGui.GetWindowDrawList();
        var border = ConsoleStyle.WindowBorderThicknessPx;
        var picked = -1;
        var cardShown = false;
        var x = origin.X + left;
        for (var i = 0; i < labels.Length; i++)
        {
            var pos = new float2(x, origin.Y);
            var size = new float2(widths[i], rowH);
            var off = i < disabled.Length && disabled[i];
            var chosen = i == current;
            bool pressed, hovered;
            ImGui.SetCursorScreenPos(pos);
            using (new ImGuiDisabledScope(off))
            {
                pressed = ImGui.InvisibleButton(labels[i] + "##" + id + i, size);
                hovered = ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled);
            }
            NoteRow(id, i, pos, size);

            Rgb8? mark = i < marks.Length ? marks[i] : null;
            Plate(dl, pos, size, chosen, hovered && !off, ImDrawFlags.None,
                ConsoleStyle.ApplyAlpha(ConsoleStyle.ActiveToolU32), border * 2f,
                tint: chosen && mark is { } hue ? ((Rgb)hue).A(ChosenTint) : null);
            dl.AddRect(pos, pos + size, ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32),
                ConsoleStyle.FrameRoundingPx, ImDrawFlags.None, border);

            ConsoleStyle.PushLabelFont();
            var swatch = mark is null ? 0f : SwatchRoom;
            var shown = FitEllipsis(labels[i], size.X - swatch - 2f * ConsoleWidgets.ComboTextPaddingPx);
            var textW = ImGui.CalcTextSize(shown).X;
            var textX = pos.X + (size.X - textW - swatch) * 0.5f;
            if (mark is { } lead) DrawSwatches(dl, textX, pos.Y + rowH * 0.5f, lead);
            var ink = chosen ? ConsoleStyle.TextPrimaryU32
                : off ? ConsoleStyle.TextMutedU32 : ConsoleStyle.TextLabelU32;
            if (shown.Length > 0)
                dl.AddText(new float2(textX + swatch, pos.Y + (rowH - ImGui.GetFontSize()) * 0.5f),
                    ConsoleStyle.ApplyAlpha(ink, off ? DimScope.Alpha : 1f), shown);
            ConsoleStyle.PopFont();

            if (hovered && i < cards.Length && cards[i].Length > 0)
            {
                Card(labels[i], cards[i]);
                cardShown = true;
            }
            if (pressed && !off && (!chosen || activeClicks)) picked = i;
            x += widths[i];
        }

        ImGui.SetCursorScreenPos(origin);
        ImGui.Dummy(new float2(room, rowH));
        if (!cardShown && tip.Length > 0 && Hovering(rowTop, new float2(rowTop.X + room, origin.Y + rowH)))
            Card(label, tip);
        if (note.Length > 0) MutedWrapped(note);
        if (picked >= 0) ShapeChanged = true;
        return picked;
    }

    // ====================  place tabs  ====================

    /// <summary>
    /// A strip of tabs across the row (after the label when there is one), the one at
    /// <paramref name="index"/> raised and underlined. They shrink to the small face when they do
    /// not fit. <paramref name="dot"/> marks one tab with a dot, <paramref name="dividerAt"/> sets a
    /// divider before that tab, a <paramref name="locks"/> tab is drawn muted (it can still be
    /// opened), and <paramref name="counts"/> shows a count after a tab's name (0 keeps the room,
    /// -1 has none). Returns the tab clicked or -1.
    /// </summary>
    public static int PlaceTabs(string label, string id, ReadOnlySpan<string> labels, int index,
        ReadOnlySpan<string> tips, int dot = -1, int dividerAt = 0, ReadOnlySpan<bool> locks = default,
        ReadOnlySpan<int> counts = default)
    {
        SectionRow();
        var scale = ImGuiHelper.InterfaceScale;
        var room = ConsoleStyle.ContentAvailWidth();
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        RowLabel(label, origin);
        var left = LabelColumn(label);
        var stripW = room - left;

        var countRoom = SmallWidth("99") + 4f * scale;
        var small = !PlaceTabsFit(labels, dividerAt, stripW, counts, countRoom);
        var divider = dividerAt > 0 && dividerAt < labels.Length ? TabDividerRoom : 0f;

        var dl = ImGui.GetWindowDrawList();
        var border = ConsoleStyle.WindowBorderThicknessPx;
        var picked = -1;
        PushTabFont(small);
        try
        {
            var fontH = ImGui.GetFontSize();
            Span<float> textW = stackalloc float[labels.Length];
            var ink = 0f;
            for (var i = 0; i < labels.Length; i++)
            {
                textW[i] = ImGui.CalcTextSize(labels[i]).X + CountRoomOf(counts, i, countRoom);
                ink += textW[i];
            }
            var pad = DockLayout.TabPadding(stripW, ink, labels.Length, divider, scale);

            var x = origin.X + left;
            for (var i = 0; i < labels.Length; i++)
            {
                if (divider > 0f && i == dividerAt)
                {
                    var mid = x + divider * 0.5f;
                    dl.AddLine(new float2(mid, origin.Y + rowH * 0.25f), new float2(mid, origin.Y + rowH * 0.75f),
                        ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32), border);
                    x += divider;
                }
                var pos = new float2(x, origin.Y);
                var size = new float2(textW[i] + pad * 2f, rowH);
                var active = i == index;
                ImGui.SetCursorScreenPos(pos);
                var pressed = ImGui.InvisibleButton(labels[i] + "##" + id + i, size);
                var hovered = ImGui.IsItemHovered();
                NoteRow(id, i, pos, size);
                Plate(dl, pos, size, active, hovered, ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight,
                    ConsoleStyle.ApplyAlpha(ConsoleStyle.ActiveToolU32), border * 2f);

                var locked = i < locks.Length && locks[i];
                var textInk = active ? ConsoleStyle.TextPrimaryU32
                    : locked ? ConsoleStyle.TextMutedU32
                    : hovered ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextLabelU32;
                var textAt = new float2(x + pad, origin.Y + (rowH - fontH) * 0.5f);
                dl.AddText(textAt, ConsoleStyle.ApplyAlpha(textInk), labels[i]);
                var nameEnd = textAt.X + ImGui.CalcTextSize(labels[i]).X;

                if (i < counts.Length && counts[i] > 0)
                {
                    PushSmall();
                    dl.AddText(new float2(nameEnd + 4f * scale, origin.Y + (rowH - ImGui.GetFontSize()) * 0.5f),
                        ConsoleStyle.ApplyAlpha(Palette.Changed.U32), counts[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    ConsoleStyle.PopFont();
                }
                if (i == dot)
                    dl.AddCircleFilled(new float2(nameEnd + 3f * scale, textAt.Y + 2f * scale), 2.5f * scale,
                        Palette.Afc.A(ImGui.GetStyle().Alpha), 0);

                if (hovered && i < tips.Length && tips[i].Length > 0)
                {
                    ConsoleStyle.PopFont();
                    Card(labels[i], tips[i]);
                    PushTabFont(small);
                }
                if (pressed) picked = i;
                x += size.X;
            }
        }
        finally { ConsoleStyle.PopFont(); }

        dl.AddLine(new float2(origin.X + left, origin.Y + rowH), new float2(origin.X + room, origin.Y + rowH),
            ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32), border);
        ImGui.SetCursorScreenPos(origin);
        ImGui.Dummy(new float2(room, rowH));
        if (picked >= 0 && picked != index) ShapeChanged = true;
        return picked;
    }

    // ====================  a table of choices  ====================

    /// <summary>
    /// A table under <paramref name="heads"/> whose rows are picked whole: the row at
    /// <paramref name="selected"/> is washed in AFC's ink. A cell may carry ink marks
    /// (<paramref name="marks"/>; a method mark sets the cell's trailing "(...)" apart) and one or
    /// two swatches (<paramref name="swatches"/>). <paramref name="cards"/> give each row a card on
    /// hover, <paramref name="tip"/> the head. Returns the row clicked or -1.
    /// </summary>
    public static int ChoiceTable(string id, ReadOnlySpan<string> heads, string[][] cells, int selected,
        ReadOnlySpan<string> cards, string tip = "", ReadOnlySpan<TableMark> marks = default,
        ReadOnlySpan<CellSwatch> swatches = default)
    {
        SectionRow();
        var scale = ImGuiHelper.InterfaceScale;
        var room = ConsoleStyle.ContentAvailWidth();
        var origin = ImGui.GetCursorScreenPos();
        var pad = 4f * scale;
        var columns = heads.Length;
        var dl = ImGui.GetWindowDrawList();

        // Each column is as wide as its longest text (head or cell, with its swatches) allows.
        Span<float> longest = stackalloc float[columns];
        Span<float> widths = stackalloc float[columns];
        PushSmall();
        for (var c = 0; c < columns; c++) longest[c] = ImGui.CalcTextSize(heads[c]).X + pad * 2f;
        var headH = ImGui.GetFontSize() + pad;
        ConsoleStyle.PopFont();
        ConsoleStyle.PushValueFont();
        var lineH = ImGui.GetFontSize();
        for (var r = 0; r < cells.Length; r++)
            for (var c = 0; c < columns && c < cells[r].Length; c++)
                longest[c] = Math.Max(longest[c], ImGui.CalcTextSize(cells[r][c]).X
                    + SwatchesRoom(FindSwatch(swatches, r, c)) + pad * 2f);
        ConsoleStyle.PopFont();
        DockLayout.TableColumns(longest, room, widths);

        // The head: small muted names over a hairline.
        PushSmall();
        var x = origin.X;
        for (var c = 0; c < columns; c++)
        {
            dl.AddText(new float2(x + pad, origin.Y + pad * 0.5f), ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32),
                FitEllipsis(heads[c], widths[c] - pad * 2f));
            x += widths[c];
        }
        ConsoleStyle.PopFont();
        dl.AddLine(new float2(origin.X, origin.Y + headH), new float2(origin.X + room, origin.Y + headH),
            ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32), ConsoleStyle.WindowBorderThicknessPx);
        if (tip.Length > 0 && Hovering(origin, origin + new float2(room, headH))) Card("", tip);

        var picked = -1;
        var y = origin.Y + headH + ConsoleStyle.WindowBorderThicknessPx;
        ConsoleStyle.PushValueFont();
        try
        {
            for (var r = 0; r < cells.Length; r++)
            {
                var row = cells[r];
                // The row is as tall as its tallest cell once wrapped into its column.
                var rowH = ConsoleStyle.FrameHeightPx;
                for (var c = 0; c < columns && c < row.Length; c++)
                {
                    CellMarks(marks, r, c, out var methodMark, out _);
                    var cellW = widths[c] - pad * 2f - SwatchesRoom(FindSwatch(swatches, r, c));
                    rowH = Math.Max(rowH, CellHeight(row[c], cellW, methodMark, lineH) + pad);
                }

                var pos = new float2(origin.X, y);
                var size = new float2(room, rowH);
                ImGui.SetCursorScreenPos(pos);
                var name = row.Length > 0 ? row[0] : "";
                var pressed = ImGui.InvisibleButton(name + "##" + id + r, size);
                var hovered = ImGui.IsItemHovered();
                NoteRow(id, r, pos, size);
                if (r == selected)
                    dl.AddRectFilled(pos, pos + size, ConsoleStyle.ApplyAlpha(Palette.Afc.U32At(ChosenTint)), 0f, ImDrawFlags.None);
                else if (hovered)
                    dl.AddRectFilled(pos, pos + size, ConsoleStyle.ApplyAlpha(ConsoleStyle.RowHoverWashU32), 0f, ImDrawFlags.None);

                x = origin.X;
                for (var c = 0; c < columns && c < row.Length; c++)
                {
                    var at = new float2(x + pad, y + pad * 0.5f);
                    var swatch = FindSwatch(swatches, r, c);
                    if (swatch is { } s)
                        at = new float2(at.X + DrawSwatches(dl, at.X, at.Y + lineH * 0.5f, s.Hue, s.Second), at.Y);
                    var cellW = widths[c] - pad * 2f - SwatchesRoom(swatch);
                    var inkMark = CellMarks(marks, r, c, out var methodMark, out var lit);
                    var ink = inkMark is { } m ? InkOf(m) : ConsoleStyle.TextPrimary;
                    var methodInk = ConsoleStyle.ApplyAlpha(lit ? Palette.Afc.U32 : ConsoleStyle.TextMutedU32);
                    if (methodMark && SplitMethod(row[c], out var before, out var method))
                        DrawMethodCell(dl, at, cellW, before, method, in ink, methodInk);
                    else if (ImGui.CalcTextSize(row[c]).X <= cellW)
                        dl.AddText(at, ConsoleStyle.ApplyAlpha(ImGui.ColorConvertFloat4ToU32(in ink)), row[c]);
                    else
                    {
                        // Too wide for its column: the text wraps inside the cell.
                        ImGui.SetCursorScreenPos(at);
                        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + cellW);
                        ImGui.PushStyleColor(ImGuiCol.Text, ink);
                        ImGui.Text(row[c]);
                        ImGui.PopStyleColor();
                        ImGui.PopTextWrapPos();
                    }
                    x += widths[c];
                }

                if (hovered && r < cards.Length && cards[r].Length > 0)
                {
                    ConsoleStyle.PopFont();
                    Card("", cards[r]);
                    ConsoleStyle.PushValueFont();
                }
                if (pressed) picked = r;
                y += rowH;
            }
        }
        finally { ConsoleStyle.PopFont(); }

        ImGui.SetCursorScreenPos(origin);
        ImGui.Dummy(new float2(room, y - origin.Y));
        return picked;
    }

    // ====================  chips and marks  ====================

    /// <summary>
    /// One owner chip: the text in the owner's ink inside a rounded outline of the same ink,
    /// centred on a row of <paramref name="rowH"/>, washed out when <paramref name="dim"/>.
    /// Measures only unless <paramref name="draw"/>; returns the chip's width.
    /// </summary>
    private static float OneChip(ImDrawListPtr dl, float2 at, float rowH, Owner owner, string text, bool dim, bool draw)
    {
        PushChipFont();
        try
        {
            var size = ImGui.CalcTextSize(text);
            var pad = 4f * ImGuiHelper.InterfaceScale;
            var width = size.X + pad * 2f;
            if (!draw) return width;

            var height = Math.Min(rowH, size.Y + pad);
            var min = new float2(at.X, at.Y + (rowH - height) * 0.5f);
            var max = min + new float2(width, height);
            var ink = ConsoleStyle.ApplyAlpha(ChipInk(owner).U32, dim ? DimScope.Alpha : 1f);
            dl.AddRect(min, max, ink, ConsoleStyle.FrameRoundingPx, ImDrawFlags.None, ConsoleStyle.WindowBorderThicknessPx);
            dl.AddText(new float2(min.X + pad, min.Y + (height - size.Y) * 0.5f), ink, text);
            return width;
        }
        finally { ConsoleStyle.PopFont(); }
    }

    /// <summary>The ink of an owner's chip: AFC's own, the stock game's, or plain text for the player.</summary>
    private static Rgb ChipInk(Owner owner) => owner switch
    {
        Owner.Afc => Palette.Afc,
        Owner.Stock or Owner.StockThenAfc => Palette.Stock,
        Owner.Player => Palette.Text,
        _ => Palette.Dim,
    };

    /// <summary>The changed mark: a dot in the changed ink just after <paramref name="x"/>, on the current row's middle.</summary>
    public static void ChangedDotAfter(float x)
    {
        var scale = ImGuiHelper.InterfaceScale;
        var centre = new float2(x + 6f * scale, ConsoleWidgets.RowMin.Y + ConsoleStyle.FrameHeightPx * 0.5f);
        ImGui.GetWindowDrawList().AddCircleFilled(centre, 3f * scale, Palette.Changed.A(ImGui.GetStyle().Alpha), 0);
    }
}
