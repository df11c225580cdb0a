using System;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Canvas;

/// <summary>
/// <para>
///   A rendered picture. Every picture sits in the recessed well from <see cref="Begin"/> /
///   <see cref="End"/> or shows <see cref="EmptyState"/> instead, and the plot primitives draw on
///   the frame's draw list inside one clip.
/// </para>
/// <para>
///   Everything that repeats is written once here: the empty state, the frame-and-clip paint,
///   the axis lanes, ticks, guides and legend, the small text lanes fitted to their room, and
///   the big readout, which steps down through smaller faces until it fits the column.
/// </para>
/// </summary>
internal static class Picture
{
	// The span of the active folder tab along the band's bottom edge: a frame opened right
	// beneath it paints over that stretch of its top edge, so the tab opens into the well.
	private static bool _gapSet;
	private static float _gapX0, _gapX1, _gapY;

	internal const float StripPlot = 16f;

	/// <summary>The height of the empty state's well.</summary>
	internal static float EmptyHeight => 72f * ImGuiHelper.InterfaceScale;

	/// <summary>
	///   Notes the picture's shape under <paramref name="id"/> and returns <paramref name="hasData"/>:
	///   <see langword="true"/> when the picture should draw rather than its empty state.
	/// </summary>
	internal static bool Shows(string id, bool hasData)
	{
		ConsoleUi.NoteShape(id, hasData ? 1 : 0);
		return hasData;
	}

	/// <summary>The well at the empty height with the sentence centred in it.</summary>
	internal static void EmptyState(string sentence)
	{
		using PictureScope scope = Open(EmptyHeight);
		Empty(scope.Frame, sentence);
	}

	/// <summary>Opens a picture of the given height, closed again at Dispose, see <see cref="PictureScope"/>.</summary>
	internal static PictureScope Open(float height) => new(height);

	// The surface starts this far in from the well's edge.
	private static float FrameInset => ConsoleStyle.BezelInsetPx + 1f;

	// The height a picture that wants `inside` of plot room needs, insets included.
	internal static float FrameHeight(float inside) => inside + FrameInset * 2f;

	/// <summary>A frame of the column's width and no real height, for measuring before anything is drawn.</summary>
	internal static PictureFrame Probe()
	{
		float inset = FrameInset;
		return new PictureFrame(
			new float2(0f, 0f),
			new float2(Math.Max(40f * ImGuiHelper.InterfaceScale, ConsoleStyle.ContentAvailWidth()) - inset * 2f, 1f),
			ImGui.GetWindowDrawList(), ImGuiHelper.InterfaceScale);
	}

	/// <summary>
	///   Claims the height, paints the recessed well and pushes one clip across the frame's
	///   inside. Every plot primitive must draw on <see cref="PictureFrame.Dl"/> so it stays in
	///   that clip; <see cref="End"/> pops it.
	/// </summary>
	internal static PictureFrame Begin(float height)
	{
		float scale = ImGuiHelper.InterfaceScale;
		float width = Math.Max(40f * scale, ConsoleStyle.ContentAvailWidth());
		float2 o = ImGui.GetCursorScreenPos();
		float2 size = new(width, Math.Max(40f * scale, height));
		ConsoleWidgets.InputWell(o, size);

		ImDrawListPtr dl = ImGui.GetWindowDrawList();
		if (_gapSet && Math.Abs(_gapY - o.Y) < 1.5f)
		{
			float border = ConsoleStyle.WindowBorderThicknessPx;
			dl.AddRectFilled(new float2(_gapX0 + border, o.Y - 1f),
				new float2(_gapX1 - border, o.Y + ConsoleStyle.BezelInsetPx + border + 1f),
				ConsoleStyle.ApplyAlpha(ConsoleStyle.InsetU32), 0f, ImDrawFlags.None);
		}
		_gapSet = false;

		float inset = FrameInset;
		float2 min = o + new float2(inset, inset);
		float2 max = o + size - new float2(inset, inset);
		dl.PushClipRect(min, max, true);
		return new PictureFrame(min, max, dl, scale);
	}

	/// <summary>Pops the clip and claims the frame's space in the layout.</summary>
	internal static void End(in PictureFrame f)
	{
		f.Dl.PopClipRect();
		float inset = FrameInset;
		ImGui.SetCursorScreenPos(new float2(f.Min.X - inset, f.Max.Y + inset));
		ImGui.Dummy(new float2(f.Width + 2f * inset, 0f));
		ImGui.Spacing();
	}

