// Stand-in for the game: the immediate-mode UI of Brutal.ImGuiApi as the mod calls it. Nothing is
// rendered. Every frame's drawn text, menus, buttons and items are recorded in order (ImGuiHost.Lines)
// so a run can print them, and a press is a queued label: Button, MenuItem, Selectable and Checkbox
// return true once when their label (the text before "##"; a control with none answers to its id
// after the "##") is next in the queue, or that label after the ids pushed around it ("<id>/<label>", the
// innermost ids enough: controls that share a label are told apart by the ID stack, as the game does;
// a button whose label another button of the frame shares is printed with that press); BeginMenu, tree nodes and headers open when their label is
// next in the queue or was pressed before. An invisible button is pressed by its label too, by its
// whole id, or by the text last drawn on it (its visible label). Typing into a field is a queued
// "<label>=<text or number>", taken by text, float and double fields alike. Layout is
// plain bookkeeping: a cursor that items move down, a fixed-width text measure per font size. The
// draw list records the text it is given (AddText) and otherwise draws nothing; the mouse is never
// over anything, so nothing is hovered.
using Brutal.Numerics;

namespace Brutal.ImGuiApi;

/// <summary>The host's side of the UI stand-in: the press queue and the record of the frame.</summary>
public static class ImGuiHost
{
    private static readonly Queue<string> _queue = new();
    private static readonly HashSet<string> _opened = new(StringComparer.Ordinal);
    private static readonly List<string> _lines = new();
    private static readonly List<string> _barLines = new();
    private static int _outerDepth;
    // The text last drawn on each invisible button (its visible label), by id, and the button whose text comes next.
    private static readonly Dictionary<string, string> _shownOn = new(StringComparer.Ordinal);
    internal static string? LastInvisible;
    // The ids pushed now (PushID), outermost first, and each button drawn: its line, label and, under a
    // pushed id, the press that names it by the innermost one.
    private static readonly List<string> _ids = new();
    private static readonly List<(int Line, string Label, string? Scoped)> _buttons = new();
    internal static bool InMenuBar;
    internal static int Depth;
    internal static int DisabledDepth;

    /// <summary>
    /// The lines drawn since the last <see cref="NewFrame"/>, indented by nesting: the main menu bar
    /// first (every BeginMainMenuBar of the frame appends to the one bar), then the rest in order.
    /// </summary>
    public static IReadOnlyList<string> Lines
    {
        get
        {
            var lines = new List<string>(_lines);
            foreach (var b in _buttons)
                if (b.Scoped is { } press && _buttons.Count(o => o.Label == b.Label) > 1) lines[b.Line] += $"  ({press})";
            return (_barLines.Count > 0 ? new[] { "[menu bar]" }.Concat(_barLines) : []).Concat(lines).ToList();
        }
    }

    /// <summary>Labels pressed this session, in order.</summary>
    public static List<string> Pressed { get; } = new();

    /// <summary>Labels still waiting to be pressed.</summary>
    public static IReadOnlyCollection<string> Queued => _queue;

    public static void Press(string label) => _queue.Enqueue(label);

    /// <summary>Drops the labels still queued (nothing drew them); returns them.</summary>
    public static List<string> DropQueued()
    {
        var dropped = _queue.ToList();
        _queue.Clear();
        return dropped;
    }

    public static void NewFrame()
    {
        ImGui.ResetLayout();
        _lines.Clear();
        _barLines.Clear();
        _ids.Clear();
        _buttons.Clear();
        InMenuBar = false;
        LastInvisible = null;
        Depth = 0;
        DisabledDepth = 0;
    }

    /// <summary>Forgets queued presses and opened menus (a new session).</summary>
    public static void Reset()
    {
        _queue.Clear();
        _opened.Clear();
        _shownOn.Clear();
        Pressed.Clear();
        NewFrame();
    }

    /// <summary>The label a widget id shows: the text before "##".</summary>
    public static string LabelOf(string id)
    {
        int cut = id.IndexOf("##", StringComparison.Ordinal);
        return cut < 0 ? id : id[..cut];
    }

