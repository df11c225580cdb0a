/*
 * The staging delays and the drop-spent switch. A row's engines light its engine delay after the
 * staging trigger, and its decouplers fire their decoupler delay after it. A row's delay is the
 * craft's own override for that row where there is one, else the part default: the longest
 * default delay of the kinds of engine (or decoupler) the row fires. The defaults are kept per kind
 * of part and saved by AutoStageDefaults to autostage.toml; the overrides are kept per craft and
 * saved at once to autostage-crafts.toml, one [craft] table each, beside it.
 */
using System.Globalization;
using System.Text;
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>Staging delays: per-kind defaults and per-craft overrides.</summary>
internal static class StagingConfig
{
	private const string CraftFileName = "autostage-crafts.toml";
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>Whether the stager drops spent boosters while the rest still fires.</summary>
	internal static bool DropSpentStages;

	/// <summary>The default engine delay (s) by engine template id.</summary>
	internal static readonly SortedDictionary<string, float> EngineDefaults = new(StringComparer.Ordinal);

	/// <summary>The default decoupler delay (s) by decoupler part template id.</summary>
	internal static readonly SortedDictionary<string, float> DecouplerDefaults = new(StringComparer.Ordinal);

	/// <summary>Per craft: the overridden delay by (kind, row number).</summary>
	private static readonly Dictionary<string, SortedDictionary<(DelayKind Kind, int Sequence), float>> _overrides =
		new(StringComparer.Ordinal);

	private static readonly HashSet<string> _unsavedCrafts = new(StringComparer.Ordinal);

	// ---- delays ----
	internal static double GetSequenceEngineDelay(Vehicle vehicle, int sequence) =>
		Override(vehicle, DelayKind.Engine, sequence) ?? ComputeSequenceEngineDelay(vehicle, sequence);

	internal static double GetSequenceDecouplerDelay(Vehicle vehicle, int sequence) =>
		Override(vehicle, DelayKind.Decoupler, sequence) ?? ComputeSequenceDecouplerDelay(vehicle, sequence);

	/// <summary>The part default: the longest default delay of the engines the row lights.</summary>
	internal static double ComputeSequenceEngineDelay(Vehicle vehicle, int sequence) =>
		PartDefault(vehicle, sequence, DelayKind.Engine);

	/// <summary>The part default: the longest default delay of the decouplers the row fires.</summary>
	internal static double ComputeSequenceDecouplerDelay(Vehicle vehicle, int sequence) =>
		PartDefault(vehicle, sequence, DelayKind.Decoupler);

	internal static bool HasSequenceEngineOverride(Vehicle vehicle, int sequence) =>
		Override(vehicle, DelayKind.Engine, sequence).HasValue;

	internal static bool HasSequenceDecouplerOverride(Vehicle vehicle, int sequence) =>
		Override(vehicle, DelayKind.Decoupler, sequence).HasValue;

	internal static void SetSequenceEngineOverride(Vehicle vehicle, int sequence, float delay) =>
		SetOverride(vehicle, DelayKind.Engine, sequence, delay);

	internal static void SetSequenceDecouplerOverride(Vehicle vehicle, int sequence, float delay) =>
		SetOverride(vehicle, DelayKind.Decoupler, sequence, delay);

	internal static void ClearSequenceEngineOverride(Vehicle vehicle, int sequence) =>
		ClearOverride(vehicle, DelayKind.Engine, sequence);

	internal static void ClearSequenceDecouplerOverride(Vehicle vehicle, int sequence) =>
		ClearOverride(vehicle, DelayKind.Decoupler, sequence);

	/// <summary>The kind's default for one kind of part; 0 s for a kind without one.</summary>
	private static float DefaultOf(DelayKind kind, string templateId) =>
		(kind == DelayKind.Engine ? EngineDefaults : DecouplerDefaults).GetValueOrDefault(templateId);

	/// <summary>The template id the kind's defaults are kept under.</summary>
	private static string TemplateOf(ISequenced module) => module switch
	{
		EngineController engine => engine.TemplateId,
		Decoupler decoupler => decoupler.Parent.Template.Id,
		_ => "",
	};

	private static double PartDefault(Vehicle vehicle, int sequence, DelayKind kind)
	{
		if (vehicle.Parts?.SequenceList is not { } list)
			return 0d;

		double delay = 0d;
		foreach (Sequence row in list.Sequences)
		{
			if (row.Number != sequence)
				continue;

			foreach (Part part in row.Parts)
				foreach (ISequenced module in SequencedModules.InSequence(part, sequence))
					if (SequencedModules.Matches(module, kind))
						delay = Math.Max(delay, DefaultOf(kind, TemplateOf(module)));
		}

		return delay;
	}

	private static float? Override(Vehicle vehicle, DelayKind kind, int sequence) =>
		_overrides.TryGetValue(vehicle.Id, out var craft) && craft.TryGetValue((kind, sequence), out float delay)
			? delay
			: null;

	private static void SetOverride(Vehicle vehicle, DelayKind kind, int sequence, float delay)
	{
		if (!float.IsFinite(delay))
			return;

		LoadVehicleOverrides(vehicle.Id);
		// A delay counts from the trigger, so it cannot be negative.
		_overrides[vehicle.Id][(kind, sequence)] = Math.Max(0f, delay);
		_unsavedCrafts.Add(vehicle.Id);
	}

