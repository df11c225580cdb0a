// Stand-in for the game: the game's console-style UI helpers (KSA.ConsoleStyle, KSA.ConsoleWidgets,
// ImGuiHelper) as the mod calls them. Colours and sizes are fixed values; fonts are sizes on the
// ImGui stand-in's font stack; drawing goes to the ImGui stand-in's record: widgets record their
// label and take presses from its queue like the ImGui widgets do.
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

public static class ConsoleStyle
{
    private const float BaseFont = 13f;

    public static readonly float4 Danger = new(0.95f, 0.35f, 0.3f, 1f);
    public static readonly float4 Positive = new(0.4f, 0.9f, 0.5f, 1f);
    // The colours the console passes by reference are plain fields, as the game keeps them.
    public static float4 TextPrimary = new(0.92f, 0.92f, 0.92f, 1f);
    public static float4 TextMuted = new(0.6f, 0.6f, 0.6f, 1f);
    public static float4 Panel = new(30 / 255f, 32 / 255f, 36 / 255f, 1f);
    public static float4 Transparent = new(0f, 0f, 0f, 0f);
    public static readonly float4 TextLabel = new(0.75f, 0.78f, 0.8f, 1f);
    public static readonly float4 Frame = new(0.3f, 0.33f, 0.36f, 1f);
    public static readonly float4 PanelRaised = new(0.16f, 0.17f, 0.19f, 1f);

    public static uint TextPrimaryU32 => U32(TextPrimary);
    public static uint TextMutedU32 => U32(TextMuted);
    public static uint TextLabelU32 => U32(TextLabel);
    public static uint FrameU32 => U32(Frame);
    public static uint PanelRaisedU32 => U32(PanelRaised);
    public static uint PanelU32 => new ImColor8(30, 32, 36, 255);
    public static uint DangerU32 => U32(Danger);
    public static uint HairlineU32 => new ImColor8(70, 74, 80, 255);
    public static uint InsetU32 => new ImColor8(18, 19, 22, 255);
    public static uint RowHoverWashU32 => new ImColor8(255, 255, 255, 20);
    public static uint ButtonHoverLightenU32 => new ImColor8(255, 255, 255, 30);
    public static uint ActiveToolU32 => new ImColor8(90, 170, 255, 255);
    public static uint TopHighlightU32 => new ImColor8(255, 255, 255, 25);

    public static float FrameHeightPx => 22f * ImGuiHelper.InterfaceScale;
    public static float FrameRoundingPx => 3f * ImGuiHelper.InterfaceScale;
    public static float BezelInsetPx => 2f * ImGuiHelper.InterfaceScale;
    public static float WindowBorderThicknessPx => 1f * ImGuiHelper.InterfaceScale;
    public static float2 ScaledWindowPaddingPx => new float2(8f, 8f) * ImGuiHelper.InterfaceScale;

    private static uint U32(float4 c) => ImGui.ColorConvertFloat4ToU32(in c);

    public static void EnsureInitialized() { }

    /// <summary>The colour with its alpha scaled by the style's current alpha.</summary>
    public static uint ApplyAlpha(uint colour) => ApplyAlpha(colour, 1f);

    /// <summary>The colour with its alpha scaled by <paramref name="alpha"/> and the style's current alpha.</summary>
    public static uint ApplyAlpha(uint colour, float alpha)
    {
        uint a = colour >> 24;
        uint scaled = (uint)Math.Clamp((int)(a * alpha * ImGui.GetStyle().Alpha + 0.5f), 0, 255);
        return (colour & 0x00FFFFFFu) | (scaled << 24);
    }

    // ---- faces: the label face (optionally scaled), the value face and the small signature face ----
    public static void PushLabelFont() => PushLabelFont(1f);
    public static void PushLabelFont(float scale) => ImGui.PushFont(BaseFont * scale * ImGuiHelper.InterfaceScale);
    public static void PushValueFont() => ImGui.PushFont(BaseFont * ImGuiHelper.InterfaceScale);
    public static void PushSignatureFont() => PushSignatureFont(1f);
    public static void PushSignatureFont(float scale) => ImGui.PushFont(11f * scale * ImGuiHelper.InterfaceScale);
    public static void PopFont() => ImGui.PopFont();

