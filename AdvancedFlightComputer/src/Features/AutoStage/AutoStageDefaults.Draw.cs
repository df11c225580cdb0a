/*
 * The STAGING page's rows for the defaults: the DROP SPENT STAGES EARLY switch and the two tables
 * of default delays, one row per kind of engine and of decoupler. A table lists the kinds it holds
 * and those on the shown craft without a default yet (at 0 s), so a new kind can be given one.
 * Edits change the defaults at once; they are written only by SAVE DEFAULTS, so they show as
 * unsaved until then.
 */
using AdvancedFlightComputer.Core;
using Brutal.ImGuiApi;
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

internal static partial class AutoStageDefaults
{
	/// <summary>The DROP SPENT STAGES EARLY switch.</summary>
	internal static void DrawDropSpentRow()
	{
		ConsoleUi.CheckboxRow("DROP SPENT STAGES EARLY", "AfcDropSpentStages", ref StagingConfig.DropSpentStages,
			"Drops spent boosters while the rest still fires.\nSaved with SAVE DEFAULTS.");
	}

	/// <summary>The default engine and decoupler delays, with the kinds on <paramref name="vehicle"/>.</summary>
	internal static void DrawDefaultTables(Vehicle? vehicle)
	{
		DrawTable("ENGINES", DelayKind.Engine, StagingConfig.EngineDefaults, vehicle);
		DrawTable("DECOUPLERS", DelayKind.Decoupler, StagingConfig.DecouplerDefaults, vehicle);
	}

	private static void DrawTable(string title, DelayKind kind, SortedDictionary<string, float> defaults, Vehicle? vehicle)
	{
		var kinds = new SortedSet<string>(defaults.Keys, StringComparer.Ordinal);
		if (vehicle is not null)
			kinds.UnionWith(KindsOn(vehicle, kind));

		ConsoleUi.Muted(title);
		if (kinds.Count == 0)
		{
			ConsoleUi.Muted("NONE");
			return;
		}

		float field = ConsoleUi.FieldWidth;
		foreach (string id in kinds)
		{
			ConsoleUi.BeginRow(id, field);
			ConsoleUi.RowRight(field);
			float delay = defaults.GetValueOrDefault(id);
			ImGui.SetNextItemWidth(field);
			// A delay counts from the trigger, so it cannot be negative.
			if (ImGui.InputFloat($"##AfcDefault{kind}{id}", ref delay, 0.1f, 1f, "%.1f") && float.IsFinite(delay))
				defaults[id] = Math.Max(0f, delay);
			if (ImGui.IsItemHovered())
				ConsoleUi.Tooltip("Default delay of this kind of part from the staging trigger, for new craft.\n"
					+ "Saved with SAVE DEFAULTS.");
			ConsoleUi.EndRow();
		}
	}

	// The template ids of the craft's parts of the kind that a row fires, as StagingConfig keeps
	// their defaults.
	private static List<string> KindsOn(Vehicle vehicle, DelayKind kind)
	{
		var kinds = new List<string>();
		if (vehicle.Parts?.SequenceList is not { } list)
			return kinds;

		foreach (Sequence row in list.Sequences)
			foreach (Part part in row.Parts)
				foreach (ISequenced module in SequencedModules.InSequence(part, row.Number))
					if (SequencedModules.Matches(module, kind))
						kinds.Add(module switch
						{
							EngineController engine => engine.TemplateId,
							Decoupler decoupler => decoupler.Parent.Template.Id,
							_ => "",
						});
		return kinds;
	}
}