    internal static void Record(string text) => (InMenuBar ? _barLines : _lines).Add(new string(' ', 2 * Depth) + text);

    internal static void PushId(string id) => _ids.Add(id);

    internal static void PopId() { if (_ids.Count > 0) _ids.RemoveAt(_ids.Count - 1); }

    /// <summary>A button's line, kept with its label and the press that names it by the innermost pushed id.</summary>
    internal static void RecordButton(string text, string label)
    {
        if (!InMenuBar) _buttons.Add((_lines.Count, label, _ids.Count > 0 ? _ids[^1] + "/" + label : null));
        Record(text);
    }

    // Whether a press names the control of this label: the label alone, or after the ids pushed around it.
    private static bool Names(string press, string label)
    {
        string path = label;
        for (int i = _ids.Count; ; i--)
        {
            if (press == path) return true;
            if (i == 0) return false;
            path = _ids[i - 1] + "/" + path;
        }
    }

    /// <summary>Text on the draw list: recorded, and the visible label of the invisible button just claimed, if any.</summary>
    internal static void RecordDrawn(string text)
    {
        if (LastInvisible is { } id) _shownOn[id] = text;
        LastInvisible = null;
        Record(text);
    }

    internal static void BeginMenuBar()
    {
        _outerDepth = Depth;
        Depth = 1;
        InMenuBar = true;
    }

    internal static void EndMenuBar()
    {
        InMenuBar = false;
        Depth = _outerDepth;
    }

    /// <summary>True once when the label (or, with none, the id) is next in the queue (never while disabled).</summary>
    internal static bool TakePress(string id)
    {
        string label = InvisibleLabel(id);
        if (DisabledDepth > 0 || _queue.Count == 0 || !Names(_queue.Peek(), label)) return false;
        _queue.Dequeue();
        Pressed.Add(label);
        return true;
    }

    /// <summary>
    /// A menu or tree node is open when its label is next in the queue or was opened before; pressing
    /// an open one closes it.
    /// </summary>
    internal static bool TakeOpen(string id, out bool pressed, bool openByDefault = false)
    {
        string label = InvisibleLabel(id);
        pressed = TakePress(id);
        if (pressed && !_opened.Remove(label)) _opened.Add(label);
        return openByDefault || _opened.Contains(label);
    }

    internal static string Unformat(string text) => text.Replace("%%", "%");

    /// <summary>The label an invisible button answers to: its label, else its id after the "##".</summary>
    internal static string InvisibleLabel(string id)
    {
        string label = LabelOf(id);
        return label.Length > 0 ? label : id.TrimStart('#');
    }

    /// <summary>
    /// Text typed into a field: true once when "&lt;label&gt;=&lt;text&gt;" is next in the queue, the label
    /// being the field's (or, when it has none, its id after the "##"); never while disabled.
    /// </summary>
    internal static bool TakeTyped(string id, out string text)
    {
        string prefix = InvisibleLabel(id) + "=";
        bool typed = DisabledDepth == 0 && _queue.Count > 0 && _queue.Peek().StartsWith(prefix, StringComparison.Ordinal);
        text = typed ? _queue.Peek()[prefix.Length..] : "";
        if (typed) Pressed.Add(_queue.Dequeue());
        return typed;
    }

    /// <summary>A number typed into a field: as <see cref="TakeTyped(string, out string)"/>, when the text is a number.</summary>
    internal static bool TakeTyped(string id, out double number)
    {
        number = double.NaN;
        string prefix = InvisibleLabel(id) + "=";
        return _queue.Count > 0 && _queue.Peek().StartsWith(prefix, StringComparison.Ordinal)
            && double.TryParse(_queue.Peek()[prefix.Length..], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number)
            && TakeTyped(id, out string _);
    }