	/// <summary>The plot lanes for `f`, so the geometry cannot be typed a second time.</summary>
	internal static PictureLanes Lanes(in PictureFrame f, float head, float left = 0f, float right = 0f,
		float bottom = 0f, float minPlot = 48f) =>
		PictureLayout.Split(f.Box, head, left, right, bottom, minPlot * f.Scale);

	private static float SmallFontSize
	{
		get
		{
			ConsoleUi.PushSmall();
			float h = ImGui.GetFontSize();
			ConsoleStyle.PopFont();
			return h;
		}
	}

	/// <summary>The text lane's height for <paramref name="rows"/> lines of the small face.</summary>
	internal static float TextLaneHeight(int rows = 1) => (SmallFontSize + 3f * ImGuiHelper.InterfaceScale) * rows + 2f * ImGuiHelper.InterfaceScale;

	/// <summary>The readout lane's height: the number's box when there is one, else a text lane or a thin line of air.</summary>
	internal static float HeadHeight(in PictureFrame f, string big, bool text = false)
	{
		if (!string.IsNullOrEmpty(big))
			return BigNumberBox(f, big).H + 2f * f.Scale;
		return text ? TextLaneHeight() : 3f * f.Scale;
	}

	/// <summary>The width a tick label needs: the wider of two texts in the small face, plus padding.</summary>
	internal static float TickWidth(string a, string b = "")
		=> Math.Max(ConsoleUi.SmallWidth(a), ConsoleUi.SmallWidth(b)) + 8f * ImGuiHelper.InterfaceScale;

	// What the readout box leaves beside it, so head text is never laid where the number was drawn.
	private static float HeadRoom(in PictureFrame f, in PicBox head, string big)
		=> (string.IsNullOrEmpty(big) ? head.W : BigNumberBox(f, big).X - head.X) - 8f * f.Scale;

	/// <summary>
	///   Whether <paramref name="text"/> fits the head lane once <paramref name="big"/> has been
	///   set, so a caller that wants the sentence instead of an ellipsis can ask rather than measure.
	/// </summary>
	internal static bool HeadTextFits(in PictureFrame f, in PicBox head, string text, string big = "")
		=> ConsoleUi.SmallWidth(text) <= HeadRoom(f, head, big);

	/// <summary>The head lane's text in the small face, ellipsised to the room left of the readout.</summary>
	internal static void HeadText(in PictureFrame f, in PicBox head, string text, ImColor8 color, string big = "")
	{
		if (string.IsNullOrEmpty(text) || head.H <= 0f)
			return;
		float room = HeadRoom(f, head, big);
		ConsoleUi.PushSmall();
		string s = ConsoleUi.FitEllipsis(text, room);
		ImDrawListPtr dl = f.Dl;
		float2 p = new(head.X + 4f * f.Scale, head.Y + (head.H - ImGui.GetFontSize()) * 0.5f);
		dl.AddText(p, color, s);
		ConsoleStyle.PopFont();
	}

	/// <summary>One line in the head lane on hover with the zoom gestures.</summary>
	internal static void ZoomHint(in PictureFrame f, in PicBox head, bool hovered, string big = "")
	{
		if (hovered)
			HeadText(f, head, "Wheel zooms, middle click fits", Palette.Dim.Solid, big);
	}

	/// <summary>One line of text in a lane, left-, centre- or right-aligned by <paramref name="align"/>, ellipsised to fit.</summary>
	internal static void LaneText(in PictureFrame f, in PicBox lane, string text, ImColor8 color, int align = -1)
	{
		if (string.IsNullOrEmpty(text) || lane.H <= 0f || lane.W <= 0f)
			return;
		ConsoleUi.PushSmall();
		float pad = 4f * f.Scale;
		string t = ConsoleUi.FitEllipsis(text, lane.W - pad * 2f);
		float w = ImGui.CalcTextSize(t).X;
		float x = align < 0 ? lane.X + pad :
			align > 0 ? lane.Right - w - pad : lane.X + (lane.W - w) * 0.5f;
		ImDrawListPtr dl = f.Dl;
		float2 p = new(x, lane.Y + (lane.H - ImGui.GetFontSize()) * 0.5f);
		dl.AddText(p, color, t);
		ConsoleStyle.PopFont();
	}