    /// <summary>The room from the cursor to the window's right edge.</summary>
    public static float ContentAvailWidth() => ImGui.AvailWidth;

    /// <summary>
    /// Opens a console-styled window (title bar with its tag, close button): recorded as a window
    /// headed by its title; a queued "close" label presses the close button. Always visible.
    /// </summary>
    public static bool BeginWindow(ReadOnlySpan<char> id, ReadOnlySpan<char> title, ReadOnlySpan<char> tag, ref bool open,
        float2 size, ImGuiWindowFlags flags, ImGuiCond cond, bool docked)
    {
        ImGui.Begin($"{title} ({tag})##{id}", flags);
        if (ImGui.SmallButton("close")) open = false;
        _opened = Layout(ImGui.GetCursorScreenPos() - new float2(0f, TitleBar), size); // the body starts under the close button
        return true;
    }

    /// <summary>A console window with no close button (the strip): opened like the one with it.</summary>
    public static bool BeginWindow(ReadOnlySpan<char> id, ReadOnlySpan<char> title, ReadOnlySpan<char> tag,
        float2 size, ImGuiWindowFlags flags, ImGuiCond cond, bool docked)
    {
        ImGui.Begin($"{title} ({tag})##{id}", flags);
        _opened = Layout(ImGui.GetCursorScreenPos(), size);
        return true;
    }

    public static void EndWindow() => ImGui.End();

    // ---- the window's parts and their sizes ----
    public static float TitlebarHeight => TitleBar;
    public static float FooterHeight => TitleBar;
    public static float ContentPaddingPx => 8f * ImGuiHelper.InterfaceScale;
    public static float TitlebarHorizontalPaddingPx => 10f * ImGuiHelper.InterfaceScale;
    public static float TitlebarContextTagGapPx => 8f * ImGuiHelper.InterfaceScale;
    public static float TitlebarSignatureGapPx => 6f * ImGuiHelper.InterfaceScale;
    public static float CloseButtonSizePx => 16f * ImGuiHelper.InterfaceScale;
    public static float ScrollbarGutterPx => 2f * ImGuiHelper.InterfaceScale;

    /// <summary>The widget look (frame padding, spacing): pushed and popped in pairs; nothing to draw here.</summary>
    public static void PushWidgetStyle() { }
    public static void PopWidgetStyle() { }

    /// <summary>The window's scrolling body at its place under the title bar.</summary>
    public static void BeginBody() => ImGuiHost.Depth++;

    /// <summary>A scrolling body at a place and size: the cursor moves to its top-left corner.</summary>
    public static void BeginBody(ReadOnlySpan<char> id, float2 pos, float2 size, ImGuiWindowFlags flags)
    {
        ImGui.SetCursorScreenPos(pos);
        ImGuiHost.Depth++;
    }

    public static void EndBody() => ImGuiHost.Depth--;

    /// <summary>The footer strip: its buttons are recorded under "[footer]".</summary>
    public static void BeginFooter()
    {
        ImGuiHost.Record("[footer]");
        ImGuiHost.Depth++;
    }

    public static void EndFooter() => ImGuiHost.Depth--;

    private static ConsoleLayout? _opened;

    /// <summary>
    /// The console window's parts: those of the window last opened by BeginWindow, else of the window
    /// being drawn. A title bar on top, a footer at the bottom, the body between.
    /// </summary>
    public static ConsoleLayout CurrentLayout => _opened ?? Layout(ImGui.GetWindowPos(), ImGui.GetWindowSize());

    private static float TitleBar => FrameHeightPx + 2f * ScaledWindowPaddingPx.Y;

