using System.Numerics;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Canvas;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>Flight-computer console widgets.</summary>
internal static partial class ConsoleUi
{
    // ---- the scale, one value per place it is used ----
    public const float TitleScale = 1.25f;
    public const float AnswerScale = 1.6f;

    // ====================  one-frame answers  ====================
    /// <summary>A control changed shape or state since last frame. The page must draw again
    /// once, or a panel can be left clipped to the height it had.</summary>
    public static bool ShapeChanged;
    private static readonly Dictionary<string, int> _shapes = new();

    /// <summary>Reports each row's name and screen rectangle as it is drawn.</summary>
    internal static Action<string, float2, float2>? RowProbe;

    private static int _dimDepth;

    public static bool LastItemDisabled => (ImGui.Internal.GetItemFlags() & ImGuiItemFlags.Disabled) != 0;

    public static void PushSmall() => ConsoleStyle.PushSignatureFont();

    public static void PushRow() => ConsoleStyle.PushLabelFont();

    public static void PushTitle() => ConsoleStyle.PushLabelFont(TitleScale);

    public static void PushAnswer() => ConsoleStyle.PushLabelFont(AnswerScale);

    public static float LabelWidth(string text)
    {
        ConsoleStyle.PushLabelFont();
        return WidthThenPop(text);
    }

    public static float ValueWidth(string text)
    {
        ConsoleStyle.PushValueFont();
        return WidthThenPop(text);
    }

    public static float SmallWidth(string text)
    {
        PushSmall();
        return WidthThenPop(text);
    }

    private static float WidthThenPop(string text)
    {
        var width = ImGui.CalcTextSize(text).X;
        ConsoleStyle.PopFont();
        return width;
    }

