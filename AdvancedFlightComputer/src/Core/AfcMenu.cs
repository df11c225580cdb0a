using System;
using System.Collections.Generic;
using Brutal.ImGuiApi;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// The single, ordered AFC main-menu ("AFC"). Every registered section is drawn inline in one tree,
/// in order, separated by dividers.
/// </summary>
internal static class AfcMenu
{
	private sealed record Section(int Order, string Owner, Action Draw);

	private static readonly List<Section> _sections = new();

	/// <summary>
	/// Optional Stop button drawn above the section list. While it reports that a flight is active,
	/// the menu title shows it as flying.
	/// </summary>
	internal static Func<(string Label, string Tooltip, Action Cancel, bool Flying)?>? StopItem;

	/// <summary>Registers (or replaces) a menu section. <paramref name="draw"/> must emit the section complete in one pass.</summary>
	internal static void Register(int order, string owner, Action draw)
	{
		_sections.RemoveAll(s => s.Owner == owner);
		_sections.Add(new Section(order, owner, draw));
		_sections.Sort((a, b) => a.Order.CompareTo(b.Order));
	}

	/// <summary>Drops every section and the Stop button.</summary>
	internal static void Reset()
	{
		_sections.Clear();
		StopItem = null;
	}

	/// <summary>
	/// Draws the combined "AFC" menu with every registered section inline, separated by dividers.
	/// </summary>
	internal static void Draw()
	{
		try
		{
			bool stopReady = StopItem?.Invoke() is { Flying: true };
			if (!ImGui.BeginMenu(stopReady ? "AFC (FLYING)###AfcMenu" : "AFC###AfcMenu"))
				return;

			try
			{
				DrawItems();
			}
			finally
			{
				ImGui.EndMenu();
			}
		}
		catch (Exception ex)
		{
			LogHelper.WarnOnce("afc-menu:" + ex.GetType().Name, $"[AFC] AFC menu failed: {ex}");
		}
	}

	/// <summary>Emits the Stop button, every section separated by dividers, then the guidance switch.</summary>
	private static void DrawItems()
	{
		if (StopItem?.Invoke() is (string label, string tooltip, Action cancel, _))
		{
			ImGui.PushStyleColor(ImGuiCol.Text, KSA.ConsoleStyle.Danger);
			bool pressed = ImGui.MenuItem(label);
			ImGui.PopStyleColor();
			if (pressed)
				cancel();
			if (tooltip.Length > 0)
				ImGui.TextDisabled(ConsoleUi.EscapeFormat(tooltip));
			ImGui.Spacing();
			ImGui.Separator();
			ImGui.Spacing();
		}

		// Snapshot so a section that registers during its own draw can't invalidate the iteration.
		foreach (Section section in _sections.ToArray())
		{
			try
			{
				section.Draw();
			}
			catch (Exception ex)
			{
				LogHelper.WarnOnce("afc-menu:" + section.Owner + ":" + ex.GetType().Name,
					$"[AFC] AFC menu section '{section.Owner}' failed: {ex}");
			}

			ImGui.Separator();
		}

		DrawGuidanceSwitch();

		string liveState = Features.Guidance.GuidanceWindow.ReleaseFailure(Program.ControlledVehicle);
		if (liveState.Length > 0)
		{
			ImGui.Separator();
			ImGui.PushTextWrapPos(ImGui.GetFontSize() * 24f);
			ImGui.Text(liveState);
			ImGui.PopTextWrapPos();
		}
	}

	/// <summary>The global guidance on/off switch at the bottom of the tree, always visible for quick access.</summary>
	private static void DrawGuidanceSwitch()
	{
		if (!SharedVehicleHooks.GuidanceEnabled)
		{
			ImGui.PushTextWrapPos(ImGui.GetFontSize() * 24f);
			ImGui.Text("Guidance is unavailable because its game hooks did not load.");
			ImGui.PopTextWrapPos();
			return;
		}

		bool active = Features.Guidance.GuidanceWindow.ModActive;
		if (ImGui.MenuItem("GUIDANCE ENABLED", "", ref active))
			Features.Guidance.GuidanceWindow.SetModActive(active);
		ImGui.TextDisabled("Off: AFC lets go of every craft it flies.");
	}
}