    private static ConsoleLayout Layout(float2 pos, float2 size)
    {
        float bar = TitleBar;
        float body = Math.Max(0f, size.Y - 2f * bar);
        return new ConsoleLayout(pos, size, pos, new float2(size.X, bar),
            pos + new float2(0f, bar), new float2(size.X, body),
            pos + new float2(0f, bar + body), new float2(size.X, bar));
    }

    /// <summary>The footer's inner padding at each side.</summary>
    public static float FooterHorizontalPaddingPx => 10f * ImGuiHelper.InterfaceScale;

    /// <summary>A warning in the footer's own line.</summary>
    public static void FooterWarning(string text) => ImGuiHost.Record($"[footer warning] {text}");

    /// <summary>A status in the footer's own line; a pending one waits on an answer.</summary>
    public static void FooterStatus(string text, bool pending) => ImGuiHost.Record($"[footer] {text}{(pending ? " (pending)" : "")}");

    /// <summary>Moves the cursor so that <paramref name="width"/> of buttons end at the footer's right padding.</summary>
    public static void FooterRightAlign(float width)
    {
        ConsoleLayout layout = CurrentLayout;
        float right = layout.FooterPos.X + layout.FooterSize.X - FooterHorizontalPaddingPx;
        ImGui.SetCursorScreenPos(new float2(right - width, layout.FooterPos.Y + (layout.FooterSize.Y - ConsoleWidgets.ButtonHeight) * 0.5f));
    }
}

/// <summary>A console window's parts in screen pixels: the whole window, its title bar, body and footer.</summary>
public readonly record struct ConsoleLayout(float2 WindowPos, float2 WindowSize, float2 TitlebarPos, float2 TitlebarSize,
    float2 BodyPos, float2 BodySize, float2 FooterPos, float2 FooterSize);

/// <summary>The game's console widgets: rows, buttons, combos, wells and cards.</summary>
public static class ConsoleWidgets
{
    public static float RowControlWidth => 180f * ImGuiHelper.InterfaceScale;
    public static float MinRowGapPx => 4f * ImGuiHelper.InterfaceScale;
    public static float MinControlGapPx => 8f * ImGuiHelper.InterfaceScale;
    public static float ReadoutColumnGapPx => 12f * ImGuiHelper.InterfaceScale;
    public static float RegionHeaderRuleGapPx => 6f * ImGuiHelper.InterfaceScale;
    public static float RowLabelInsetPx => 0f;
    public static float CheckboxStateGapPx => 6f * ImGuiHelper.InterfaceScale;
    public static float ComboTextPaddingPx => 6f * ImGuiHelper.InterfaceScale;
    public static float TooltipRoundingPx => 4f * ImGuiHelper.InterfaceScale;

    /// <summary>The open row's top-left corner.</summary>
    public static float2 RowMin { get; private set; }

    /// <summary>Whether the mouse is over the open row (never, in the stand-in).</summary>
    public static bool RowHovered => false;

    /// <summary>Opens a row: its label at the left, the cursor left at the control column on the right.</summary>
    public static void BeginRow(string label)
    {
        RowMin = ImGui.GetCursorScreenPos();
        if (!string.IsNullOrWhiteSpace(label)) ImGuiHost.Record(label);
        float width = ConsoleStyle.ContentAvailWidth();
        ImGui.SetCursorScreenPos(new float2(RowMin.X + Math.Max(0f, width - RowControlWidth), RowMin.Y));
    }

    public static void EndRow() { }

    public static float ButtonWidth(string label) => ImGui.CalcTextSize(label).X + 2f * ComboTextPaddingPx;
    public static float ButtonWidth(ReadOnlySpan<char> label) => ButtonWidth(label.ToString());

    /// <summary>A rule across the row.</summary>
    public static void Rule() => ImGuiHost.Record("----");

    /// <summary>A label and its value on one row.</summary>
    public static void Readout(string label, string value)
    {
        ImGuiHost.Record($"{label}: {ImGuiHost.Unformat(value)}");
        ImGui.Item(new float2(ImGui.AvailWidth, ConsoleStyle.FrameHeightPx));
    }

    /// <summary>The height of a footer button.</summary>
    public static float ButtonHeight => ConsoleStyle.FrameHeightPx;