    /// <summary>
    /// True once when the invisible button's label, its whole id or the text last drawn on it is next in
    /// the queue (never while disabled): buttons that share a label are told apart by their id or text.
    /// </summary>
    internal static bool TakeInvisiblePress(string id)
    {
        string label = _queue.Count > 0 ? _queue.Peek() : "";
        if (DisabledDepth > 0 || _queue.Count == 0
            || (!Names(label, InvisibleLabel(id)) && label != id && _shownOn.GetValueOrDefault(id) != label)) return false;
        _queue.Dequeue();
        Pressed.Add(label);
        return true;
    }
}

public enum ImGuiMouseButton { Left, Right, Middle }
public enum ImGuiKey { Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadAdd, KeypadSubtract }
[Flags] public enum ImGuiButtonFlags { None = 0 }
public enum ImGuiCol { Text, Border, PopupBg, ScrollbarBg, ScrollbarGrab, ScrollbarGrabActive, ScrollbarGrabHovered }
public enum ImGuiCond { None, Always, Appearing, FirstUseEver }
public enum ImGuiStyleVar { Alpha, ItemSpacing, WindowBorderSize, WindowMinSize, WindowPadding, WindowRounding }
[Flags] public enum ImGuiHoveredFlags { None = 0, ChildWindows = 1, AllowWhenDisabled = 128 }
[Flags] public enum ImGuiItemFlags { None = 0, Disabled = 1 << 10 }
[Flags] public enum ImGuiInputTextFlags { None = 0, CharsDecimal = 1 }
[Flags] public enum ImDrawFlags { None = 0, RoundCornersTopLeft = 1 << 4, RoundCornersTopRight = 1 << 5 }
[Flags] public enum ImGuiTreeNodeFlags { None = 0, DefaultOpen = 1 << 5 }
[Flags]
public enum ImGuiWindowFlags
{
    None = 0, NoDecoration = 1, NoMove = 2, NoResize = 4, NoScrollbar = 8, NoScrollWithMouse = 16,
    NoBackground = 32, NoSavedSettings = 64, NoMouseInputs = 128, NoFocusOnAppearing = 256, NoNavFocus = 512,
    NoNavInputs = 1024, AlwaysVerticalScrollbar = 2048,
}

/// <summary>Text passed to the UI; made from a string.</summary>
public readonly struct ImString
{
    public readonly string Text;
    public ImString(string text) { Text = text; }
    public static implicit operator ImString(string text) => new(text);
    public override string ToString() => Text ?? "";
}

public static class ImGui
{
    private const float FontSize = 13f;
    private static readonly Stack<float> _wrap = new();
    private static int _styleColors;

    // ---- windows and menus ----
    public static bool BeginMainMenuBar()
    {
        ImGuiHost.BeginMenuBar();
        return true;
    }

    public static void EndMainMenuBar() => ImGuiHost.EndMenuBar();

    public static bool BeginMenu(string label) => BeginMenu(label, true);

    public static bool BeginMenu(string label, bool enabled)
    {
        bool pressed = false;
        bool open = enabled && ImGuiHost.TakeOpen(label, out pressed);
        ImGuiHost.Record($"[menu] {ImGuiHost.LabelOf(label)}{(open ? "" : " (closed)")}{Mark(pressed)}");
        if (open) ImGuiHost.Depth++;
        return open;
    }

    public static void EndMenu() => ImGuiHost.Depth--;

    public static bool MenuItem(string label) => MenuItem(label, "", false, true);

    public static bool MenuItem(string label, string shortcut, ref bool selected) => MenuItem(label, shortcut, ref selected, true);

    public static bool MenuItem(string label, string shortcut, ref bool selected, bool enabled)
    {
        bool pressed = enabled && ImGuiHost.TakePress(label);
        if (pressed) selected = !selected;
        ImGuiHost.Record($"[item] [{(selected ? "x" : " ")}] {ImGuiHost.LabelOf(label)}{(enabled ? "" : " (disabled)")}{Mark(pressed)}");
        return pressed;
    }

    private static bool MenuItem(string label, string shortcut, bool selected, bool enabled)
    {
        bool pressed = enabled && ImGuiHost.TakePress(label);
        ImGuiHost.Record($"[item] {ImGuiHost.LabelOf(label)}{(enabled ? "" : " (disabled)")}{Mark(pressed)}");
        return pressed;
    }