	/// <summary>A dashed guide across the plot at <paramref name="y"/>.</summary>
	internal static void GuideY(in PictureFrame f, in PicBox plot, float y, ImColor8 color) => Glyphs.DashedLine(
		f.Dl, new float2(plot.X, y), new float2(plot.Right, y), color, 1f * f.Scale, 3f * f.Scale, 3f * f.Scale);

	/// <summary>The bottom axis' ticks and values across the plot, at the density the plot width can carry.</summary>
	internal static void AxisX(in PictureFrame f, in PictureLanes lanes, double lo, double hi, bool time,
		Func<double, float> toX, Func<double, string> text)
	{
		Span<double> buf = stackalloc double[12];

		// The labels are measured at a four-tick density first, and that width sets the real count.
		double worst = time ? AxisTicks.TimeStep(hi - lo, 4) : AxisTicks.NiceStep(hi - lo, 4);
		int seen = AxisTicks.Fill(lo, hi, worst, buf);
		ConsoleUi.PushSmall();
		float w = 0f;
		for (int i = 0; i < seen; i++)
			w = Math.Max(w, ImGui.CalcTextSize(text(buf[i])).X);
		ConsoleStyle.PopFont();
	int n = Math.Clamp((int)(lanes.Plot.W / (w + 14f * f.Scale)), 1, 8);
		double step = time ? AxisTicks.TimeStep(hi - lo, n) : AxisTicks.NiceStep(hi - lo, n);
		int count = AxisTicks.Fill(lo, hi, step, buf);
		TicksX(f, lanes, buf[..count], toX, text);
	}

	/// <summary>A value axis' ticks and values down the plot, at the density the plot height can carry.</summary>
	internal static void AxisY(in PictureFrame f, in PictureLanes lanes, double lo, double hi,
		Func<double, float> toY, Func<double, string> text, double step = double.NaN)
	{
		// One tick per 2.4 lines of the small face, between one and eight.
		int n = Math.Clamp((int)(lanes.Plot.H / (SmallFontSize * 2.4f)), 1, 8);
		Span<double> buf = stackalloc double[12];
		int count = AxisTicks.Fill(lo, hi, double.IsFinite(step) ? step : AxisTicks.NiceStep(hi - lo, n), buf);
		TicksY(f, lanes, buf[..count], toY, text);
	}

	/// <summary>Ticks under the plot and centred labels in the bottom lane; a label that would overlap one already drawn is skipped.</summary>
	internal static void TicksX(in PictureFrame f, in PictureLanes lanes, ReadOnlySpan<double> ticks,
		Func<double, float> toX, Func<double, string> text)
	{
		PicBox plot = lanes.Plot;
		PicBox bottom = lanes.Bottom;
		float sc = f.Scale;
		ConsoleUi.PushSmall();
	float lastL = float.PositiveInfinity, lastR = float.NegativeInfinity;
	float yt = bottom.Y + (bottom.H - ImGui.GetFontSize()) * 0.5f;
	foreach (double v in ticks)
	{
		float x = toX(v);
		if (x < plot.X - 1f || x > plot.Right + 1f) continue;
		f.Dl.AddLine(new float2(x, plot.Bottom), new float2(x, plot.Bottom + 3f * sc), Palette.Dim.A(0.8f), 1f * sc);
		if (bottom.H <= 0f) continue;
		string lab = text(v);
		float w = ImGui.CalcTextSize(lab).X;
		float lx = Math.Clamp(x - w * 0.5f, bottom.X + 2f * sc, Math.Max(bottom.X + 2f * sc, bottom.Right - w - 2f * sc));
		if (lx < lastR + 6f * sc && lx + w > lastL - 6f * sc) continue;
		f.Dl.AddText(new float2(lx, yt), Palette.Dim.Solid, lab);
		lastL = Math.Min(lastL, lx);
		lastR = Math.Max(lastR, lx + w);
	}
	ConsoleStyle.PopFont();
	}