    public static bool Hovering(float2 min, float2 max)
        => ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows) && ImGui.IsMouseHoveringRect(min, max, true);

    public static float4 WarnInk => Palette.Warn.F4;

    public static void NoteShape(string id, int state)
    {
        if (_shapes.TryGetValue(id, out var was) && was != state) ShapeChanged = true;
        _shapes[id] = state;
    }

    public static void NoteRow(string name, float2 min, float2 size) => RowProbe?.Invoke(name, min, min + size);

    public static void NoteRow(string id, int index, float2 min, float2 size)
        => RowProbe?.Invoke(id + "#" + index, min, min + size);

    public static void NoteItem(string name) => RowProbe?.Invoke(name, ImGui.GetItemRectMin(), ImGui.GetItemRectMax());

    public static float RowGapPx => ConsoleWidgets.MinRowGapPx;

    private static float SectionGapPx => 8f * ImGuiHelper.InterfaceScale;

    /// <summary>The first warning this page drew since it was last cleared.</summary>
    public static string PageWarning { get; private set; } = "";

    // ====================  the row budget  ====================
    /// <summary>How many rows each group drew when it last closed.</summary>
    private static readonly Dictionary<string, int> _sectionRows = new();
    private static string _sectionKey = "";
    private static string? _sectionHead;
    private static int _sectionCount;
    private static bool _keepSectionHead;

    /// <summary>Forgets every fold, section count, held card and typed time.</summary>
    public static void ResetRows()
    {
        _folds.Clear();
        _shapes.Clear();
        _sectionRows.Clear();
        _sectionKey = "";
        _sectionHead = null;
        _timeEdits.Clear();
        _heldCard = "";
        PageWarning = "";
        _revealPlan = false;
        PlanFormBeside = false;
        _keepSectionHead = false;
    }

    public static void OpenFold(string id) => _folds[id] = true;

    public static bool FoldIsOpen(string id, bool openByDefault = false)
        => _folds.TryGetValue(id, out var open) ? open : openByDefault;

    public static void ForgetFold(string id) => _folds.Remove(id);

    // ========================  the settings page  =========================
    /// <summary>The gap between a fold's name and its shut detail.</summary>
    private static float FoldDetailGap => 12f * ImGuiHelper.InterfaceScale;
    private static readonly Dictionary<string, bool> _folds = new();
    /// <summary>Times kept as typed until they parse.</summary>
    private static readonly Dictionary<string, string> _timeEdits = new();

    private static readonly Func<string, float> MeasureText = text => ImGui.CalcTextSize(text).X;
    private static string _heldCard = "";

    private const float CardLines = 28f;
    private static float _rowLabelEnd;
    private const float ChosenTint = 0.13f;

    private const float TrackW = 1.1538461f;
    private const float TrackH = 0.61538464f;
    private const float KnobW = 0.42307693f;
    private const float KnobH = 0.3846154f;
    private const float KnobInset = 0.07692308f;

    // ---------- the line under the items ----------
    /// <summary>Set when the Flight Plan fold opens; the fold scrolls itself into view next frame.</summary>
    private static bool _revealPlan;

    /// <summary>Set by the caller when the Flight Plan form rides beside its column; then
    /// opening it scrolls nothing.</summary>
    public static bool PlanFormBeside;

    /// <summary>The card rides beside the docked panels. <see langword="false"/> and ImGui
    /// places it as usual.</summary>
    private static bool _cardsBeside;
    private static float _cardsLeft, _cardsRight;
    private static long _cardsFrame, _heldCardFrame;
    private static float _heldCardY;

    /// <summary>Called whenever a card is placed.</summary>
    internal static Action? CardProbe;

    public static void CardsBeside(float left, float right)
    {
        _cardsBeside = true;
        _cardsLeft = left;
        _cardsRight = right;
        _cardsFrame++;
    }

    /// <summary>Moves only the left edge the cards keep clear of.</summary>
    public static void CardsLeftEdge(float left) => _cardsLeft = left;

    /// <summary>Cards go back to ImGui's own placement.</summary>
    public static void CardsFree() => _cardsBeside = false;

    private static void PlaceCard(ReadOnlySpan<char> text)
    {
        CardProbe?.Invoke();
        if (!_cardsBeside) return;

        var mouseY = ImGui.GetMousePos().Y;
        var rowH = ConsoleStyle.FrameHeightPx;

        // The same card held from the last frame keeps its place; a new one starts half a
        // row above the mouse.
        if (_heldCardFrame + 1 >= _cardsFrame && _heldCard.AsSpan().SequenceEqual(text)) mouseY = _heldCardY;
        else { mouseY -= rowH * 0.5f; _heldCard = text.ToString(); }
        _heldCardY = mouseY;
        _heldCardFrame = _cardsFrame;

        var viewport = ImGui.GetMainViewport();
        var screenLeft = viewport.WorkPos.X;
        var screenRight = screenLeft + viewport.WorkSize.X;
        var workMiddleY = viewport.WorkPos.Y + viewport.WorkSize.Y * 0.5f;

        ConsoleStyle.PushValueFont();
        var cardW = ImGui.GetFontSize() * CardLines + ConsoleStyle.ScaledWindowPaddingPx.X * 2f;
        ConsoleStyle.PopFont();

        if (DockLayout.CardBeside(_cardsLeft, _cardsRight, screenLeft, screenRight,
                workMiddleY, mouseY, rowH, cardW, 8f * ImGuiHelper.InterfaceScale) is { } p)
        {
            ImGui.SetNextWindowPos(new float2(p.X, p.Y), ImGuiCond.Always, new float2(p.PivotX, p.PivotY));
        }
    }

    public static void Tooltip(ReadOnlySpan<char> text)
    {
        ConsoleStyle.EnsureInitialized();
        PlaceCard(text);
        ImGui.PushStyleVar(ImGuiStyleVar.Alpha, 1f);
        ImGui.PushStyleColor(ImGuiCol.PopupBg, ConsoleStyle.PanelRaised);
        ImGui.PushStyleColor(ImGuiCol.Border, ConsoleStyle.Frame);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, ConsoleWidgets.TooltipRoundingPx);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, ConsoleStyle.WindowBorderThicknessPx);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, ConsoleStyle.ScaledWindowPaddingPx);
        if (ImGui.BeginTooltip())
        {
            CardBody(text);
            ImGui.EndTooltip();
        }
        ImGui.PopStyleVar(4);
        ImGui.PopStyleColor(2);
    }

    private static void CardBody(ReadOnlySpan<char> text)
    {
        ConsoleStyle.PushValueFont();
        ImGui.PushStyleColor(ImGuiCol.Text, ConsoleStyle.TextLabel);
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * CardLines);
        ImGui.Text(text);
        ImGui.PopTextWrapPos();
        ImGui.PopStyleColor();
        ConsoleStyle.PopFont();
    }

    /// <summary>A hover card with a title; without one it is a plain tooltip.</summary>
    public static void Card(string title, string body)
    {
        if (title.Length == 0)
        {
            Tooltip(body);
            return;
        }
        ImGui.PushStyleVar(ImGuiStyleVar.Alpha, 1f);
        try
        {
            if (!BeginPlacedCard(title, body)) return;
            try { CardBody(body); }
            finally { ConsoleWidgets.EndTooltipCard(); }
        }
        finally { ImGui.PopStyleVar(); }
    }

    public static bool BeginPlacedCard(string title, ReadOnlySpan<char> key)
    {
        PlaceCard(key);
        return ConsoleWidgets.BeginTooltipCard(EscapeFormat(title.ToUpperInvariant()), ImGui.GetFontSize() * 14f);
    }

    // ========================  instruments  =========================

    /// <summary>
    /// The text-field width, everywhere one is read: wide enough for a ten-digit field.
    /// </summary>
    public static float FieldWidth => 110f * ImGuiHelper.InterfaceScale;

    public static void Gap() => ImGui.Dummy(new float2(0f, 4f * ImGuiHelper.InterfaceScale));

    private static void PushWrapAtEdge()
        => ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + Math.Max(1f, ConsoleStyle.ContentAvailWidth()));

    public static string BreakSentence(string text, float width)
        => SentenceWrap.Break(text, Math.Max(1f, width - 1f), MeasureText);

    public static void Sentence(ReadOnlySpan<char> text, in float4 ink)
    {
        ConsoleStyle.PushValueFont();
        PushWrapAtEdge();
        ImGui.PushStyleColor(ImGuiCol.Text, ink);
        ImGui.Text(BreakSentence(text.ToString(), ConsoleStyle.ContentAvailWidth()));
        ImGui.PopStyleColor();
        ImGui.PopTextWrapPos();
        ConsoleStyle.PopFont();
    }

    /// <summary>Keeps the height a sentence would take, without drawing it.</summary>
    public static void SentenceRoom(string text)
    {
        ConsoleStyle.PushValueFont();
        var height = ImGui.CalcTextSize(BreakSentence(text, ConsoleStyle.ContentAvailWidth())).Y;
        ConsoleStyle.PopFont();
        ImGui.Dummy(new float2(0f, height));
    }

    /// <summary>A sentence led by one or two colour swatches.</summary>
    public static void StageSentence(ReadOnlySpan<char> text, in float4 ink, Rgb8? first, Rgb8? second = null)
    {
        if (first is null)
        {
            Sentence(text, in ink);
            return;
        }
        var at = ImGui.GetCursorScreenPos();
        ConsoleStyle.PushValueFont();
        var midY = at.Y + ImGui.GetFontSize() * 0.5f;
        ConsoleStyle.PopFont();
        ImGui.SetCursorScreenPos(new float2(at.X + DrawSwatches(ImGui.GetWindowDrawList(), at.X, midY, first, second), at.Y));
        Sentence(text, in ink);
    }

    private static float SwatchSide => 8f * ImGuiHelper.InterfaceScale;

    public static float SwatchRoom => SwatchSide + 4f * ImGuiHelper.InterfaceScale;

    public static float DrawSwatches(ImDrawListPtr dl, float x, float midY, Rgb8? first, Rgb8? second = null)
    {
        var width = 0f;
        if (first is { } a) width += OneSwatch(dl, x + width, midY, a);
        if (second is { } b) width += OneSwatch(dl, x + width, midY, b);
        return width;
    }

    private static float OneSwatch(ImDrawListPtr dl, float x, float midY, Rgb8 hue)
    {
        dl.AddRectFilled(new float2(x, midY - SwatchSide * 0.5f), new float2(x + SwatchSide, midY + SwatchSide * 0.5f),
            ConsoleStyle.ApplyAlpha(((Rgb)hue).U32), 1f, ImDrawFlags.None);
        return SwatchRoom;
    }

    public static void Muted(ReadOnlySpan<char> text) => Sentence(text, in ConsoleStyle.TextMuted);

    public static void Positive(ReadOnlySpan<char> text)
    {
        ConsoleStyle.PushValueFont();
        ImGui.TextColored(ConsoleStyle.Positive, text);
        ConsoleStyle.PopFont();
    }

    public static void Warning(ReadOnlySpan<char> text) => Sentence(text, WarnInk);

    public static void DangerWrapped(string text) => FormattedWrapped(text, in ConsoleStyle.Danger);

    public static void ClearPageWarning() => PageWarning = "";

    /// <summary>A warning; the first one drawn also becomes the page's warning.</summary>
    public static void WarningWrapped(string text)
    {
        if (PageWarning.Length == 0) PageWarning = text.Replace("%%", "%");
        FormattedWrapped(text, WarnInk);
    }

    public static void AdviceWrapped(string text) => FormattedWrapped(text, WarnInk);

    private static void FormattedWrapped(string text, in float4 ink)
    {
        PushWrapAtEdge();
        ImGui.PushStyleColor(ImGuiCol.Text, ink);
        ImGui.TextWrapped(BreakSentence(text, ConsoleStyle.ContentAvailWidth()));
        ImGui.PopStyleColor();
        ImGui.PopTextWrapPos();
    }

    public static void MutedWrapped(string text) => FormattedWrapped(text, in ConsoleStyle.TextMuted);

    public static void MutedNote(string text, string card)
    {
        FormattedWrapped(text, in ConsoleStyle.TextMuted);
        if (card.Length > 0 && ImGui.IsItemHovered()) Tooltip(card);
    }

    public static DimScope Dim(bool on) => new(on);

    public static void SectionHead(string label, string detail = "") => Head(label, detail, null, out _);

    /// <summary>A section heading with a button at its right end.</summary>
    public static bool SectionHeadButton(string label, string detail, string verb, string id, string tip)
    {
        var room = Head(label, detail, verb, out var buttonW);
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        ImGui.SetCursorScreenPos(new float2(origin.X + room - buttonW, origin.Y));
        var pressed = ConsoleWidgets.Button(verb, id, default);
        if (tip.Length > 0 && ImGui.IsItemHovered()) Tooltip(tip);
        ImGui.SetCursorScreenPos(origin);
        ImGui.Dummy(new float2(room, rowH));
        return pressed;
    }

    private static float Head(string label, string detail, string? verb, out float buttonW)
    {
        ConsoleStyle.EnsureInitialized();
        ImGui.Dummy(new float2(0f, SectionGapPx));
        var title = label.ToUpperInvariant();
        var room = ConsoleStyle.ContentAvailWidth();
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        buttonW = verb == null ? 0f : ConsoleWidgets.ButtonWidth(verb);

        ConsoleStyle.PushLabelFont();
        var fontH = ImGui.GetFontSize();
        var titleW = ImGui.CalcTextSize(title).X;
        if (verb != null)
        {
            ImGui.GetWindowDrawList().AddText(new float2(origin.X, origin.Y + (rowH - fontH) * 0.5f),
                ConsoleStyle.ApplyAlpha(ConsoleStyle.TextPrimaryU32), title);
        }
        else
        {
            ImGui.TextColored(ConsoleStyle.TextPrimary, EscapeFormat(title));
        }
        ConsoleStyle.PopFont();

        if (verb != null)
            HeadTail(origin.X + titleW, origin.Y + rowH * 0.5f, origin.X + room - buttonW - ConsoleWidgets.RegionHeaderRuleGapPx, detail);
        else
            HeadTail(origin.X + titleW, origin.Y + fontH * 0.5f, origin.X + room, detail);
        return room;
    }

    /// <summary>A heading's detail in small muted text, then a hairline to <paramref name="to"/>.</summary>
    private static void HeadTail(float textEnd, float midY, float to, string detail)
    {
        var dl = ImGui.GetWindowDrawList();
        var gap = ConsoleWidgets.RegionHeaderRuleGapPx;
        var x = textEnd + gap;
        if (detail.Length > 0)
        {
            PushSmall();
            var shown = FitEllipsis(detail, to - x);
            if (shown.Length > 0)
            {
                dl.AddText(new float2(x, midY - ImGui.GetFontSize() * 0.5f),
                    ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), shown);
                x += ImGui.CalcTextSize(shown).X + gap;
            }
            ConsoleStyle.PopFont();
        }
        if (to > x)
        {
            dl.AddLine(new float2(x, midY), new float2(to, midY),
                ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32), ConsoleStyle.WindowBorderThicknessPx);
        }
    }

    // ====================  the row list  ====================
    /// <summary>How many rows were drawn, shown or not.</summary>
    public static long RowsDrawn { get; private set; }

    /// <summary>Opens a group. The heading is drawn with the group's first shown row, so a
    /// group that draws nothing this frame draws no empty heading.</summary>
    public static void BeginSection(string key, string head)
    {
        EndSection();
        _sectionKey = key;
        _sectionHead = head;
        _sectionCount = 0;
    }

    /// <summary>Closes the open group and remembers how many rows it drew.</summary>
    public static void EndSection()
    {
        if (_sectionKey.Length > 0) _sectionRows[_sectionKey] = _sectionCount;
        _sectionKey = "";
        _sectionHead = null;
    }

    /// <summary>Keeps a group's heading even when the group has a single row.</summary>
    public static void KeepSectionHead(bool on) => _keepSectionHead = on;

    /// <summary>Counts a row, and draws the open group's heading before its first row.</summary>
    public static void SectionRow()
    {
        RowsDrawn++;
        if (_sectionKey.Length == 0) return;
        _sectionCount++;
        if (_sectionHead == null) return;
        var head = _sectionHead;
        _sectionHead = null;
        // A group of one is its own heading.
        if (!_keepSectionHead && _sectionRows.TryGetValue(_sectionKey, out var rows) && rows <= 1) return;
        SectionHead(head);
    }

    /// <summary>
    /// A label and its value on one row. A value too wide for the row follows below it as a
    /// sentence; without a label the value is a sentence.
    /// </summary>
    public static void Readout(ReadOnlySpan<char> key, ReadOnlySpan<char> value)
        => Readout(key, value, ConsoleStyle.TextPrimary);

    public static void Readout(ReadOnlySpan<char> key, ReadOnlySpan<char> value, in float4 ink, bool properName = false)
    {
        SectionRow();
        if (key.Length == 0)
        {
            Sentence(value, in ink);
            return;
        }

        var fullWidth = ConsoleStyle.ContentAvailWidth();
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        var dl = ImGui.GetWindowDrawList();
        ConsoleStyle.PushValueFont();
        var y = origin.Y + (rowH - ImGui.GetFontSize()) * 0.5f;

        var title = properName ? key : Upper(key);
        var labelW = ImGui.CalcTextSize(title).X;
        var valueW = ImGui.CalcTextSize(value).X;
        var fits = labelW + ConsoleWidgets.ReadoutColumnGapPx + valueW <= fullWidth;
        if (labelW <= fullWidth)
        {
            dl.AddText(new float2(origin.X, y), ConsoleStyle.ApplyAlpha(ConsoleStyle.TextLabelU32), title);
        }
        else
        {
            FitText(origin, fullWidth, rowH, title.ToString(), ConsoleStyle.ApplyAlpha(ConsoleStyle.TextLabelU32));
        }
        if (fits && !value.IsEmpty)
        {
            // the value ends at the row's right edge
            dl.AddText(new float2(origin.X + fullWidth - valueW, y), ConsoleStyle.ApplyAlpha(ImGui.ColorConvertFloat4ToU32(in ink)), value);
        }

        ConsoleStyle.PopFont();
        ImGui.Dummy(new float2(fullWidth, rowH));
        if (!fits) Sentence(value, in ink);
    }

    /// <summary>
    /// The text in capitals; copied only when it holds a lower-case letter.
    /// </summary>
    private static ReadOnlySpan<char> Upper(ReadOnlySpan<char> text)
    {
        foreach (var c in text)
            if (char.IsLower(c)) return text.ToString().ToUpperInvariant().AsSpan();
        return text;
    }

    public static float LabelColumnWidth => 90f * ImGuiHelper.InterfaceScale;

    private static float LabelColumn(string label) => label.Length == 0 ? 0f
        : Math.Max(ConsoleUi.LabelColumnWidth, ConsoleUi.LabelWidth(label) + ImGui.GetStyle().ItemSpacing.X);

    /// <summary>
    /// A row's label, drawn at <paramref name="origin"/> and centred on the row's height.
    /// </summary>
    private static void RowLabel(string label, float2 origin)
    {
        if (label.Length == 0) return;
        ConsoleStyle.PushLabelFont();
        var height = ImGui.GetFontSize();
        var dl = ImGui.GetWindowDrawList();
        var place = origin + new float2(0f, (ConsoleStyle.FrameHeightPx - height) * 0.5f);
        dl.AddText(place, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextLabelU32), label);
        ConsoleStyle.PopFont();
    }

    public static void BeginRow(ReadOnlySpan<char> label, float controlWidth = 0f,
        uint? labelInk = null, Rgb8? leadSwatch = null)
    {
        SectionRow();
        var gutter = ConsoleWidgets.RowLabelInsetPx;
        var rowPos = ImGui.GetCursorScreenPos();
        ImGui.SetCursorScreenPos(new float2(rowPos.X - gutter, rowPos.Y));
        ConsoleWidgets.BeginRow(" ");
        var rowEnd = ImGui.GetCursorScreenPos().X + ConsoleWidgets.RowControlWidth;

        RowProbe?.Invoke(label.ToString(), rowPos, new float2(rowEnd, rowPos.Y + ConsoleStyle.FrameHeightPx));

        // the label column runs from the row's left edge to where the control column
        // starts, so the label never runs under its control
        var controlColumn = rowEnd - (controlWidth > 0f ? controlWidth : ConsoleWidgets.RowControlWidth);
        var labelRoom = controlColumn - ConsoleWidgets.MinControlGapPx - rowPos.X;

        if (label.Length == 0) { _rowLabelEnd = rowPos.X; return; }

        if (leadSwatch is { } lead)
        {
            var shown = DrawSwatches(ImGui.GetWindowDrawList(), rowPos.X,
                rowPos.Y + ConsoleStyle.FrameHeightPx * 0.5f, lead);
            rowPos = new float2(rowPos.X + shown, rowPos.Y);
            labelRoom -= shown;
        }

        ConsoleStyle.PushLabelFont();
        var labelPos = new float2(rowPos.X,
            rowPos.Y + (ConsoleStyle.FrameHeightPx - ImGui.GetFontSize()) * 0.5f);
        var ink = ConsoleStyle.ApplyAlpha(labelInk ?? ConsoleStyle.TextLabelU32);
        var wide = ImGui.CalcTextSize(label).X;
        if (wide <= labelRoom)
        {
            _rowLabelEnd = rowPos.X + wide;
            ImGui.GetWindowDrawList().AddText(labelPos, ink, label);
            ConsoleStyle.PopFont();
            return;
        }

        // Too long for the room this row gives it: shorten, and hover shows the whole.
        _rowLabelEnd = rowPos.X + labelRoom;
        var full = label.ToString();
        var part = FitEllipsis(full, labelRoom);
        if (part.Length > 0)
        {
            ImGui.GetWindowDrawList().AddText(labelPos, ink, part);
        }
        ConsoleStyle.PopFont();
        if (ConsoleWidgets.RowHovered) Tooltip(full);
    }

    /// <summary>Swatches drawn just after the current row's label.</summary>
    public static void SwatchAfterLabel(Rgb8? first, Rgb8? second = null)
    {
        DrawSwatches(ImGui.GetWindowDrawList(), _rowLabelEnd + 6f * ImGuiHelper.InterfaceScale,
            ConsoleWidgets.RowMin.Y + ConsoleStyle.FrameHeightPx * 0.5f, first, second);
    }

    /// <summary>
    /// One dim line between the row's label and its control, drawn only if it fits whole
    /// beside a control of <paramref name="controlWidth"/>. Call this between
    /// <see cref="BeginRow"/> and <see cref="EndRow"/>.
    /// </summary>
    public static bool RowDetail(string text, float controlWidth)
    {
        var style = ImGui.GetStyle();
        var spacing = style.ItemSpacing.X;
        var left = _rowLabelEnd + spacing;
        var right = ImGui.GetCursorScreenPos().X + ConsoleWidgets.RowControlWidth - controlWidth - spacing;

        PushSmall();
        var shown = FoldRules.WholeOrNone(text, right - left, MeasureText);
        if (shown.Length > 0)
        {
            var dl = ImGui.GetWindowDrawList();
            var y = ConsoleWidgets.RowMin.Y + (ConsoleStyle.FrameHeightPx - ImGui.GetFontSize()) * 0.5f;
            dl.AddText(new float2(left, y), ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), shown);
        }
        ConsoleStyle.PopFont();
        return shown.Length > 0;
    }

    /// <summary>
    /// Closes the row and leaves the cursor below it.
    /// </summary>
    public static void EndRow()
    {
        var frameMin = ConsoleWidgets.RowMin;
        ConsoleWidgets.EndRow();
        ImGui.SetCursorScreenPos(frameMin);
        ImGui.Dummy(new float2(0f, ConsoleStyle.FrameHeightPx));
    }

    /// <summary>Moves the cursor so a control of <paramref name="width"/> ends at the row's right edge.</summary>
    public static void RowRight(float width)
    {
        var origin = ImGui.GetCursorScreenPos();
        ImGui.SetCursorScreenPos(new float2(origin.X + ConsoleWidgets.RowControlWidth - width, origin.Y));
    }

    /// <summary>
    /// The row's checkbox; under a dimmed scope it is drawn as a switch at the row's right edge.
    /// </summary>
    public static bool RowCheckbox(ReadOnlySpan<char> id, ref bool value)
    {
        if (_dimDepth == 0) return ConsoleWidgets.Checkbox(id, ref value);
        RowRight(SwitchWidth(""));
        return Switch("", "##" + id.ToString(), ref value, "");
    }

    /// <summary>A stepped field's width: its box plus one button either side.</summary>
    public static float StepFieldWidth => 90f * ImGuiHelper.InterfaceScale + 2f * (ConsoleStyle.FrameHeightPx + ImGui.GetStyle().ItemInnerSpacing.X);

    /// <summary>A value to two digits: the throttle area, the gimbal limit. Wide enough for "100.00%".</summary>
    public static float ShortFieldWidth => 80f * ImGuiHelper.InterfaceScale;

    /// <summary>
    /// Right-aligns the next item at <see cref="FieldWidth"/>.
    /// </summary>
    public static void RowField()
    {
        RowRight(FieldWidth);
        ImGui.SetNextItemWidth(FieldWidth);
    }

    /// <summary>What one unit costs a row's value column, so a page can ask before it draws.</summary>
    public static float UnitRoom(string unit) => SmallWidth(unit) + UnitGap;

    /// <summary>Gap before a unit so the digits never read as one number with the suffix.</summary>
    private static float UnitGap => 4f * ImGuiHelper.InterfaceScale;

    /// <summary>
    /// Right-aligns the next item at <paramref name="field"/> and draws its unit after it in
    /// small muted text.
    /// </summary>
    public static void RowFieldUnit(float field, string unit)
    {
        RowRight(field + UnitRoom(unit));
        var start = ImGui.GetCursorScreenPos();
        PushSmall();
        var dl = ImGui.GetWindowDrawList();
        var at = new float2(start.X + field + UnitGap,
            start.Y + (ConsoleStyle.FrameHeightPx - ImGui.GetFontSize()) * 0.5f);
        dl.AddText(at, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), unit);
        ConsoleStyle.PopFont();
        ImGui.SetNextItemWidth(field);
    }

    public static bool LabelFits(string label, float controlWidth)
        => LabelWidth(label) <= ConsoleStyle.ContentAvailWidth() - controlWidth - ConsoleWidgets.MinControlGapPx;

    /// <summary>
    /// Opens the row's combo with its preview shortened to fit; the whole preview shows on hover.
    /// Under a dimmed scope the combo is drawn opaque and then washed over.
    /// </summary>
    public static bool BeginCombo(ReadOnlySpan<char> id, string preview)
    {
        var previewRoom = ConsoleWidgets.RowControlWidth - ConsoleWidgets.ComboTextPaddingPx * 2f
            - ConsoleStyle.FrameHeightPx * 0.35f;
        ConsoleStyle.PushValueFont();
        var shown = FitEllipsis(preview, previewRoom);
        ConsoleStyle.PopFont();

        var elide = _dimDepth > 0;
        var at = ImGui.GetCursorScreenPos();
        if (elide) ImGui.PushStyleVar(ImGuiStyleVar.Alpha, 1f);
        var open = ConsoleWidgets.BeginComboControl(id, shown);
        if (elide)
        {
            ImGui.PopStyleVar();
            var dl = ImGui.GetWindowDrawList();
            var end = at + new float2(ConsoleWidgets.RowControlWidth, ConsoleStyle.FrameHeightPx);
            dl.AddRectFilled(at, end, ConsoleStyle.ApplyAlpha(ConsoleStyle.PanelU32, 0.45f), ConsoleStyle.FrameRoundingPx, ImDrawFlags.None);
        }
        if (!open && shown != preview && ConsoleWidgets.RowHovered) Tooltip(preview);
        return open;
    }

    private static float TabDividerRoom => 13f * ImGuiHelper.InterfaceScale;

    private static void PushTabFont(bool small)
    {
        if (small)
        {
            PushSmall();
            return;
        }
        ConsoleStyle.PushLabelFont();
    }

    /// <summary>A tab's ground: raised and underlined when active, washed when hovered.</summary>
    private static void Plate(ImDrawListPtr dl, float2 pos, float2 size, bool active, bool hovered, ImDrawFlags corners,
        uint underlineInk, float underlineH, bool raised = true, ImColor8? tint = null)
    {
        var rounding = ConsoleStyle.FrameRoundingPx;
        if (active)
        {
            if (raised) dl.AddRectFilled(pos, pos + size, ConsoleStyle.ApplyAlpha(ConsoleStyle.PanelRaisedU32), rounding, corners);
            if (tint is { } wash) dl.AddRectFilled(pos, pos + size, wash, rounding, corners);
            dl.AddRectFilled(new float2(pos.X, pos.Y + size.Y - underlineH), pos + size, underlineInk, 0f, ImDrawFlags.None);
            return;
        }
        if (hovered) dl.AddRectFilled(pos, pos + size, ConsoleStyle.ApplyAlpha(ConsoleStyle.RowHoverWashU32), rounding, corners);
    }

    private static float CountRoomOf(ReadOnlySpan<int> counts, int tab, float room)
        => tab >= counts.Length || counts[tab] < 0 ? 0f : room;

    private static bool PlaceTabsFit(ReadOnlySpan<string> tabs, int dividerAt, float room, ReadOnlySpan<int> counts, float countRoom)
    {
        var ink = 0f;
        for (var i = 0; i < tabs.Length; i++) ink += LabelWidth(tabs[i]) + CountRoomOf(counts, i, countRoom);
        return ink + 2f * ImGuiHelper.InterfaceScale * DockLayout.TabGaps(tabs.Length)
            + (dividerAt > 0 ? TabDividerRoom : 0f) <= room;
    }

    /// <summary>Whether every segment fits beside the label at its own width.</summary>
    public static bool ChoiceRowFits(string label, ReadOnlySpan<string> segments)
    {
        var room = ConsoleStyle.ContentAvailWidth() - LabelColumn(label);
        var ink = 0f;
        foreach (var segment in segments) ink += LabelWidth(segment) + 2f * ConsoleWidgets.ComboTextPaddingPx;
        return ink <= room;
    }

    /// <summary>One button per <paramref name="segments"/> entry to fill <paramref name="width"/>, wider than its words to do it.</summary>
    private static void SegmentWidths(ReadOnlySpan<string> segments, float width, Span<float> widths)
    {
        Span<float> words = stackalloc float[segments.Length];
        for (var i = 0; i < segments.Length; i++) words[i] = LabelWidth(segments[i]);
        DockLayout.SegmentWidths(words, width, ConsoleWidgets.ComboTextPaddingPx, widths);
    }

    private static TableInk? CellMarks(ReadOnlySpan<TableMark> marks,
        int row, int column, out bool method, out bool lit)
    {
        TableInk? first = null;
        lit = method = false;
        foreach (var mark in marks)
        {
            if (mark.Row != row || mark.Column != column) continue;
            if (mark.Ink is TableInk.Method or TableInk.MethodDim) method = true;
            else first ??= mark.Ink;
            if (mark.Ink == TableInk.Method) lit = true;
        }
        return first;
    }

    private static float4 InkOf(TableInk ink) => ink switch
    {
        TableInk.Danger => ConsoleStyle.Danger,
        TableInk.DangerDim => Palette.BadDim.F4,
        TableInk.DangerOnBand => Palette.BadOnBand.F4,
        TableInk.WarnDim => Palette.WarnDim.F4,
        TableInk.WarnOnBand => Palette.WarnOnBand.F4,
        TableInk.Stock => Palette.Stock.F4,
        TableInk.Afc => Palette.Afc.F4,
        _ => ConsoleUi.WarnInk,
    };

    /// <summary>
    /// Splits a cell at its last <c>(</c>: the text before it and the method from it on.
    /// A <c>(</c> at the very start does not count.
    /// </summary>
    private static bool SplitMethod(string cell, out string before, out string method)
    {
        var at = cell.LastIndexOf('(');
        before = at > 0 ? cell[..at] : "";
        method = at > 0 ? cell[at..] : "";
        return at > 0;
    }

    /// <summary>The measured height of the cell the draw below will leave in its column.</summary>
    private static float CellHeight(string cell, float width, bool methodMark, float lineH)
    {
        if (methodMark && ImGui.CalcTextSize(cell).X > width
            && SplitMethod(cell, out var before, out _))
        {
            return ImGui.CalcTextSize(before.TrimEnd(), default, width).Y + lineH;
        }
        return ImGui.CalcTextSize(cell, default, width).Y;
    }

    /// <summary>The text in its ink, the method after it in its own.</summary>
    private static void DrawMethodCell(ImDrawListPtr dl, float2 at, float width,
        string before, string method, in float4 ink, uint methodInk)
    {
        var onFirst = ImGui.CalcTextSize(before).X;
        if (onFirst + ImGui.CalcTextSize(method).X <= width)
        {
            dl.AddText(at, ConsoleStyle.ApplyAlpha(ImGui.ColorConvertFloat4ToU32(in ink)), before);
            dl.AddText(at + new float2(onFirst, 0f), methodInk, method);
            return;
        }

        // Too wide for one line: the text wraps inside the cell and the method goes below it.
        var text = before.TrimEnd();
        ImGui.SetCursorScreenPos(at);
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + width);
        ImGui.PushStyleColor(ImGuiCol.Text, ink);
        ImGui.Text(text);
        ImGui.PopStyleColor();
        ImGui.PopTextWrapPos();
        dl.AddText(at + new float2(0f, ImGui.CalcTextSize(text, default, width).Y), methodInk, method);
    }

    private static CellSwatch? FindSwatch(ReadOnlySpan<CellSwatch> swatches, int row, int column)
    {
        foreach (var swatch in swatches)
            if (swatch.Row == row && swatch.Column == column) return swatch;
        return null;
    }

    /// <summary>The room a cell's one or two swatches take.</summary>
    private static float SwatchesRoom(CellSwatch? swatch)
        => swatch is { } s ? SwatchRoom * (s.Second is null ? 1f : 2f) : 0f;

    /// <summary>
    /// Leaves room for one line of small text.
    /// </summary>
    public static void ChainRowRoom()
    {
        PushSmall();
        var side = ImGui.GetFontSize() + 4f * ImGuiHelper.InterfaceScale;
        ConsoleStyle.PopFont();
        ImGui.Dummy(new float2(0f, side));
    }

    /// <summary>A button filled in the danger colour.</summary>
    public static bool StopButton(string label, string id, float2 size) => FilledLabelButton(label, id, size, stop: true);

    /// <summary>
    /// A button outlined in panel ink, without the danger fill of <see cref="StopButton"/>.
    /// </summary>
    public static bool BandButton(string label, string id, float2 size) => FilledLabelButton(label, id, size, stop: false);
    /// <param name="label">The button's text, shown in panel ink.</param>
    private static bool FilledLabelButton(string label, string id, float2 size, bool stop)
    {
        if (stop) ConsoleStyle.EnsureInitialized();
        var origin = ImGui.GetCursorScreenPos();
        var end = origin + size;
        var pressed = ImGui.InvisibleButton(id, size);
        var dl = ImGui.GetWindowDrawList();
        if (stop) dl.AddRectFilled(origin, end, ConsoleStyle.ApplyAlpha(ConsoleStyle.DangerU32),
            ConsoleStyle.FrameRoundingPx, ImDrawFlags.None);
        if (ImGui.IsItemHovered()) dl.AddRectFilled(origin, end, ConsoleStyle.ApplyAlpha(ConsoleStyle.ButtonHoverLightenU32),
            ConsoleStyle.FrameRoundingPx, ImDrawFlags.None);
        if (!stop) dl.AddRect(origin, end, ConsoleStyle.ApplyAlpha(ConsoleStyle.PanelU32),
            ConsoleStyle.FrameRoundingPx, ImDrawFlags.None, 1.5f * ImGuiHelper.InterfaceScale);

        ConsoleStyle.PushLabelFont();
        dl.AddText(origin + (size - ImGui.CalcTextSize(label)) * 0.5f, ConsoleStyle.ApplyAlpha(ConsoleStyle.PanelU32), label);
        ConsoleStyle.PopFont();
        return pressed;
    }

    /// <summary>A text link: plain text with a hairline under it, and this console's card
    /// on hover when a tip is given.</summary>
    public static bool Link(string label, string id, string tip = "")
    {
        // The trailing angle marks it as a link rather than a toggle.
        var text = label + " >";
        ConsoleStyle.PushLabelFont();
        try
        {
        var area = ImGui.CalcTextSize(text);
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        var pressed = ImGui.InvisibleButton(id, new float2(area.X, rowH));
        NoteRow(id, origin, new float2(area.X, rowH));
        var hovered = ImGui.IsItemHovered();
        var dl = ImGui.GetWindowDrawList();
        var at = origin + new float2(0f, (rowH - area.Y) * 0.5f);
        dl.AddText(at, ConsoleStyle.ApplyAlpha(hovered ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextLabelU32), text);
        var line = at + new float2(0f, area.Y);
        dl.AddLine(line, at + area, ConsoleStyle.ApplyAlpha(hovered ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.FrameU32), 1f);
        if (hovered && tip.Length > 0) { ConsoleStyle.PopFont(); Card(label, tip); ConsoleStyle.PushLabelFont(); }
        return pressed;
        }
        finally { ConsoleStyle.PopFont(); }
    }

    public static float LinkWidth(string label) => LabelWidth(label + " >");

    /// <summary>
    /// Plain text at <paramref name="at"/> over an invisible button, in
    /// <paramref name="hoverInk"/> while hovered; reports whether it is hovered.
    /// </summary>
    public static bool TextButton(string id, string label, float2 at, float h, uint ink, uint hoverInk, out bool hovered,
        bool noteItem = false, float width = 0f)
    {
        ImGui.SetCursorScreenPos(at);
        var size = new float2(Math.Max(1f, width > 0f ? width : LabelWidth(label)), h);
        var pressed = ImGui.InvisibleButton(id, size);
        if (noteItem) NoteItem(id);
        hovered = ImGui.IsItemHovered();
        ConsoleStyle.PushLabelFont();
        var dl = ImGui.GetWindowDrawList();
        at = new float2(at.X, at.Y + (h - ImGui.GetFontSize()) * 0.5f);
        dl.AddText(at, ConsoleStyle.ApplyAlpha(hovered ? hoverInk : ink), label);
        ConsoleStyle.PopFont();
        return pressed;
    }

    public static bool LinkRight(string label, string id, string tip = "")
    {
        var room = ConsoleStyle.ContentAvailWidth();
        var width = LinkWidth(label);
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() + Math.Max(0f, room - width));
        return Link(label, id, tip);
    }

    /// <summary>A line of text shortened to the room its link leaves, and the link at the
    /// row's right edge.</summary>
    public static bool NextRow(string text, string link, string id, string tip = "")
    {
        SectionRow();
        var room = ConsoleStyle.ContentAvailWidth();
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        var linkW = LinkWidth(link);
        ConsoleStyle.PushValueFont();
        FitText(origin, room - linkW - ImGui.GetStyle().ItemSpacing.X, rowH, text, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextPrimaryU32));
        ConsoleStyle.PopFont();
        ImGui.SetCursorScreenPos(new float2(origin.X + room - linkW, origin.Y));
        return Link(link, id, tip);
    }

    public static string FitEllipsis(string text, float room)
    {
        if (ImGui.CalcTextSize(text).X <= room) return text;
        var ellipsis = ImGui.CalcTextSize("...").X;
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (ImGui.CalcTextSize(text.AsSpan(0, mid)).X + ellipsis <= room) lo = mid;
            else hi = mid - 1;
        }
        return lo <= 0 ? "" : text[..lo].TrimEnd() + "...";
    }

    /// <summary>Draws text shortened to the room, with the whole text on hover; returns the width drawn.</summary>
    public static float FitText(float2 at, float room, float rowH, string text, uint colour)
    {
        if (text.Length == 0 || room <= 0f) return 0f;
        var shown = FitEllipsis(text, room);
        var size = ImGui.CalcTextSize(shown);
        var dl = ImGui.GetWindowDrawList();
        var pos = at + new float2(0f, (rowH - size.Y) * 0.5f);
        dl.AddText(pos, colour, shown);
        if (shown != text && Hovering(at, at + new float2(room, rowH))) Tooltip(text);
        return size.X;
    }

    /// <summary>
    /// A readout heading, then its values each led by a swatch and <paramref name="end"/>
    /// last, wrapping to the width.
    /// </summary>
    public static void StageValues(string name, ReadOnlySpan<string> values, ReadOnlySpan<Rgb8> hues, string end)
    {
        Readout(name, ReadOnlySpan<char>.Empty);

        var room = ConsoleStyle.ContentAvailWidth();
        var at = ImGui.GetCursorScreenPos();
        var dl = ImGui.GetWindowDrawList();
        ConsoleStyle.PushValueFont();
        var rowH = ImGui.GetFontSize();
        var gap = ImGui.CalcTextSize("  ").X;
        var ink = ConsoleStyle.ApplyAlpha(ConsoleStyle.TextPrimaryU32);
        var x = 0f;
        var y = 0f;
        for (var i = 0; i <= values.Length; i++)
        {
            var last = i == values.Length;
            var part = last ? end : values[i];
            var mark = last ? 0f : SwatchRoom;
            var width = mark + ImGui.CalcTextSize(part).X;
            if (x > 0f && x + width > room) { x = 0f; y += rowH; }
            if (!last) DrawSwatches(dl, at.X + x, at.Y + y + rowH * 0.5f, hues[i]);
            dl.AddText(at + new float2(x + mark, y), ink, part);
            x += width + gap;
        }
        ConsoleStyle.PopFont();

        ImGui.Dummy(new float2(room, y + rowH));
    }

    // ========================  folds  =========================

    /// <summary>
    /// A folding section's head: a chevron, the name, and while shut a small detail, then a
    /// hairline to the row's end. Clicking flips it; the state is kept by <paramref name="id"/>.
    /// Shortened text and the tip show on hover.
    /// </summary>
    public static bool Fold(string label, string id, bool openByDefault = false, string tip = "", float4? ink = null,
        float reserve = 0f)
    {
        var open = _folds.TryGetValue(id, out var saved) ? saved : openByDefault;
        var room = ConsoleStyle.ContentAvailWidth() - reserve;
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();

        // Opening the Flight Plan scrolls its fold up to the window's middle, unless the
        // form rides beside the column.
        if (_revealPlan && id == "FlightPlan")
        {
            _revealPlan = false;
            var gap = PlanFormBeside ? 0f : origin.Y - ImGui.GetWindowPos().Y - ImGui.GetWindowHeight() * 0.5f;
            if (gap > 0f) ImGui.SetScrollY(ImGui.GetScrollY() + gap);
        }

        var pressed = ImGui.InvisibleButton("##AfcFold" + id, new float2(Math.Max(1f, room), rowH));
        NoteRow(id, origin, new float2(room, rowH));
        var hovered = ImGui.IsItemHovered();
        var dl = ImGui.GetWindowDrawList();
        if (hovered)
        {
            dl.AddRectFilled(origin, origin + new float2(room, rowH),
                ConsoleStyle.ApplyAlpha(ConsoleStyle.RowHoverWashU32), 0f, ImDrawFlags.None);
        }

        ConsoleStyle.PushLabelFont();
        var rowText = ImGui.GetFontSize();
        var ribbon = ConsoleStyle.ApplyAlpha(hovered ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextLabelU32);
        var opener = ink is { } mark ? ConsoleStyle.ApplyAlpha(ImGui.ColorConvertFloat4ToU32(in mark)) : ribbon;

        // The chevron, sized from the name's font.
        var lift = rowText * 0.22f;
        var place = new float2(origin.X + lift, origin.Y + rowH * 0.5f);
        var thickness = Math.Max(1f, 1.5f * ImGuiHelper.InterfaceScale);
        if (open)
        {
            dl.AddLine(place + new float2(-lift, -lift * 0.5f), place + new float2(0f, lift * 0.5f), ribbon, thickness);
            dl.AddLine(place + new float2(0f, lift * 0.5f), place + new float2(lift, -lift * 0.5f), ribbon, thickness);
        }
        else
        {
            dl.AddLine(place + new float2(-lift * 0.5f, -lift), place + new float2(lift * 0.5f, 0f), ribbon, thickness);
            dl.AddLine(place + new float2(lift * 0.5f, 0f), place + new float2(-lift * 0.5f, lift), ribbon, thickness);
        }

        var detailStart = origin.X + lift * 2f + ConsoleWidgets.RegionHeaderRuleGapPx;
        var ruleGap = ConsoleWidgets.RegionHeaderRuleGapPx;
        var rowEnd = origin.X + room;
        var (name, detail) = FoldRules.Split(label);
        var shown = FitEllipsis(name, rowEnd - detailStart - ruleGap);
        // Where the drawn text ends.
        var textEnd = detailStart + ImGui.CalcTextSize(shown).X;
        var summaryStart = Math.Max(textEnd,
            detailStart + ImGui.CalcTextSize("GNC").X) + FoldDetailGap;

        var topY = origin.Y + (rowH - rowText) * 0.5f;
        if (shown.Length > 0) dl.AddText(new float2(detailStart, topY), opener, shown);
        ConsoleStyle.PopFont();

        // A detail only while the row is shut, and set smaller.
        var partial = shown != name;
        if (detail.Length > 0 && !open)
        {
            PushSmall();
            var summary = FoldRules.FitSummary(detail, rowEnd - summaryStart - ruleGap, MeasureText);
            if (summary.Length > 0)
            {
                var summaryInk = ink is null
                    ? ConsoleStyle.ApplyAlpha(hovered ? ConsoleStyle.TextLabelU32 : ConsoleStyle.TextMutedU32)
                    : opener;
                dl.AddText(new float2(summaryStart, origin.Y + (rowH - ImGui.GetFontSize()) * 0.5f), summaryInk, summary);
                textEnd = summaryStart + ImGui.CalcTextSize(summary).X;
            }
            partial |= summary != detail;
            ConsoleStyle.PopFont();
        }

        // The rule runs from the text's end to the row's end when there is room for it.
        if (rowEnd - textEnd - ruleGap
            >= 24f * ImGuiHelper.InterfaceScale)
        {
            dl.AddLine(new float2(textEnd + ruleGap, place.Y),
                new float2(rowEnd, place.Y),
                ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32), ConsoleStyle.WindowBorderThicknessPx);
        }

        // Shortened text is shown whole in the card, ahead of the tip.
        var card = !partial ? tip : tip.Length > 0 ? label + "\n\n" + tip : label;
        if (hovered && card.Length > 0) Card(name, card);

        if (pressed)
        {
            open = !open;
            _folds[id] = open;
            ShapeChanged = true;
            _revealPlan = open && id == "FlightPlan";
        }
        return open;
    }

    /// <summary>
    /// The line a fold shows instead of its parts: dimmed, one row, with its tip on hover.
    /// </summary>
    public static void FoldEmpty(string label, string tip)
    {
        var room = ConsoleStyle.ContentAvailWidth();
        var rowH = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        var dl = ImGui.GetWindowDrawList();

        ConsoleStyle.PushLabelFont();
        var rowText = ImGui.GetFontSize();
        var detailStart = origin.X + rowText * 0.44f + ConsoleWidgets.RegionHeaderRuleGapPx;
        var (name, detail) = FoldRules.Split(label);
        var nameEnd = Math.Max(detailStart + ImGui.CalcTextSize(name).X,
            detailStart + ImGui.CalcTextSize("GNC").X) + FoldDetailGap;
        var muted = ConsoleStyle.ApplyAlpha(
            ConsoleStyle.TextMutedU32, 0.55f);
        dl.AddText(new float2(detailStart, origin.Y + (rowH - rowText) * 0.5f), muted, name);
        ConsoleStyle.PopFont();

        if (detail.Length > 0)
        {
            PushSmall();
            dl.AddText(new float2(nameEnd, origin.Y + (rowH - ImGui.GetFontSize()) * 0.5f), muted,
                FitEllipsis(detail, origin.X + room - nameEnd));
            ConsoleStyle.PopFont();
        }
        ImGui.Dummy(new float2(room, rowH));
        if (tip.Length > 0 && ImGui.IsItemHovered()) Card(name, tip);
    }

    /// <summary>
    /// A fold over <paramref name="parts"/>, labelled from <paramref name="name"/> and the
    /// parts, or by <paramref name="saying"/> when given. Nothing is drawn when no part has
    /// rows; when open, each shown part draws itself.
    /// </summary>
    public static void PartsFold(string name, string id, ReadOnlySpan<FoldPart> parts, int changed = 0,
        bool openByDefault = false, string tip = "", string saying = "", float4? ink = null)
    {
        var nonEmpty = FoldRules.HasRows(parts);

        // The fold appearing or going away changes the page's shape.
        NoteShape("AfcFold" + id, nonEmpty ? 1 : 0);

        if (!nonEmpty) return;

        // With its own saying the card names what the fold holds.
        var note = saying.Length > 0
            ? (tip.Length > 0 ? tip + "\n\n" : "") + PageText.FoldHolds(FoldRules.Contents(parts))
            : tip;
        if (!Fold(saying.Length > 0 ? saying : FoldRules.Label(name, parts, changed), id, openByDefault, note, ink))
            return;
        ImGui.PushID(id);
        try { foreach (var part in parts) if (part.Shows) part.Draw?.Invoke(); }
        finally { ImGui.PopID(); }
    }

    // ===========================  buttons  ===========================

    /// <summary>A row with a button at its right edge.</summary>
    public static bool ButtonRow(string label, string verb, string id, string tip = "")
    {
        var width = ConsoleWidgets.ButtonWidth(verb);
        BeginRow(label, width);
        RowRight(width);
        var pressed = ConsoleWidgets.Button(verb, id, default);
        if (tip.Length > 0 && ConsoleWidgets.RowHovered) Card(label, tip);
        EndRow();
        return pressed;
    }

    public static bool ButtonRight(string label, string id)
    {
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() + Math.Max(0f, ConsoleStyle.ContentAvailWidth() - ConsoleWidgets.ButtonWidth(label)));
        return ConsoleWidgets.Button(label, id, default);
    }

    /// <summary>
    /// Fades the top and bottom edges of a window that has more to scroll that way.
    /// </summary>
    public static void ScrollEdges(uint? panel = null)
    {
        var overflow = ImGui.GetScrollMaxY();
        if (overflow <= 0.5f) return;
        var offset = ImGui.GetScrollY();
        var origin = ImGui.GetWindowPos();
        var fade = 14f * ImGuiHelper.InterfaceScale;
        var right = ImGui.GetCursorScreenPos().X + ConsoleStyle.ContentAvailWidth();
        var bottom = origin.Y + ImGui.GetWindowHeight();
        var opaque = ConsoleStyle.ApplyAlpha(panel ?? ConsoleStyle.PanelU32);
        var clear = opaque & 0xffffff;
        var dl = ImGui.GetWindowDrawList();
        if (offset > 0.5f) dl.AddRectFilledMultiColor(origin, new float2(right, origin.Y + fade), opaque, opaque, clear, clear);
        if (offset < overflow - 0.5f) dl.AddRectFilledMultiColor(new float2(origin.X, bottom - fade), new float2(right, bottom), clear, clear, opaque, opaque);
    }

    /// <summary>The switch's footprint, so a page can ask before it draws.</summary>
    public static float SwitchWidth(string label, float height = 0f)
    {
        var standH = height > 0f ? height : ConsoleStyle.FrameHeightPx;
        var gap = ConsoleWidgets.CheckboxStateGapPx;
        return (label.Length > 0 ? LabelWidth(label) + gap : 0f) + standH * TrackW + gap + ValueWidth("OFF");
    }

    public static bool Switch(string label, string id, ref bool on, string tip,
        string whenTag = "", string disabledReason = "", float height = default)
    {
        var h = height > 0f ? height : ConsoleStyle.FrameHeightPx;
        var disabled = disabledReason.Length > 0;
        var gap = ConsoleWidgets.CheckboxStateGapPx;
        var origin = ImGui.GetCursorScreenPos();
        var label0 = label.Length > 0 ? ConsoleUi.LabelWidth(label) + gap : 0f;
        var value0 = ConsoleUi.ValueWidth("OFF");
        var track = new float2(h * TrackW, h * TrackH);
        var width = label0 + track.X + gap + value0;
        ConsoleUi.NoteRow(id, origin, new float2(width, h));
        var dl = ImGui.GetWindowDrawList();

        bool pressed, hovered;
        using (new ImGuiDisabledScope(disabled))
        {
            pressed = ImGui.InvisibleButton(id, new float2(width, h));
            hovered = ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled) && !disabled;
            if (pressed && !disabled) on = !on;

            if (label.Length > 0)
            {
                ConsoleStyle.PushLabelFont();
                dl.AddText(origin + new float2(0f, (h - ImGui.GetFontSize()) * 0.5f),
                    ConsoleStyle.ApplyAlpha(ConsoleStyle.TextLabelU32), label);
                ConsoleStyle.PopFont();
            }
            var at = origin + new float2(label0, (h - track.Y) * 0.5f);
            var end = at + track;
            dl.AddRectFilled(at, end, ConsoleStyle.ApplyAlpha(ConsoleStyle.InsetU32),
                ConsoleStyle.FrameRoundingPx, ImDrawFlags.None);
            var border = on
                ? (hovered ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextMutedU32)
                : (hovered ? ConsoleStyle.TextMutedU32 : ConsoleStyle.FrameU32);
            dl.AddRect(at, end, ConsoleStyle.ApplyAlpha(border), ConsoleStyle.FrameRoundingPx,
                ImDrawFlags.None, ConsoleStyle.WindowBorderThicknessPx);
            dl.AddLine(at + new float2(ConsoleStyle.FrameRoundingPx, ConsoleStyle.BezelInsetPx),
                new float2(end.X - ConsoleStyle.FrameRoundingPx, at.Y + ConsoleStyle.BezelInsetPx),
                ConsoleStyle.ApplyAlpha(ConsoleStyle.TopHighlightU32), ConsoleStyle.WindowBorderThicknessPx);

            var knobD = h * KnobInset;
            var knob = new float2(h * KnobW, h * KnobH);
            var kAt = at + new float2(on ? track.X - knobD - knob.X : knobD, knobD);
            dl.AddRectFilled(kAt, kAt + knob,
                ConsoleStyle.ApplyAlpha(on
                    ? ConsoleStyle.TextPrimaryU32
                    : (hovered ? ConsoleStyle.TextLabelU32 : ConsoleStyle.TextMutedU32)),
                ConsoleStyle.FrameRoundingPx * 0.5f, ImDrawFlags.None);

            var text = on ? "ON" : "OFF";
            ConsoleStyle.PushValueFont();
            var textW = ImGui.CalcTextSize(text).X;
            dl.AddText(new float2(origin.X + label0 + track.X + gap + (value0 - textW),
                    origin.Y + (h - ImGui.GetFontSize()) * 0.5f),
                ConsoleStyle.ApplyAlpha(on
                    ? (hovered ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextLabelU32)
                    : (hovered ? ConsoleStyle.TextLabelU32 : ConsoleStyle.TextMutedU32)),
                text);
            ConsoleStyle.PopFont();
        }

        if (Hovering(origin, origin + new float2(width, h)))
        {
            var body = disabled ? disabledReason + (tip.Length > 0 ? "\n\n" + tip : "") : tip;
            if (whenTag.Length > 0) body += (body.Length > 0 ? "\n\n" : "") + whenTag;
            if (body.Length > 0) Card(label, body);
        }
        return pressed && !disabled;
    }

    /// <summary>Dims everything drawn inside it; nested scopes are counted so rows can
    /// draw their controls to suit.</summary>
    public readonly struct DimScope : IDisposable
    {
        public const float Alpha = 0.55f;
        private readonly bool _on;

        public DimScope(bool on)
        {
            _on = on;
            if (!on) return;
            ImGui.PushStyleVar(ImGuiStyleVar.Alpha, ImGui.GetStyle().Alpha * Alpha);
            _dimDepth++;
        }

        public void Dispose()
        {
            if (!_on) return;
            ImGui.PopStyleVar();
            _dimDepth--;
        }
    }

    // ========================  owners  ==============================================

    /// <summary>
    /// The gap between a chip and a button beside it.
    /// </summary>
    public static float ChipToButtonGap => 12f * ImGuiHelper.InterfaceScale;

    /// <summary>
    /// The chips' font: the small font, a little smaller.
    /// </summary>
    private static void PushChipFont() => ConsoleStyle.PushSignatureFont(0.9f);

    /// <summary>A chip's footprint, so a page can measure before it commits a line to words.</summary>
    public static float OwnerChipWidth(Owner owner, string text)
        => Chips(default, default, 0f, owner, text, false, draw: false);

    /// <summary>
    /// The chip drawn at a given place rather than at the cursor.
    /// </summary>
    public static float OwnerChipAt(ImDrawListPtr dl, float2 at, float rowH, Owner owner, string text, bool dim = false)
        => Chips(dl, at, rowH, owner, text, dim, draw: true);

    /// <summary>
    /// One chip, or for an owner that is AFC planning and the stock game flying, an AFC chip
    /// and a Stock chip joined by a muted plus.
    /// </summary>
    private static float Chips(ImDrawListPtr dl, float2 at, float rowH, Owner owner, string text, bool dim, bool draw)
    {
        if (text.Length == 0) return 0f;
        var split = owner == Owner.AfcPlansStockFlies ? text.IndexOf(" + ", StringComparison.Ordinal) : -1;
        if (split > 0)
        {
            var gap = 4f * ImGuiHelper.InterfaceScale;
            var first = OneChip(dl, at, rowH, Owner.Afc, text[..split], dim, draw);
            PushChipFont();
            var join = ImGui.CalcTextSize("+");
            if (draw)
            {
                dl.AddText(at + new float2(first + gap, (rowH - join.Y) * 0.5f),
                    ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), "+");
            }
            ConsoleStyle.PopFont();
            var second = OneChip(dl, at + new float2(first + gap * 2f + join.X, 0f), rowH, Owner.Stock,
                text[(split + " + ".Length)..], dim, draw);
            return first + gap * 2f + join.X + second;
        }
        return OneChip(dl, at, rowH, owner, text, dim, draw);
    }

    public static float OwnerChip(Owner owner, string text)
    {
        var at = ImGui.GetCursorScreenPos();
        var rowH = ConsoleStyle.FrameHeightPx;
        var width = OwnerChipAt(ImGui.GetWindowDrawList(), at, rowH, owner, text);
        ImGui.Dummy(new float2(Math.Max(1f, width), rowH));
        // a stock chip explains itself on mouseover
        if (owner == Owner.Stock) StockChipCard(at, new float2(width, rowH));
        return width;
    }

    /// <summary>The card a Stock chip shows on hover.</summary>
    public static void StockChipCard(float2 at, float2 size)
    {
        if (Hovering(at, at + size))
            Card("STOCK", "Function of the stock game. AFC only uses it.");
    }

    /// <summary>
    /// A chip drawn after the current row's label.
    /// </summary>
    public static void RowChip(string label, Owner owner, string text)
    {
        var at = new float2(ConsoleWidgets.RowMin.X + ConsoleWidgets.RowLabelInsetPx
            + LabelWidth(label) + 6f * ImGuiHelper.InterfaceScale, ConsoleWidgets.RowMin.Y);
        var width = OwnerChipAt(ImGui.GetWindowDrawList(), at, ConsoleStyle.FrameHeightPx, owner, text);
        if (owner == Owner.Stock) StockChipCard(at, new float2(width, ConsoleStyle.FrameHeightPx));
    }

    /// <summary>
    /// A changed mark after the current row's label.
    /// </summary>
    public static void ChangedDot() => ChangedDotAfter(_rowLabelEnd);

    public static bool CheckboxRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref bool value,
        ReadOnlySpan<char> tooltip = default, bool stockChip = false)
    {
        BeginRow(label, SwitchWidth(""));
        if (stockChip) RowChip(label.ToString(), Owner.Stock, "STOCK");
        var changed = RowCheckbox(id, ref value);
        if (!tooltip.IsEmpty && ConsoleWidgets.RowHovered) Card(label.ToString(), tooltip.ToString());
        EndRow();
        return changed;
    }

    public static bool ComboRow<T>(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref T value,
        IReadOnlyList<T> options) where T : IComboable
    {
        BeginRow(label);
        var changed = ComboControl(id, ref value, options);
        EndRow();
        return changed;
    }

    /// <summary>
    /// The combo's control at the current row. The value is matched to its option by key;
    /// with no match the first option is shown.
    /// </summary>
    private static bool ComboControl<T>(ReadOnlySpan<char> id, ref T value, IReadOnlyList<T> options)
        where T : IComboable
    {
        var changed = false;
        var activeIndex = -1;
        for (var i = 0; i < options.Count; i++)
        {
            if (!options[i].GetKey().Equals(value.GetKey(), StringComparison.OrdinalIgnoreCase)) continue;
            activeIndex = i;
            value = options[i];
            break;
        }

        if (activeIndex < 0 && options.Count > 0) activeIndex = 0;
        var label = activeIndex >= 0 ? options[activeIndex].GetName() : "N/A";

        if (!BeginCombo(id, label)) return false;

        for (var i = 0; i < options.Count; i++)
        {
            var item = options[i];
            var highlight = item.GetKey().Equals(value.GetKey(), StringComparison.OrdinalIgnoreCase);
            if (!ImGui.Selectable(item.GetName(), highlight)) continue;
            value = item;
            changed = true;
        }

        ConsoleWidgets.EndComboControl();
        return changed;
    }

    /// <summary>
    /// <see cref="ComboRow{T}"/> with the caller owning the options and remembering the
    /// selection itself. What it returns is the new selection's index, or <c>-1</c>.
    /// </summary>
    public static int ComboRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id,
        int activeIndex, IReadOnlyList<string> options)
    {
        BeginRow(label);
        var picked = -1;
        var shown = activeIndex >= 0 && activeIndex < options.Count ? options[activeIndex] : "N/A";
        if (BeginCombo(id, shown))
        {
            for (var i = 0; i < options.Count; i++)
                if (ImGui.Selectable(options[i], i == activeIndex)) picked = i;
            ConsoleWidgets.EndComboControl();
        }
        EndRow();
        return picked;
    }

    /// <summary>
    /// A duration as <see cref="Fmt.Time"/> prints it, typed back in seconds once it parses.
    /// </summary>
    public static bool TimeRow(string label, string id, ref double seconds, string tip = "")
    {
        BeginRow(label);
        // The text shown between keystrokes is the line itself; it parses only once it is a time.
        var text = _timeEdits.TryGetValue(id, out var typed) ? typed : Fmt.Time(seconds);
        var done = false;
        var changed = ConsoleWidgets.TextLine(id, ref text, false, ref done);
        if (!string.IsNullOrEmpty(tip) && ConsoleWidgets.RowHovered) Card(label, tip);
        EndRow();

        if (changed && !Fmt.TryParseTime(text, out _)) _timeEdits[id] = text; else if (changed) _timeEdits.Remove(id);
        if (!changed || !Fmt.TryParseTime(text, out var value)) return false;
        seconds = value;
        return true;
    }

    private static float ViewChoicePad => 5f * ImGuiHelper.InterfaceScale;

    public static float ViewChoiceWidth(string label, ReadOnlySpan<string> options)
    {
        var width = SmallWidth(label) + ViewChoicePad;
        foreach (var option in options) width += SmallWidth(option) + ViewChoicePad * 2f;
        return width;
    }

    public static int ViewChoice(string label, string id, ReadOnlySpan<string> options, int active, string tip)
    {
        var at = ImGui.GetCursorScreenPos();
        var rowH = ConsoleStyle.FrameHeightPx;
        var dl = ImGui.GetWindowDrawList();
        var picked = -1;
        var hovered = false;
        PushSmall();
        try
        {
        var lineH = ImGui.GetFontSize();
        var x = at.X;
        var caption = new float2(x, at.Y + (rowH - lineH) * 0.5f);
        dl.AddText(caption, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), label);
        x += ImGui.CalcTextSize(label).X + ViewChoicePad;
        for (var i = 0; i < options.Length; i++)
        {
            var cell = ImGui.CalcTextSize(options[i]).X + ViewChoicePad * 2f;
            var pos = new float2(x, at.Y);
            var size = new float2(cell, rowH);
            ImGui.SetCursorScreenPos(pos);
            if (ImGui.InvisibleButton($"{id}##Opt{i}", size)) picked = i;
            NoteRow(id, i, pos, size);
            var itemHover = ImGui.IsItemHovered();
            hovered |= itemHover;
            var chosen = i == active;
            Plate(dl, pos, size, chosen, itemHover, ImDrawFlags.None,
                ConsoleStyle.ApplyAlpha(ConsoleStyle.ActiveToolU32), ConsoleStyle.WindowBorderThicknessPx);
            var label0 = new float2(x + ViewChoicePad, at.Y + (rowH - lineH) * 0.5f);
            var labelInk = chosen
                ? ConsoleStyle.ApplyAlpha(ConsoleStyle.TextPrimaryU32)
                : ConsoleStyle.ApplyAlpha(ConsoleStyle.TextLabelU32);
            dl.AddText(label0, labelInk, options[i]);
            x += cell;
        }
        }
        finally { ConsoleStyle.PopFont(); }
        if (hovered && tip.Length > 0) Card(label, tip);
        return picked;
    }

    public static bool InputDoubleRow(ReadOnlySpan<char> label, ImString id, ref double value,
        double step, double stepFast, ImString format, ReadOnlySpan<char> tooltip = default,
        string unit = "")
    {
        if (unit.Length > 0)
        {
            // The field keeps one width whatever its unit; the unit takes its own room after
            // the box. The field grows into what the label leaves.
            var gap = UnitRoom(unit);
            BeginRow(label, StepFieldWidth + gap);
            var edge = ImGui.GetCursorScreenPos().X + ConsoleWidgets.RowControlWidth;
            RowFieldUnit(Math.Max(StepFieldWidth, Math.Min(
                ConsoleWidgets.RowControlWidth,
                edge - _rowLabelEnd - ConsoleWidgets.MinControlGapPx) - gap), unit);
        }
        else
        {
            BeginRow(label);
            ImGui.SetNextItemWidth(ConsoleWidgets.RowControlWidth);
        }
        var changed = ImGui.InputDouble(id, ref value, step, stepFast, format, ImGuiInputTextFlags.CharsDecimal);
        if (tooltip.Length > 0 && ConsoleWidgets.RowHovered) Card(label.ToString(), tooltip.ToString());
        EndRow();
        return changed;
    }
}
