// Stand-in for the game: the immediate-mode UI of Brutal.ImGuiApi as the mod calls it. Nothing is
// rendered. Every frame's drawn text, menus, buttons and items are recorded in order (ImGuiHost.Lines)
// so a run can print them, and a press is a queued label: Button, MenuItem, Selectable and Checkbox
// return true once when their label (the text before "##") is next in the queue; BeginMenu, tree
// nodes and headers open when their label is next in the queue or was pressed before.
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
    internal static bool InMenuBar;
    internal static int Depth;
    internal static int DisabledDepth;

    /// <summary>
    /// The lines drawn since the last <see cref="NewFrame"/>, indented by nesting: the main menu bar
    /// first (every BeginMainMenuBar of the frame appends to the one bar), then the rest in order.
    /// </summary>
    public static IReadOnlyList<string> Lines =>
        (_barLines.Count > 0 ? new[] { "[menu bar]" }.Concat(_barLines) : []).Concat(_lines).ToList();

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
        _lines.Clear();
        _barLines.Clear();
        InMenuBar = false;
        Depth = 0;
        DisabledDepth = 0;
    }

    /// <summary>Forgets queued presses and opened menus (a new session).</summary>
    public static void Reset()
    {
        _queue.Clear();
        _opened.Clear();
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

    /// <summary>True once when the label is next in the queue (never while disabled).</summary>
    internal static bool TakePress(string id)
    {
        string label = LabelOf(id);
        if (DisabledDepth > 0 || _queue.Count == 0 || _queue.Peek() != label) return false;
        _queue.Dequeue();
        Pressed.Add(label);
        return true;
    }

    /// <summary>A menu or tree node is open when its label is next in the queue or was opened before.</summary>
    internal static bool TakeOpen(string id, out bool pressed, bool openByDefault = false)
    {
        string label = LabelOf(id);
        pressed = TakePress(id);
        if (pressed) _opened.Add(label);
        return openByDefault || _opened.Contains(label);
    }

    internal static string Unformat(string text) => text.Replace("%%", "%");
}

public enum ImGuiCol { Text, Border, PopupBg, ScrollbarBg, ScrollbarGrab, ScrollbarGrabActive, ScrollbarGrabHovered }
public enum ImGuiCond { None, Always, Appearing, FirstUseEver }
public enum ImGuiStyleVar { Alpha, ItemSpacing, WindowBorderSize, WindowMinSize, WindowPadding, WindowRounding }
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
        ImGuiHost.Record($"[button] {ImGuiHost.LabelOf(label)}{(ImGuiHost.DisabledDepth > 0 ? " (disabled)" : "")}{Mark(pressed)}");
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
        ImGuiHost.Record($"[{(value ? "x" : " ")}] {ImGuiHost.LabelOf(label)}{Mark(pressed)}");
        return pressed;
    }

    public static void Text(string text) => ImGuiHost.Record(ImGuiHost.Unformat(text));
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
    public static void SameLine(int offset, float spacing) { }
    public static void PushID(string id) { }
    public static void PopID() { }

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
    public static void PushStyleColor(ImGuiCol col, float4 color) => _styleColors++;
    public static void PopStyleColor() => PopStyleColor(1);
    public static void PopStyleColor(int count) => _styleColors -= count;
    public static void PushTextWrapPos(float pos) => _wrap.Push(pos);
    public static void PopTextWrapPos() { if (_wrap.Count > 0) _wrap.Pop(); }
    public static float GetFontSize() => FontSize;
    public static float GetTextLineHeight() => FontSize;

    /// <summary>Width of the text at the fixed stand-in font: 7 px a character, 13 px a line.</summary>
    public static float2 CalcTextSize(string text) => new(7f * text.Length, FontSize);
    public static float2 CalcTextSize(ReadOnlySpan<char> text) => new(7f * text.Length, FontSize);
}