	/// <summary>Ticks and right-aligned labels down the left lane, plus horizontal guides across the plot.</summary>
	internal static void TicksY(in PictureFrame f, in PictureLanes lanes, ReadOnlySpan<double> ticks,
		Func<double, float> toY, Func<double, string> text)
	{
		PicBox plot = lanes.Plot;
		PicBox left = lanes.Left;
		float sc = f.Scale;
		ConsoleUi.PushSmall();
		float h = ImGui.GetFontSize();
		float lastY = float.NegativeInfinity;
		foreach (double v in ticks)
		{
			float y = toY(v);
			if (y < plot.Y - 1f || y > plot.Bottom + 1f) continue;
			f.Dl.AddLine(new float2(plot.X, y), new float2(plot.Right, y), Palette.Grid.A(0.3f), 1f * sc);
			if (left.W <= 0f) continue;
			string lab = text(v);
			if (lab.Length == 0) continue;
			float w = ImGui.CalcTextSize(lab).X;
			float yi = Math.Clamp(y - h * 0.5f, left.Y, Math.Max(left.Y, left.Bottom - h));
			if (Math.Abs(yi - lastY) < h) continue;    // two ticks inside one line collapse to one label
			f.Dl.AddText(new float2(left.Right - w - 4f * sc, yi), Palette.Dim.Solid, lab);
			lastY = yi;
		}
		ConsoleStyle.PopFont();
	}

	/// <summary>
	///   A label on its own plate with a shadow under the text, for something that has to be read
	///   against the trace or disc it sits on. It is clamped inside the frame.
	/// </summary>
	internal static void Text(in PictureFrame f, float2 at, string text, ImColor8 color)
	{
		if (string.IsNullOrEmpty(text))
			return;
		float2 size = ImGui.CalcTextSize(text);
		float pad = 2f * f.Scale;
		float x = Math.Clamp(at.X, f.Min.X + pad, Math.Max(f.Min.X + pad, f.Max.X - size.X - pad));
		float y = Math.Clamp(at.Y, f.Min.Y + pad, Math.Max(f.Min.Y + pad, f.Max.Y - size.Y - pad));
		const float rounding = 2f;
		float2 o = new(x, y);
		f.Dl.AddRectFilled(o - new float2(pad, pad * 0.5f), o + size + new float2(pad, pad * 0.5f), Palette.Plate, rounding);
		f.Dl.AddText(o + new float2(pad * 0.5f, pad * 0.5f), Palette.Shadow, text);
		f.Dl.AddText(o, color, text);
	}

	/// <summary>One answer in the top right corner, as large as the frame's width takes.</summary>
	internal static ScreenRect BigNumber(in PictureFrame f, string text, ImColor8 color)
	{
		ScreenRect box = BigNumberBox(f, text);
		if (box.W <= 0f) return box;

		float pad = 3f * f.Scale;
		PushBigFont(f, text);
		f.Dl.AddText(new float2(box.X + pad, box.Y + pad), color, text);
		ConsoleStyle.PopFont();
		return box;
	}

	/// <summary>
	///   Where <see cref="BigNumber"/> would draw its text, as a rectangle and with no font left
	///   pushed, so other text can be kept out of it. Empty text gives the zero box.
	/// </summary>
	internal static ScreenRect BigNumberBox(in PictureFrame f, string text)
	{
		if (string.IsNullOrEmpty(text))
			return default;

		PushBigFont(f, text);
		float2 size = ImGui.CalcTextSize(text);
		ConsoleStyle.PopFont();

		float pad = 6f * f.Scale;
		float2 o = new(f.Max.X - size.X - pad, f.Min.Y + pad * 0.5f);
		return new ScreenRect(o.X - pad * 0.5f, o.Y - pad * 0.5f, size.X + pad, size.Y + pad);
	}

	// The answer face when the text fits 55% of the width, else the title face at 70%, else the row face.
	private static void PushBigFont(in PictureFrame f, string text)
	{
		ConsoleUi.PushAnswer();
		if (ImGui.CalcTextSize(text).X <= f.Width * 0.55f) return;

		ConsoleStyle.PopFont();
		ConsoleUi.PushTitle();
		if (ImGui.CalcTextSize(text).X <= f.Width * 0.7f) return;

		ConsoleStyle.PopFont();
		ConsoleUi.PushRow();
	}