    private static string Mark(bool pressed) => pressed ? "  <- pressed" : "";

    public static bool Begin(string name, ref bool open) => Begin(name, ImGuiWindowFlags.None);

    public static bool Begin(string name, ImGuiWindowFlags flags)
    {
        ImGuiHost.Record($"[window] {ImGuiHost.LabelOf(name)}");
        ImGuiHost.Depth++;
        return true;
    }

    public static void End() => ImGuiHost.Depth--;

    public static bool TreeNodeEx(string label, ImGuiTreeNodeFlags flags)
    {
        bool open = ImGuiHost.TakeOpen(label, out bool pressed, flags.HasFlag(ImGuiTreeNodeFlags.DefaultOpen));
        ImGuiHost.Record($"[{(open ? "-" : "+")}] {ImGuiHost.LabelOf(label)}{Mark(pressed)}");
        if (open) ImGuiHost.Depth++;
        return open;
    }

    public static void TreePop() => ImGuiHost.Depth--;

    public static bool CollapsingHeader(string label, ImGuiTreeNodeFlags flags)
    {
        bool open = ImGuiHost.TakeOpen(label, out bool pressed, flags.HasFlag(ImGuiTreeNodeFlags.DefaultOpen));
        ImGuiHost.Record($"[{(open ? "-" : "+")}] {ImGuiHost.LabelOf(label)}{Mark(pressed)}");
        return open;
    }

    // ---- widgets ----
    public static bool Button(string label)
    {
        bool pressed = ImGuiHost.TakePress(label);
        ImGuiHost.RecordButton($"[button] {ImGuiHost.LabelOf(label)}{(ImGuiHost.DisabledDepth > 0 ? " (disabled)" : "")}{Mark(pressed)}", ImGuiHost.LabelOf(label));
        return pressed;
    }

    public static bool SmallButton(string label) => Button(label);

    public static bool Selectable(string label, bool selected)
    {
        bool pressed = ImGuiHost.TakePress(label);
        ImGuiHost.Record($"[select] {(selected ? "> " : "")}{ImGuiHost.LabelOf(label)}{Mark(pressed)}");
        return pressed;
    }

    public static bool Checkbox(string label, ref bool value)
    {
        bool pressed = ImGuiHost.TakePress(label);
        if (pressed) value = !value;
        ImGuiHost.Record($"[{(value ? "x" : " ")}] {ImGuiHost.InvisibleLabel(label)}{Mark(pressed)}");
        return pressed;
    }

    public static void Text(string text)
    {
        ImGuiHost.Record(ImGuiHost.Unformat(text));
        Item(CalcTextSize(text));
    }
    public static void Text(ImString text) => Text(text.ToString());
    public static void TextDisabled(string text) => ImGuiHost.Record("(" + ImGuiHost.Unformat(text) + ")");
    public static void TextDisabled(ImString text) => TextDisabled(text.ToString());
    public static void TextWrapped(string text) => Text(text);
    public static void TextColored(float4 color, string text) => Text(text);
    public static void TextColored(ref float4 color, ImString text) => Text(text.ToString());
    public static void SetTooltip(string text) { }
    public static void Separator() => ImGuiHost.Record("----");
    public static void Spacing() { }
    public static void SameLine() { }
    public static void SameLine(float offset, float spacing) { }
    public static void PushID(string id) => ImGuiHost.PushId(id);
    public static void PopID() => ImGuiHost.PopId();

    public static void BeginDisabled(bool disabled = true)
    {
        if (disabled) ImGuiHost.DisabledDepth++;
        _disabledStack.Push(disabled);
    }

    public static void EndDisabled()
    {
        if (_disabledStack.Count > 0 && _disabledStack.Pop()) ImGuiHost.DisabledDepth--;
    }

    private static readonly Stack<bool> _disabledStack = new();