    /// <summary>A button in the ready colour; pressed like <see cref="Button"/>.</summary>
    public static bool PrimaryButton(string label, string id, float2 size = default) => Button(label, id, size);

    /// <summary>A button in the danger colour; pressed like <see cref="Button"/>.</summary>
    public static bool DangerButton(string label, string id, float2 size = default) => Button(label, id, size);
    public static bool DangerButton(ReadOnlySpan<char> label, string id, float2 size = default) => Button(label.ToString(), id, size);

    /// <summary>A button in the go colour; pressed like <see cref="Button"/>.</summary>
    public static bool PositiveButton(ReadOnlySpan<char> label, string id, float2 size = default) => Button(label.ToString(), id, size);
    public static bool Button(ReadOnlySpan<char> label, string id, float2 size = default) => Button(label.ToString(), id, size);

    /// <summary>A button showing <paramref name="label"/>; pressed when that label, or its id, is next in the queue.</summary>
    public static bool Button(string label, string id, float2 size = default)
    {
        bool pressed = ImGuiHost.TakePress(label) || ImGuiHost.TakePress(id);
        ImGuiHost.Record($"[button] {label}{(ImGuiHost.DisabledDepth > 0 ? " (disabled)" : "")}{(pressed ? "  <- pressed" : "")}");
        ImGui.Item(new float2(size.X > 0f ? size.X : ButtonWidth(label), size.Y > 0f ? size.Y : ConsoleStyle.FrameHeightPx));
        return pressed;
    }

    public static bool Checkbox(ReadOnlySpan<char> id, ref bool value)
    {
        bool pressed = ImGui.Checkbox(id.ToString(), ref value);
        ImGui.Item(new float2(ConsoleStyle.FrameHeightPx, ConsoleStyle.FrameHeightPx));
        return pressed;
    }

    /// <summary>A combo showing <paramref name="preview"/>; open when its label is queued or was opened.</summary>
    public static bool BeginComboControl(ReadOnlySpan<char> id, string preview)
    {
        bool open = ImGuiHost.TakeOpen(id.ToString(), out bool pressed);
        ImGuiHost.Record($"[combo] {ImGuiHost.LabelOf(id.ToString())} = {preview}{(pressed ? "  <- pressed" : "")}");
        if (open) ImGuiHost.Depth++;
        return open;
    }

    public static void EndComboControl() => ImGuiHost.Depth--;

    /// <summary>A one-line text field; typed text replaces its line and finishes the entry (as with Enter).</summary>
    public static bool TextLine(string id, ref string text, bool multiline, ref bool done)
    {
        bool typed = ImGuiHost.TakeTyped(id, out string typedText);
        if (typed) (text, done) = (typedText, true);
        ImGuiHost.Record($"[input] {ImGuiHost.InvisibleLabel(id)} = {text}{(typed ? "  <- pressed" : "")}");
        return typed;
    }

    public static bool BeginTooltipCard(string title, float width)
    {
        ImGuiHost.Record("[card] " + ImGuiHost.Unformat(title));
        ImGuiHost.Depth++;
        return true;
    }

    public static void EndTooltipCard() => ImGuiHost.Depth--;

    /// <summary>The recessed well a picture sits in: a frame only, nothing recorded.</summary>
    public static void InputWell(float2 min, float2 size) { }
}

/// <summary>The interface scale the player chose (1 in the stand-in).</summary>
public static class ImGuiHelper
{
    public static float InterfaceScale => 1f;
}

/// <summary>An option a combo can list: a key that identifies it and the name it shows.</summary>
public interface IComboable
{
    string GetKey();
    string GetName();
}

/// <summary><c>using (new ImGuiDisabledScope(disabled))</c>: the widgets inside are disabled when it is true.</summary>
public readonly struct ImGuiDisabledScope : IDisposable
{
    private readonly bool _disabled;

    public ImGuiDisabledScope(bool disabled)
    {
        _disabled = disabled;
        ImGui.BeginDisabled(disabled);
    }

    public void Dispose() => ImGui.EndDisabled();
}