	/// <summary>Centred, muted, wrapped: the sentence an absent trace gets.</summary>
	internal static void Empty(in PictureFrame f, string text)
	{
		float wrap = Math.Max(1f, f.Width - 12f * f.Scale);
		float2 size = ImGui.CalcTextSize(text, wrap);
		float2 o = f.Center - size * 0.5f;
		ImGui.SetCursorScreenPos(o);
		ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + wrap);
		ImGui.PushStyleColor(ImGuiCol.Text, Palette.Dim.F4);
		ImGui.Text(text);
		ImGui.PopStyleColor();
		ImGui.PopTextWrapPos();
	}

	// ----- view selector + side switches -----------------------------------------------------

	/// <summary>The height of a folder tab: the small face with a few pixels of air.</summary>
	private static float TabHeight => SmallFontSize + 7f * ImGuiHelper.InterfaceScale;

	/// <summary>
	/// <para>
	///   The view selector and the switches in one band: views on the left as folder tabs (or the
	///   title as a caption when there is only one view), switches right-aligned after them.
	///   A clicked tab sets <paramref name="view"/>.
	/// </para>
	/// <para>
	///   Each switch may carry a tip, a when-tag and a reason it is disabled. <paramref name="reserve"/>
	///   widens the room held back on the right, and <paramref name="viewCards"/> gives each tab a
	///   card on hover. Returns the switch chosen this frame or -1.
	/// </para>
	/// </summary>
	internal static int Header(string title, ReadOnlySpan<string> views, ref int view, string idPrefix,
		ReadOnlySpan<string> switches = default, ReadOnlySpan<bool> on = default,
		ReadOnlySpan<string> tips = default, ReadOnlySpan<string> disabledReasons = default,
		ReadOnlySpan<string> whenTags = default, float reserve = 0f, ReadOnlySpan<string> viewCards = default)
	{
		float2 o = ImGui.GetCursorScreenPos();
		float bandW = ConsoleStyle.ContentAvailWidth();
		float h = ConsoleStyle.FrameHeightPx;
		float space = ImGui.GetStyle().ItemSpacing.X;

		float rightW = RightWidth(switches, space) + reserve;
		float bandBottom = o.Y + h;

		if (views.Length > 1)
		{
			int picked = FolderTabs(views, view, idPrefix + "View", o.X, bandBottom, bandW - rightW - space, viewCards);
			if (picked >= 0)
				view = picked;
		}
		else if (title.Length > 0)
		{
			Caption(title, o.X, o.Y, h);
		}

		int chose = -1;
		float x = o.X + Math.Max(0f, bandW - rightW);
		for (int i = 0; i < switches.Length; i++)
		{
			ImGui.SetCursorScreenPos(new float2(x, o.Y));
			string when = i < whenTags.Length ? whenTags[i] : "";
			string why = i < disabledReasons.Length ? disabledReasons[i] : "";
			bool lit = i < on.Length && on[i];
			if (ConsoleUi.Switch(switches[i], idPrefix + "Sw" + i, ref lit,
					i < tips.Length ? tips[i] : "", when, why, 0f))
				chose = i;
			x += ConsoleUi.SwitchWidth(switches[i], 0f) + space * 2f;
		}

		ImGui.SetCursorScreenPos(new float2(o.X, bandBottom));
		return chose;
	}

	// The band's title in the small face, muted, centred on the band's height.
	private static void Caption(string title, float x, float y, float h)
	{
		ConsoleUi.PushSmall();
		ImDrawListPtr dl = ImGui.GetWindowDrawList();
		dl.AddText(new float2(x + 6f * ImGuiHelper.InterfaceScale, y + (h - ImGui.GetFontSize()) * 0.5f),
			ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), title);
		ConsoleStyle.PopFont();
	}

	// A fixed word followed by the STOCK owner chip and its card, one tab height tall.
	internal static void StockCaption(string word)
	{
		float2 o = ImGui.GetCursorScreenPos();
		float h = TabHeight;
		float scale = ImGuiHelper.InterfaceScale;
		ImDrawListPtr dl = ImGui.GetWindowDrawList();
		ConsoleUi.PushSmall();
		float x = o.X + 6f * scale;
		dl.AddText(new float2(x, o.Y + (h - ImGui.GetFontSize()) * 0.5f),
			ConsoleStyle.ApplyAlpha(ConsoleStyle.TextLabelU32), word);
		x += ImGui.CalcTextSize(word).X + 6f * scale;
		ConsoleStyle.PopFont();
		float w = ConsoleUi.OwnerChipAt(dl, new float2(x, o.Y), h, Owner.Stock, "STOCK", false);
		ConsoleUi.StockChipCard(new float2(x, o.Y), new float2(w, h));
		ImGui.SetCursorScreenPos(new float2(o.X, o.Y + h));
	}

	// One tab per view laid along the band's bottom edge like folder tabs, the chosen one filled
	// with the well's colour so it opens into the picture beneath. The side padding shrinks when
	// the tabs would not fit the room. Returns the tab clicked this frame or -1.
	private static int FolderTabs(ReadOnlySpan<string> tabs, int active, string id, float left, float bottom, float room,
		ReadOnlySpan<string> cards = default)
	{
		ImDrawListPtr dl = ImGui.GetWindowDrawList();
		float sc = ImGuiHelper.InterfaceScale;
		float round = ConsoleStyle.FrameRoundingPx;
		float border = ConsoleStyle.WindowBorderThicknessPx;
		float h = TabHeight;
		bool windowHovered = ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows);
		int chose = -1;
		ConsoleUi.PushSmall();
		try
		{
			float fh = ImGui.GetFontSize();
			float padX = 7f * sc, gap = 2f * sc, letterbox = 6f * sc;
			float natural = 0f; foreach (string t in tabs) natural += ImGui.CalcTextSize(t).X;
			natural += padX * 2f * tabs.Length + gap * Math.Max(0, tabs.Length - 1) + letterbox;
			if (natural > room && tabs.Length > 0)
				padX = Math.Max(2f * sc, padX - (natural - room) / (2f * tabs.Length));

			float x = left + letterbox;
			for (int i = 0; i < tabs.Length; i++)
			{
				float w = ImGui.CalcTextSize(tabs[i]).X + padX * 2f;
				float2 pMin = new(x, bottom - h);
				float2 size = new(w, h);
				bool on = i == active;
				ImGui.SetCursorScreenPos(pMin);
				if (ImGui.InvisibleButton(id + "##Tab" + i, size))
				{
					chose = i;
					ConsoleUi.ShapeChanged = true;
				}

				ConsoleUi.NoteRow(id, i, pMin, size);
				bool tabHovered = windowHovered && ImGui.IsMouseHoveringRect(pMin, pMin + size, true);
				float2 pMax = new(x + w, bottom + 1f);

				if (on)
				{
					dl.AddRectFilled(pMin, pMax, ConsoleStyle.ApplyAlpha(ConsoleStyle.InsetU32),
						round, ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight);
					dl.AddRect(pMin, pMax, ConsoleStyle.ApplyAlpha(ConsoleStyle.FrameU32),
						round, ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight, border);
					_gapX0 = x;
					_gapX1 = x + w;
					_gapY = bottom;
					_gapSet = true;
				}
				else
				{
					if (tabHovered)
						dl.AddRectFilled(pMin, pMax, ConsoleStyle.ApplyAlpha(ConsoleStyle.RowHoverWashU32),
							round, ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight);
					dl.AddRect(pMin, pMax, ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32),
						round, ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight, border);
				}

				uint tc = ConsoleStyle.ApplyAlpha(
					on ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextMutedU32);
				dl.AddText(pMin + new float2(padX, (h - fh) * 0.5f), tc, tabs[i]);

				if (tabHovered && i < cards.Length && cards[i].Length > 0)
				{
					ConsoleStyle.PopFont();
					ConsoleUi.Card(tabs[i], cards[i]);
					ConsoleUi.PushSmall();
				}

				x += w + gap;
			}
		}
		finally
		{
			ConsoleStyle.PopFont();
		}
		return chose;
	}

	private static float RightWidth(ReadOnlySpan<string> switches, float gap)
	{
		float right = 0f;
		for (int i = 0; i < switches.Length; i++)
			right += ConsoleUi.SwitchWidth(switches[i], 0f) + (i > 0 ? gap * 2f : 0f);
		return right;
	}

	// The room a set of key lines needs, with the swatch and its inset.
	internal static float LegendWidth(ReadOnlySpan<string> names)
	{
		float w = 0f;
		foreach (string n in names) w = Math.Max(w, ConsoleUi.SmallWidth(n));
		return w + 22f * ImGuiHelper.InterfaceScale;
	}

	/// <summary>The key down a lane, one swatch and caption per row; rows that do not fit the lane are not drawn.</summary>
	internal static void Legend(in PictureFrame f, in PicBox lane, ReadOnlySpan<Swatch> swatches)
	{
		DrawLegend(f, lane, swatches, false);
	}

	/// <summary>
	///   The same key laid along one lane instead of down it, for a lane that has the width and not
	///   the height. A pair that would run past the lane's right edge stops the row.
	/// </summary>
	internal static void LegendRow(in PictureFrame f, in PicBox lane, ReadOnlySpan<Swatch> swatches)
	{
		DrawLegend(f, lane, swatches, true);
	}

	private static void DrawLegend(in PictureFrame f, in PicBox lane, ReadOnlySpan<Swatch> swatches, bool inRow)
	{
		if (lane.W <= 0f || lane.H <= 0f) return;
		float sc = f.Scale;
		ConsoleUi.PushSmall();
		try
		{
			float fh = ImGui.GetFontSize();
			float row = fh + 3f * sc;
			// The swatch's span.
			float mark = 12f * sc;
			float x = lane.X + 4f * sc;
			float y = lane.Y + 2f * sc;
			foreach (Swatch s in swatches)
			{
				float cw = 0f;
				float mid, caption;
				if (inRow)
				{
					// Measured, and a pair that would end past the lane's right edge does not start.
					if (string.IsNullOrEmpty(s.Name)) continue;
					cw = ImGui.CalcTextSize(s.Name).X;
					if (x + mark + 4f * sc + cw > lane.Right) break;
					mid = lane.Y + lane.H * 0.5f;
					caption = mid - fh * 0.5f;
				}
				else
				{
					if (y + row > lane.Bottom) break;
					mid = y + row * 0.5f;
					caption = y + (row - fh) * 0.5f;
				}

				DrawSample(f, s, x, mid, mark);
				f.Dl.AddText(new float2(x + mark + 4f * sc, caption), Palette.Dim.Solid, s.Name);
				if (inRow)
					x += mark + 4f * sc + cw + 14f * sc;
				else
					y += row;
			}
		}
		finally
		{
			ConsoleStyle.PopFont();
		}
	}

	// One key's swatch, drawn in the style and weight of the mark it names.
	private static void DrawSample(in PictureFrame f, in Swatch swatch, float x, float midY, float mark)
	{
		float sc = f.Scale;
		ImDrawListPtr dl = f.Dl;
		ImColor8 c = swatch.Colour.A(swatch.Alpha);
		switch (swatch.Kind)
		{
			case SwatchKind.Dashed:
				Glyphs.DashedLine(dl,
					new float2(x, midY), new float2(x + mark, midY), c, 1.5f * sc, 3f * sc, 2f * sc);
				break;
			case SwatchKind.LongDash:
				Glyphs.DashedLine(dl,
					new float2(x, midY), new float2(x + mark, midY), c, 1.5f * sc, 5f * sc, 2f * sc);
				break;
			case SwatchKind.Dotted:
				Glyphs.DashedLine(dl,
					new float2(x, midY), new float2(x + mark, midY), c, 1f * sc, 1f * sc, 2f * sc);
				break;
			case SwatchKind.Tick:
				// A vertical tick, 5px above and below the swatch's centre.
				dl.AddLine(new float2(x + mark * 0.5f, midY - 5f * sc),
					new float2(x + mark * 0.5f, midY + 5f * sc), c, 1.5f * sc);
				break;
			case SwatchKind.Beam:
				Glyphs.Beam(dl, x + mark * 0.5f, midY - 6f * sc, midY + 6f * sc, 2.5f * sc, 1.5f * sc, c);
				break;
			case SwatchKind.Thick:
				dl.AddLine(new float2(x, midY), new float2(x + mark, midY), c, 3f * sc);
				break;
			case SwatchKind.Cross:
				Glyphs.Cross(dl, new float2(x + mark * 0.5f, midY), 3.5f * sc, c, 1.5f * sc);
				break;
			case SwatchKind.Filled:
				dl.AddRectFilled(
					new float2(x + 3f * sc, midY - 4f * sc), new float2(x + mark - 3f * sc, midY + 4f * sc), c, 1f);
				break;
			case SwatchKind.Frame:
				dl.AddRect(
					new float2(x + 3f * sc, midY - 4f * sc), new float2(x + mark - 3f * sc, midY + 4f * sc), c, 1f, ImDrawFlags.None, 1.5f * sc);
				break;
			case SwatchKind.Diamond:
				Glyphs.Diamond(dl, new float2(x + mark * 0.5f, midY), 4f * sc, c);
				break;
			case SwatchKind.Ring:
				Glyphs.Ring(dl, new float2(x + mark * 0.5f, midY), 4f * sc, c, 1.5f * sc);
				break;
			default:
				dl.AddLine(new float2(x, midY), new float2(x + mark, midY), c, 1.5f * sc);
				break;
		}
	}

	// ----- the module's verb strip ---------------------------------------------------------------

	/// <summary>
	/// <para>
	///   A muted legend on the left with an optional colour key after it, and the verbs as
	///   right-aligned buttons, followed by an optional link (with the STOCK chip when
	///   <paramref name="linkStock"/> is set). The legend drops to a second line when it would run
	///   under the verbs.
	/// </para>
	/// <para>
	///   Returns the verb clicked this frame, <c>verbs.Length</c> for the link, or -1. A disabled
	///   verb never counts as clicked but still shows its tip.
	/// </para>
	/// </summary>
	internal static int LegendLine(string legend, ReadOnlySpan<string> verbs, ReadOnlySpan<string> tips, string idPrefix,
		ReadOnlySpan<bool> disabled = default, string link = "", string linkTip = "", bool linkStock = false,
		string key = "", Rgb keyHue = default)
	{
		float2 o = ImGui.GetCursorScreenPos();
		float bandW = ConsoleStyle.ContentAvailWidth();
		float h = ConsoleStyle.FrameHeightPx;
		float space = ImGui.GetStyle().ItemSpacing.X;

		float rightW = 0f;
		for (int i = 0; i < verbs.Length; i++)
			rightW += ConsoleWidgets.ButtonWidth(verbs[i]) + (i > 0 ? space : 0f);
		float linkW = link.Length > 0 ? ConsoleUi.LinkWidth(link) : 0f;
		float chipW = linkW > 0f & linkStock ? ConsoleUi.OwnerChipWidth(Owner.Stock, "STOCK") + space : 0f;
		if (linkW > 0f)
			rightW += (rightW > 0f ? space * 3f : 0f) + chipW + linkW;

		float limit = o.X + bandW - rightW - space;
		float x = o.X;
		float y = o.Y;
		ConsoleStyle.PushLabelFont();
		try
		{
			uint muted = ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32);
			if (legend.Length > 0)
			{
				float sc = ImGuiHelper.InterfaceScale;
				float legendW = ImGui.CalcTextSize(legend).X;
				float keyW = key.Length > 0 ? 24f * sc + ImGui.CalcTextSize(key).X : 0f;
				if (x + legendW + keyW > limit && rightW > 0f)
				{
					y += h;
					limit = o.X + bandW;
				}
				ConsoleUi.FitText(new float2(x, y), limit - x, h, legend, muted);
				if (keyW > 0f && x + legendW + keyW <= limit)
				{
					ImDrawListPtr dl = ImGui.GetWindowDrawList();
					float kx = x + legendW + 12f * sc;
					float mid = y + h * 0.5f;
					dl.AddRectFilled(new float2(kx, mid - 4f * sc), new float2(kx + 8f * sc, mid + 4f * sc),
						ConsoleStyle.ApplyAlpha(keyHue.U32), 0f, ImDrawFlags.None);
					dl.AddText(new float2(kx + 12f * sc, mid - ImGui.GetFontSize() * 0.5f), muted, key);
				}
			}
		}
		finally
		{
			ConsoleStyle.PopFont();
		}

		int chose = -1;
		float bx = o.X + Math.Max(0f, bandW - rightW);
		for (int i = 0; i < verbs.Length; i++)
		{
			ImGui.SetCursorScreenPos(new float2(bx, o.Y));
			bool off = disabled.Length > i && disabled[i];
			bool pressed;
			using (new ImGuiDisabledScope(off))
				pressed = ConsoleWidgets.Button(verbs[i], idPrefix + "Verb" + i, default);
			if (tips.Length > i && tips[i].Length > 0 && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
				ConsoleUi.Card(verbs[i], tips[i]);
			if (pressed && !off)
				chose = i;
			bx += ConsoleWidgets.ButtonWidth(verbs[i]) + space;
		}

		if (linkW > 0f)
		{
			if (chipW > 0f)
			{
				float2 at = new(o.X + bandW - chipW + space, o.Y);
				ConsoleUi.OwnerChipAt(ImGui.GetWindowDrawList(), at, h, Owner.Stock, "STOCK", false);
				ConsoleUi.StockChipCard(at, new float2(chipW - space, h));
			}
			ImGui.SetCursorScreenPos(new float2(o.X + bandW - chipW - linkW, o.Y));
			if (ConsoleUi.Link(link, idPrefix + "Link", linkTip))
				chose = verbs.Length;
		}

		ImGui.SetCursorScreenPos(o);
		ImGui.Dummy(new float2(bandW, y - o.Y + h));
		return chose;
	}

	/// <summary>One key entry: a caption, the colour and style of its mark, and the mark's opacity.</summary>
	internal readonly record struct Swatch(string Name, Rgb Colour, SwatchKind Kind = SwatchKind.Line, float Alpha = 1f);
}