    // ---- style and layout: accepted and balanced, nothing drawn ----
    public static void PushStyleColor(ImGuiCol col, in float4 color) => _styleColors++;
    public static void PopStyleColor() => PopStyleColor(1);
    public static void PopStyleColor(int count) => _styleColors -= count;
    public static void PushTextWrapPos(float pos) => _wrap.Push(pos);
    public static void PopTextWrapPos() { if (_wrap.Count > 0) _wrap.Pop(); }
    public static float GetFontSize() => Fonts.Count > 0 ? Fonts.Peek() : FontSize;
    public static float GetTextLineHeight() => GetFontSize();

    /// <summary>
    /// Size of the text in the current font: each character is 7/13 of the font size wide (7 px at the
    /// base 13 px font), each line one font size tall.
    /// </summary>
    public static float2 CalcTextSize(string text) => CalcTextSize(text.AsSpan());
    public static float2 CalcTextSize(ReadOnlySpan<char> text) => CalcTextSize(text, false, -1f);
    public static float2 CalcTextSize(string text, bool hideTextAfterDoubleHash) => CalcTextSize(text.AsSpan(), hideTextAfterDoubleHash, -1f);
    public static float2 CalcTextSize(string text, float wrapWidth) => CalcTextSize(text.AsSpan(), false, wrapWidth);
    public static float2 CalcTextSize(string text, bool hideTextAfterDoubleHash, float wrapWidth) =>
        CalcTextSize(text.AsSpan(), hideTextAfterDoubleHash, wrapWidth);

    /// <summary>The text's size; a positive wrap width breaks lines at spaces (or mid-word when one word is wider).</summary>
    private static float2 CalcTextSize(ReadOnlySpan<char> text, bool hideTextAfterDoubleHash, float wrapWidth)
    {
        if (hideTextAfterDoubleHash)
        {
            int cut = text.IndexOf("##", StringComparison.Ordinal);
            if (cut >= 0) text = text[..cut];
        }
        float size = GetFontSize();
        float charW = 7f / 13f * size;
        float widest = 0f;
        int lines = 0;
        foreach (var line in text.ToString().Split('\n'))
        {
            if (wrapWidth <= 0f)
            {
                widest = Math.Max(widest, charW * line.Length);
                lines++;
                continue;
            }
            int perLine = Math.Max(1, (int)(wrapWidth / charW));
            string rest = line;
            do
            {
                int take = rest.Length;
                if (take > perLine)
                {
                    int space = rest.LastIndexOf(' ', perLine);
                    take = space > 0 ? space : perLine;
                }
                widest = Math.Max(widest, charW * rest[..take].TrimEnd().Length);
                lines++;
                rest = rest[take..].TrimStart();
            } while (rest.Length > 0);
        }
        return new float2(widest, size * Math.Max(1, lines));
    }

    // ---- fonts: a stack of sizes; the console's faces push their own ----
    internal static readonly Stack<float> Fonts = new();
    internal static void PushFont(float size) => Fonts.Push(size);
    internal static void PopFont() { if (Fonts.Count > 0) Fonts.Pop(); }

    // ---- layout: one window at the origin, a cursor that items move down ----
    internal const float WindowWidth = 420f, WindowHeight = 720f;
    private static float2 _cursor, _lastMin, _lastMax;
    private static float _nextItemWidth;
    private static bool _edited; // text was typed into the last item
    private static readonly ImGuiStylePtr _style = new();
    private static readonly Stack<(ImGuiStyleVar Var, float Alpha)> _styleVars = new();

    internal static void ResetLayout()
    {
        _cursor = default;
        _lastMin = _lastMax = default;
        Fonts.Clear();
        _styleVars.Clear();
        _style.Alpha = 1f;
        _wrap.Clear();
        _styleColors = 0;
    }

    /// <summary>Claims an item of the given size at the cursor and moves the cursor below it.</summary>
    internal static void Item(float2 size)
    {
        ImGuiHost.LastInvisible = null;
        _edited = false;
        _lastMin = _cursor;
        _lastMax = _cursor + size;
        _cursor = new float2(0f, _lastMax.Y + _style.ItemSpacing.Y);
    }