/// <summary>A view the game renders into (the flight view, the map).</summary>
public interface IViewport { }

/// <summary>The game's main view; the one the frame's overlays draw into.</summary>
public interface IGameViewport : IViewport { }

/// <summary>The game's key-bound actions the mod names, numbered as the mod casts them (the planner's is 38).</summary>
public enum InputAction { ConsoleToggle, TransferPlanner = 38 }

/// <summary>The game's key bindings: the key assigned to each action, as the game prints it.</summary>
public static class Input
{
    private static readonly Dictionary<InputAction, string> _assigned = new()
    {
        [InputAction.ConsoleToggle] = "C",
        [InputAction.TransferPlanner] = "T",
    };

    public static string GetAssignmentString(InputAction action) => _assigned.TryGetValue(action, out var key) ? key : "";
}

/// <summary>Converts a size given as a share of the reference screen to pixels.</summary>
public static class ScreenReference
{
    /// <summary>The reference screen the UV sizes are shares of.</summary>
    public static readonly float2 Pixels = new(1920f, 1080f);

    public static float2 UvToPixels(float2 uv) => new(uv.X * Pixels.X, uv.Y * Pixels.Y);
}

/// <summary>
/// A modal popup. Creating one opens it: it joins the open popups, which the host draws each frame
/// (<see cref="DrawAll"/>) until one sets <see cref="Active"/> false.
/// </summary>
public abstract class Popup
{
    private static readonly List<Popup> _open = new();
    private static int _next;

    public bool Active { get; set; } = true;
    protected readonly string WindowId;

    protected Popup()
    {
        WindowId = "##popup" + _next++;
        _open.Add(this);
    }

    /// <summary>The open popups, oldest first.</summary>
    public static IReadOnlyList<Popup> Open => _open;

    /// <summary>Draws every active popup and drops the closed ones (the host calls it once a frame).</summary>
    public static void DrawAll()
    {
        foreach (Popup popup in _open.ToArray())
        {
            if (popup.Active) popup.OnDrawUi();
        }
        _open.RemoveAll(p => !p.Active);
    }

    protected abstract void OnDrawUi();

    /// <summary>A popup's default size as a share of the reference screen.</summary>
    protected static readonly float2 DEFAULT_SIZE_UV = new(0.2f, 0.15f);

    /// <summary>The CANCEL button: closes the popup.</summary>
    protected static readonly PopupButton<Popup> PopupButtonCancel = new("CANCEL", static popup => popup.Active = false);

    protected static PopupButton<T> CreateButton<T>(string label, Action<T> onPress) where T : Popup => new(label, onPress);

    /// <summary>Opens the modal: recorded as a popup headed by its title.</summary>
    protected static bool BeginConsoleModalSized(string id, string title, float2 size, bool open)
    {
        ImGuiHost.Record($"[popup] {title}");
        ImGuiHost.Depth++;
        return true;
    }

    protected static void CenteredWrappedText(string text) => ImGui.TextWrapped(text);

    protected static void EndConsoleBody() { }

    /// <summary>The popup's buttons in one row; a pressed one runs its action on the popup.</summary>
    protected static void DrawConsoleButtonRow<T>(T popup, PopupButton<T>[] buttons) where T : Popup
    {
        foreach (PopupButton<T> button in buttons)
        {
            if (ConsoleWidgets.Button(button.Label, button.Label + popup.WindowId)) button.OnPress(popup);
        }
    }

    protected static void EndConsoleModal() => ImGuiHost.Depth--;
}

/// <summary>A popup button: its label and what a press does to the popup.</summary>
public sealed class PopupButton<T>(string label, Action<T> onPress) where T : Popup
{
    public string Label { get; } = label;
    public Action<T> OnPress { get; } = onPress;
}

/// <summary>A popup that runs an action when the player confirms it.</summary>
public abstract class SuccessActionPopup(Action onSuccess) : Popup
{
    public void OnSuccess() => onSuccess();
}