	private static void ClearOverride(Vehicle vehicle, DelayKind kind, int sequence)
	{
		LoadVehicleOverrides(vehicle.Id);
		if (_overrides[vehicle.Id].Remove((kind, sequence)))
			_unsavedCrafts.Add(vehicle.Id);
	}

	// ---- the craft file ----
	private static string CraftFilePath => Path.Combine(AutoStageDefaults.Folder, CraftFileName);

	/// <summary>Reads the craft's overrides from the craft file, once per craft.</summary>
	internal static void LoadVehicleOverrides(string craftId)
	{
		if (_overrides.ContainsKey(craftId))
			return;

		var craft = new SortedDictionary<(DelayKind, int), float>();
		_overrides[craftId] = craft;
		if (ReadTables(CraftFilePath)?.GetValueOrDefault(craftId) is not { } lines)
			return;

		foreach ((string key, string value) in lines)
			if (TryParseOverrideKey(key, out DelayKind kind, out int sequence) && TryParseDelay(value, out float delay))
				craft[(kind, sequence)] = delay;
	}

	/// <summary>Writes the crafts whose overrides changed, keeping every other craft in the file.</summary>
	internal static void FlushPendingSaves()
	{
		if (_unsavedCrafts.Count == 0)
			return;

		var tables = ReadTables(CraftFilePath) ?? new Dictionary<string, List<(string, string)>>(StringComparer.Ordinal);
		foreach (string craftId in _unsavedCrafts)
			tables[craftId] = _overrides[craftId]
				.Select(o => (OverrideKey(o.Key.Kind, o.Key.Sequence), o.Value.ToString("R", Inv)))
				.ToList();

		var text = new StringBuilder("# AutoStage delays per craft: <engine|decoupler>.<sequence> = seconds\n");
		foreach ((string craftId, List<(string Key, string Value)> lines) in tables.OrderBy(t => t.Key, StringComparer.Ordinal))
		{
			if (lines.Count == 0)
				continue;

			text.Append('\n').Append('[').Append(Quote(craftId)).Append("]\n");
			foreach ((string key, string value) in lines)
				text.Append(key).Append(" = ").Append(value).Append('\n');
		}

		try
		{
			Directory.CreateDirectory(AutoStageDefaults.Folder);
			File.WriteAllText(CraftFilePath, text.ToString());
			_unsavedCrafts.Clear();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			LogHelper.WarnOnce("autostage-craft-save", $"[AFC] Could not write {CraftFilePath}: {ex.Message}");
		}
	}

	private static string OverrideKey(DelayKind kind, int sequence) =>
		(kind == DelayKind.Engine ? "engine." : "decoupler.") + sequence.ToString(Inv);

	private static bool TryParseOverrideKey(string key, out DelayKind kind, out int sequence)
	{
		int dot = key.IndexOf('.');
		kind = key[..Math.Max(dot, 0)] == "engine" ? DelayKind.Engine : DelayKind.Decoupler;
		sequence = 0;
		return key[..Math.Max(dot, 0)] is "engine" or "decoupler"
			&& int.TryParse(key[(dot + 1)..], NumberStyles.Integer, Inv, out sequence);
	}

	// ---- plain TOML: [tables] of key = value lines ----
	internal static bool TryParseDelay(string text, out float delay) =>
		float.TryParse(text, NumberStyles.Float, Inv, out delay) && float.IsFinite(delay) && delay >= 0f;

	internal static string Quote(string text) =>
		"\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

	private static string Unquote(string text) =>
		text.Length >= 2 && text[0] == '"' && text[^1] == '"'
			? text[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\")
			: text;

	/// <summary>
	/// The file's key = value lines by the table they sit in ("" before the first table); null when
	/// there is no file or it cannot be read. Comments and blank lines are skipped, keys and table
	/// names may be quoted, and a line that is neither is skipped with a warning.
	/// </summary>
	internal static Dictionary<string, List<(string Key, string Value)>>? ReadTables(string path)
	{
		string[] raw;
		try
		{
			if (!File.Exists(path))
				return null;
			raw = File.ReadAllLines(path);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			LogHelper.WarnOnce("autostage-read:" + path, $"[AFC] Could not read {path}: {ex.Message}");
			return null;
		}

		var tables = new Dictionary<string, List<(string, string)>>(StringComparer.Ordinal) { [""] = [] };
		var table = "";
		for (int n = 0; n < raw.Length; n++)
		{
			string line = raw[n].Trim();
			if (line.Length == 0 || line[0] == '#')
				continue;

			if (line[0] == '[' && line[^1] == ']')
			{
				table = Unquote(line[1..^1].Trim());
				if (!tables.ContainsKey(table))
					tables[table] = [];
				continue;
			}

			int e = line.IndexOf('=', line.StartsWith('"') ? line.IndexOf('"', 1) + 1 : 0);
			if (e < 1)
			{
				LogHelper.WarnOnce("autostage-line:" + path + ":" + n, $"[AFC] {path} line {n + 1} is not key = value; skipped.");
				continue;
			}

			tables[table].Add((Unquote(line[..e].Trim()), line[(e + 1)..].Trim()));
		}

		return tables;
	}
}