    /// <summary>The room left on the cursor's line.</summary>
    internal static float AvailWidth => Math.Max(0f, WindowWidth - _cursor.X);

    public static float2 GetCursorScreenPos() => _cursor;
    public static void SetCursorScreenPos(in float2 pos) => _cursor = pos;
    /// <summary>Groups the items that follow; the stand-in lays them out as any other items.</summary>
    public static void BeginGroup() { }
    public static void EndGroup() { }
    public static float GetCursorPosX() => _cursor.X;
    public static void SetCursorPosX(float x) => _cursor = new float2(x, _cursor.Y);
    public static float2 GetItemRectMin() => _lastMin;
    public static float2 GetItemRectMax() => _lastMax;
    public static float2 GetWindowPos() => default;
    public static float GetWindowHeight() => WindowHeight;
    public static float2 GetWindowSize() => new(WindowWidth, WindowHeight);
    public static float GetScrollY() => 0f;
    public static float GetScrollMaxY() => 0f;
    public static void SetScrollY(float y) { }
    public static void SetNextItemWidth(float width) => _nextItemWidth = width;
    public static void SetNextWindowPos(float2 pos, ImGuiCond cond, float2 pivot) { }
    public static void SetNextWindowPos(ref float2 pos, ImGuiCond cond, ref float2? pivot) { }
    public static void SetWindowSize(ref float2 size, ImGuiCond cond) { }
    public static void Dummy(in float2 size) => Item(size);
    public static ImGuiStylePtr GetStyle() => _style;
    public static ImGuiIOPtr GetIO() => _io;
    private static readonly ImGuiIOPtr _io = new();
    public static ImGuiViewportPtr GetMainViewport() => new();
    public static ImDrawListPtr GetWindowDrawList() => new();
    public static float2 GetMousePos() => new(-1f, -1f);

    /// <summary>ABGR packed, as the draw list takes colours.</summary>
    public static uint ColorConvertFloat4ToU32(in float4 c) => new ImColor8(
        To8(c.X), To8(c.Y), To8(c.Z), To8(c.W));

    private static int To8(float v) => Math.Clamp((int)(v * 255f + 0.5f), 0, 255);

    public static void PushStyleVar(ImGuiStyleVar var, float value)
    {
        _styleVars.Push((var, _style.Alpha));
        if (var == ImGuiStyleVar.Alpha) _style.Alpha = value;
    }

    public static void PushStyleVar(ImGuiStyleVar var, in float2 value) => _styleVars.Push((var, _style.Alpha));

    public static void PopStyleVar() => PopStyleVar(1);

    public static void PopStyleVar(int count)
    {
        for (int i = 0; i < count && _styleVars.Count > 0; i++) _style.Alpha = _styleVars.Pop().Alpha;
    }

    // ---- the mouse: the stand-in has none, so no button is ever down or clicked ----
    public static bool IsMouseDown(ImGuiMouseButton button) => false;
    public static bool IsMouseClicked(ImGuiMouseButton button, bool repeat = false) => false;
    public static bool IsItemClicked() => false;

    /// <summary>The cursor's height inside the window.</summary>
    public static float GetCursorPosY() => _cursor.Y;

    /// <summary>The current font at its baked size.</summary>
    public static ImFontBakedPtr GetFontBaked() => new(GetFontSize());

    // ---- hover: the stand-in has no mouse, so nothing is ever hovered ----
    public static bool IsItemHovered() => false;
    public static bool IsItemHovered(ImGuiHoveredFlags flags) => false;
    public static bool IsWindowHovered(ImGuiHoveredFlags flags) => false;
    public static bool IsMouseHoveringRect(in float2 min, in float2 max, bool clip = true) => false;

    /// <summary>An item with no look of its own: pressed when its label (or bare id) is next in the queue.</summary>
    public static bool InvisibleButton(string id, in float2 size, ImGuiButtonFlags flags = ImGuiButtonFlags.None)
    {
        Item(size);
        ImGuiHost.LastInvisible = id;
        return ImGuiHost.TakeInvisiblePress(id);
    }

