/*
 * The AutoStage defaults for new craft: DROP SPENT STAGES EARLY and the default engine and
 * decoupler delays per kind of part. They live in StagingConfig and are written, only by SAVE
 * DEFAULTS, to autostage.toml in the mod's documents folder, in plain TOML:
 *
 *   drop_spent_stages = true
 *   [engine_delays]
 *   "engine" = 0.5
 *   [decoupler_delays]
 *   "decoupler" = 0
 *
 * Unsaved compares the defaults now with the text last read or written, so a change that is undone
 * is not unsaved any more.
 */
using System.Globalization;
using System.Text;
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>The AutoStage defaults and their file.</summary>
internal static partial class AutoStageDefaults
{
	private const string FileName = "autostage.toml";
	private const string DropSpentKey = "drop_spent_stages";
	private const string EngineTable = "engine_delays";
	private const string DecouplerTable = "decoupler_delays";
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>The defaults as last read or written.</summary>
	private static string _saved = Render();

	/// <summary>The mod's folder in the game's documents folder, as for ui.toml.</summary>
	internal static string Folder => Path.Combine(Constants.DocumentsFolderPath, "mods", "AdvancedFlightComputer");

	private static string FilePath => Path.Combine(Folder, FileName);

	/// <summary>Whether the defaults differ from those saved.</summary>
	internal static bool Unsaved => Render() != _saved;

	/// <summary>Reads autostage.toml; without one the built-in defaults stay (no early drop, no delays).</summary>
	internal static void Load()
	{
		StagingConfig.DropSpentStages = false;
		StagingConfig.EngineDefaults.Clear();
		StagingConfig.DecouplerDefaults.Clear();

		if (StagingConfig.ReadTables(FilePath) is { } tables)
		{
			foreach ((string table, List<(string Key, string Value)> lines) in tables)
			{
				foreach ((string key, string value) in lines)
				{
					if (table.Length == 0 && key == DropSpentKey && bool.TryParse(value, out bool drop))
						StagingConfig.DropSpentStages = drop;
					else if (table is EngineTable or DecouplerTable && StagingConfig.TryParseDelay(value, out float delay))
						(table == EngineTable ? StagingConfig.EngineDefaults : StagingConfig.DecouplerDefaults)[key] = delay;
					else
						LogHelper.WarnOnce("autostage-default:" + table + ":" + key,
							$"[AFC] {FilePath}: '{key} = {value}' is not an AutoStage default; skipped.");
				}
			}
		}

		_saved = Render();
	}

	/// <summary>Writes the defaults to autostage.toml (SAVE DEFAULTS).</summary>
	internal static void SaveDefaults()
	{
		string text = Render();
		try
		{
			Directory.CreateDirectory(Folder);
			File.WriteAllText(FilePath, text);
			_saved = text;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			LogHelper.WarnOnce("autostage-defaults-save", $"[AFC] Could not write {FilePath}: {ex.Message}");
		}
	}

	private static string Render()
	{
		var text = new StringBuilder("# AutoStage defaults for new craft, written by SAVE DEFAULTS.\n");
		text.Append(DropSpentKey).Append(" = ").Append(StagingConfig.DropSpentStages ? "true" : "false").Append('\n');
		AppendTable(text, EngineTable, StagingConfig.EngineDefaults);
		AppendTable(text, DecouplerTable, StagingConfig.DecouplerDefaults);
		return text.ToString();
	}

	private static void AppendTable(StringBuilder text, string name, SortedDictionary<string, float> delays)
	{
		text.Append('\n').Append('[').Append(name).Append("]\n");
		foreach ((string id, float delay) in delays)
			text.Append(StagingConfig.Quote(id)).Append(" = ").Append(delay.ToString("R", Inv)).Append('\n');
	}
}