    public static bool BeginTooltip()
    {
        ImGuiHost.Record("[tooltip]");
        ImGuiHost.Depth++;
        return true;
    }

    public static void EndTooltip() => ImGuiHost.Depth--;

    public static bool InputDouble(ImString label, ref double value, double step, double stepFast, ImString format,
        ImGuiInputTextFlags flags)
    {
        Item(new float2(_nextItemWidth, GetFontSize()));
        bool typed = _edited = ImGuiHost.TakeTyped(label.ToString(), out double number);
        if (typed) value = number;
        ImGuiHost.Record($"[input] {ImGuiHost.InvisibleLabel(label.ToString())} = {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}{Mark(typed)}");
        return typed;
    }

    public static void Text(ReadOnlySpan<char> text) => Text(text.ToString());
    public static void TextColored(float4 color, ReadOnlySpan<char> text) => Text(text.ToString());

    /// <summary>A float field: recorded with its value; a typed number replaces it.</summary>
    public static bool InputFloat(string label, ref float value, float step, float stepFast, string format)
    {
        Item(new float2(_nextItemWidth, GetFontSize()));
        bool typed = _edited = ImGuiHost.TakeTyped(label, out double number);
        if (typed) value = (float)number;
        ImGuiHost.Record($"[input] {ImGuiHost.InvisibleLabel(label)} = {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}{Mark(typed)}");
        return typed;
    }

    /// <summary>Whether the last field was typed into: a typed entry is finished at once (as with Enter).</summary>
    public static bool IsItemDeactivatedAfterEdit() => _edited;

    /// <summary>Accepted; the stand-in keeps no window sizes.</summary>
    public static void SetNextWindowSize(in float2 size, ImGuiCond cond) { }

    /// <summary>A text field: recorded with its text; typed text (up to its capacity) replaces it.</summary>
    public static bool InputText(string label, ImInputString text)
    {
        Item(new float2(_nextItemWidth, GetFontSize()));
        bool typed = _edited = ImGuiHost.TakeTyped(label, out string typedText);
        if (typed) text.Set(typedText);
        ImGuiHost.Record($"[input] {ImGuiHost.InvisibleLabel(label)} = {text}{Mark(typed)}");
        return typed;
    }

    /// <summary>The double field with ImGui's defaults for the step and the format.</summary>
    public static bool InputDouble(string label, ref double value, double step = 0, double stepFast = 0,
        string format = "%.6f", ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
        => InputDouble((ImString)label, ref value, step, stepFast, (ImString)format, flags);

    public static ImGuiInternal Internal => default;

    /// <summary>A key press is a queued label, the key's name (e.g. "Keypad8"), taken as a button's.</summary>
    public static bool IsKeyPressed(ImGuiKey key, bool repeat = true) => ImGuiHost.TakePress(key.ToString());
}

/// <summary>The style values the mod reads: the current alpha and the spacings.</summary>
public sealed class ImGuiStylePtr
{
    public float Alpha = 1f;
    public float2 ItemSpacing = new(8f, 4f);
    public float2 ItemInnerSpacing = new(4f, 4f);
    public float ScrollbarSize = 14f;
}

/// <summary>The main viewport: a 1920 x 1080 screen whose work area is all of it.</summary>
public readonly struct ImGuiViewportPtr
{
    public float2 Pos => default;
    public float2 Size => new(1920f, 1080f);
    public float2 WorkPos => default;
    public float2 WorkSize => new(1920f, 1080f);
}

/// <summary>ImGui's internal calls: the last item's flags (disabled while inside a disabled block).</summary>
public readonly struct ImGuiInternal
{
    public ImGuiItemFlags GetItemFlags() => ImGuiHost.DisabledDepth > 0 ? ImGuiItemFlags.Disabled : ImGuiItemFlags.None;
}

/// <summary>A colour of four bytes; packs to the draw list's ABGR uint and back.</summary>
public readonly struct ImColor8
{
    public readonly byte R, G, B, A;
    public ImColor8(int r, int g, int b, int a = 255) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
    public static implicit operator uint(ImColor8 c) => (uint)c.R | ((uint)c.G << 8) | ((uint)c.B << 16) | ((uint)c.A << 24);
    public static implicit operator ImColor8(uint c) => new((byte)c, (byte)(c >> 8), (byte)(c >> 16), (byte)(c >> 24));
}

/// <summary>
/// A window's draw list. Text drawn on it is recorded with the frame's lines; shapes and clips are
/// accepted and draw nothing.
/// </summary>
public readonly struct ImDrawListPtr
{
    public void AddText(in float2 pos, uint col, string text) => ImGuiHost.RecordDrawn(text);
    public void AddText(in float2 pos, uint col, ReadOnlySpan<char> text) => ImGuiHost.RecordDrawn(text.ToString());
    public void AddText(in float2 pos, ImColor8 col, string text) => ImGuiHost.RecordDrawn(text);
    public void AddText(in float2 pos, ImColor8 col, ReadOnlySpan<char> text) => ImGuiHost.RecordDrawn(text.ToString());
    public void AddLine(in float2 a, in float2 b, uint col, float thickness) { }
    public void AddLine(in float2 a, in float2 b, ImColor8 col, float thickness) { }
    public void AddRect(in float2 min, in float2 max, uint col, float rounding, ImDrawFlags flags, float thickness) { }
    public void AddRect(in float2 min, in float2 max, ImColor8 col, float rounding, ImDrawFlags flags, float thickness) { }
    public void AddRectFilled(in float2 min, in float2 max, uint col, float rounding, ImDrawFlags flags) { }
    public void AddRectFilled(in float2 min, in float2 max, ImColor8 col, float rounding = 0f) { }
    public void AddRectFilled(in float2 min, in float2 max, ImColor8 col, float rounding, ImDrawFlags flags) { }
    public void AddRectFilledMultiColor(in float2 min, in float2 max, uint upperLeft, uint upperRight, uint lowerRight, uint lowerLeft) { }
    public void AddCircle(in float2 centre, float radius, ImColor8 col, int segments = 0, float thickness = 1f) { }
    public void AddCircleFilled(in float2 centre, float radius, ImColor8 col, int segments) { }
    public void AddCircleFilled(in float2 centre, float radius, ImColor8 col) { }
    public void AddCircleFilled(in float2 centre, float radius, uint col) { }
    public void AddTriangleFilled(in float2 a, in float2 b, in float2 c, ImColor8 col) { }
    public void AddPolyline(ReadOnlySpan<float2> points, ImColor8 col, int flags, float thickness) { }
    public void PushClipRect(in float2 min, in float2 max) { }
    public void PushClipRect(in float2 min, in float2 max, bool intersectWithCurrent) { }
    public void PopClipRect() { }
}

/// <summary>A font at one size: its ascent is four fifths of the size.</summary>
public readonly struct ImFontBakedPtr(float size)
{
    public float Ascent => 0.8f * size;
    public bool IsNull() => size <= 0f;
}

/// <summary>The draw-list calls that take an ImString.</summary>
public static class ImDrawListExtensions
{
    public static void AddText(ImDrawListPtr list, in float2 pos, uint col, ImString text) => list.AddText(pos, col, text.ToString());
    public static void AddLine(ImDrawListPtr list, in float2 a, in float2 b, uint col, float thickness) => list.AddLine(a, b, col, thickness);
}

/// <summary>The UI's input state: whether a text field holds the keyboard (set by a run or a test).</summary>
public sealed class ImGuiIOPtr
{
    public bool WantCaptureKeyboard { get; set; }
}

/// <summary>A text field's buffer of a fixed capacity: it holds what is typed into it, cut to its capacity.</summary>
public sealed class ImInputString
{
    private readonly System.Text.StringBuilder _text = new();
    private readonly int _capacity;
    public ImInputString(int capacity) { _text.Capacity = _capacity = capacity; }
    public void Clear() => _text.Clear();
    internal void Set(string text) => _text.Clear().Append(text.Length > _capacity ? text[.._capacity] : text);
    public override string ToString() => _text.ToString();
}
