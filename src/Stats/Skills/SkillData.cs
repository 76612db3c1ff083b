/*
 * Holds each skill's static data and a table of tuning numbers read from a JSON file. The table is
 * parsed the first time any SkillDatabase member needs it, and the result is kept for the rest of
 * the process. Parsing builds three views of the skills: one keyed by id, one keyed by item, and
 * one in file order. Anything missing, malformed or out of range falls back to a default or is
 * clamped, so parsing never throws. UseForTests swaps in a table built from a string, and passing
 * null clears the cache so the next access reads the file again.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Stats.Skills;

/// <summary>One skill.</summary>
public sealed class SkillDefinition
{
	public required string Id { get; init; }
	public required string Name { get; init; }
	public string Group { get; init; } = "body";
	public string Description { get; init; } = string.Empty;

	/// <summary>Items whose evidence counts as practice.</summary>
	public IReadOnlyList<string> Items { get; init; } = Array.Empty<string>();

	/// <summary>XP for a training event, per the table it keeps.</summary>
	public IReadOnlyDictionary<string, float> Xp { get; init; } = new Dictionary<string, float>();

	/// <summary>What a level is worth, per effect.</summary>
	public IReadOnlyDictionary<string, float> Effects { get; init; } = new Dictionary<string, float>();

	/// <summary>
	/// An event the table does not list earns no XP, rather than failing.
	/// </summary>
	public float XpFor(string xpEvent) => Xp.TryGetValue(xpEvent, out var xp) ? xp : 0f;
}

/// <summary>
/// Reads the skill table.
/// </summary>
public static class SkillDatabase
{
	public const string FilePath = "res://Data/Skills.json";

	/// <summary>Ids named by code paths that treat a skill specially.</summary>
	public static class Ids
	{
		public const string Run = "run";
		public const string Swim = "swim";
		public const string Woodcutting = "woodcutting";
		public const string Foraging = "foraging";
		public const string Jumping = "jumping";
		public const string Sneaking = "sneaking";
		public const string Tracking = "tracking";
		public const string Conditioning = "conditioning";
		public const string Unarmed = "unarmed";
		public const string Mining = "mining";
		public const string Construction = "construction";
		public const string Crafting = "crafting";
		public const string Cooking = "cooking";
		public const string FirstAid = "first_aid";
		public const string Driving = "driving";
		public const string Seamanship = "seamanship";
		public const string Piloting = "piloting";
		public const string Archery = "archery";
	}

	private static Table _table;
	/// <summary>
	/// Every public member goes through this property, so the first call of any of them pays for
	/// reading and parsing the file.
	/// </summary>
	private static Table Data => _table ??= Load();

	public static IReadOnlyList<SkillDefinition> All => Data.Order;
	public static int MaxLevel => Data.MaxLevel;
	public static float Rate => Data.Rate;
	public static float CurveBase => Data.CurveBase;
	public static float CurveExponent => Data.CurveExponent;
	public static double DeathGraceSeconds => Data.DeathGraceSeconds;

	/// <summary>What a field earns at this comfort; 1 outside the bands the table claims.</summary>
	public static float ComfortFactor(float comfort)
	{
		var d = Data;
		// NaN or an infinite comfort reads as neutral. The rested check runs first, so with the
		// defaults (80 and 20) a comfort of 85 gives 1.5, 19.9 gives 0.5, and exactly 20 gives 1
		// because the miserable test is strict.
		if (!float.IsFinite(comfort)) return 1f;
		if (comfort >= d.Rested) return d.RestedFactor;
		if (comfort < d.Miserable) return d.MiserableFactor;
		return 1f;
	}

	public static bool Has(string id) => Data.ById.ContainsKey(id);
	/// <summary>
	/// An unknown id gives null, so callers must check for it.
	/// </summary>
	public static SkillDefinition Get(string id) => Data.ById.TryGetValue(id, out var s) ? s : null;

	/// <summary>The skill an item trains, or null when it trains none; with nothing in hand, unarmed.</summary>
	public static SkillDefinition ForItem(string itemId)
		=> itemId.Length > 0
			? (Data.ByItem.TryGetValue(itemId, out var s) ? s : null)
			: Data.ById.GetValueOrDefault(Ids.Unarmed);

	/// <summary>What a death costs at this difficulty, as a fraction.</summary>
	public static float DeathLoss(Difficulty difficulty) =>
		difficulty == Difficulty.Survival ? Data.DeathLossSurvival : Data.DeathLossEasy;

	/// <summary>What the next level asks at <paramref name="level"/>.</summary>
	public static float XpToNext(int level) => CurveBase * Mathf.Pow(Mathf.Max(0, level) + 1, CurveExponent);

	/// <summary>Tests replace the table without a file on disk.</summary>
	public static void UseForTests(string json) => _table = json == null ? null : Parse(json);

	private static Table Load()
	{
		if (!FileAccess.FileExists(FilePath))
		{
			GD.PushWarning($"SkillDatabase: {FilePath} is missing; no skills");
			// A missing file still yields a usable table that has the default tuning and no
			// skills.
			return Parse("{}");
		}
		return Parse(FileAccess.GetFileAsString(FilePath));
	}

	private sealed class Table
	{
		public Dictionary<string, SkillDefinition> ById { get; } = new(StringComparer.Ordinal);
		public Dictionary<string, SkillDefinition> ByItem { get; } = new(StringComparer.Ordinal);
		public List<SkillDefinition> Order { get; } = new();
		/// <summary>
		/// These defaults stay in force whenever the file leaves a key out or gives a value that is
		/// not a finite number.
		/// </summary>
		public float CurveBase { get; set; } = 0.5f;
		public float CurveExponent { get; set; } = 1.5f;
		public int MaxLevel { get; set; } = 100;
		public float Rate { get; set; } = 1f;
		public float DeathLossEasy { get; set; } = 0.02f;
		public float DeathLossSurvival { get; set; } = 0.05f;
		public double DeathGraceSeconds { get; set; } = 600.0;
		public float Rested { get; set; } = 80f;
		public float RestedFactor { get; set; } = 1.5f;
		public float Miserable { get; set; } = 20f;
		public float MiserableFactor { get; set; } = 0.5f;
	}

	private static Table Parse(string text)
	{
		var table = new Table();
		var json = new Json();
		// A text that does not parse, or whose top level is not an object, logs an error and
		// returns the all-default table.
		if (json.Parse(text) != Error.Ok || json.Data.VariantType != Variant.Type.Dictionary)
		{
			GD.PushError($"SkillDatabase: cannot parse skills: {json.GetErrorMessage()}");
			return table;
		}

		var data = json.Data.AsGodotDictionary();

		if (data.TryGetValue("curve", out var c) && c.VariantType == Variant.Type.Dictionary)
		{
			var cd = c.AsGodotDictionary();
			table.CurveBase = Number(cd, "base", table.CurveBase);
			table.CurveExponent = Number(cd, "exponent", table.CurveExponent);
			// The cast truncates toward zero before clamping, so 2.9 becomes 2 and 0 or a negative
			// value becomes 1.
			table.MaxLevel = Mathf.Clamp((int)Number(cd, "maxLevel", table.MaxLevel), 1, 1000);
		}
		// Rate and the death grace are read from the top level, not from the curve object. They
		// only have a lower bound of 0.
		table.Rate = Mathf.Max(0f, Number(data, "rate", 1f));
		table.DeathGraceSeconds = Mathf.Max(0f, Number(data, "deathGraceSeconds", 600f));

		if (data.TryGetValue("comfort", out var cm) && cm.VariantType == Variant.Type.Dictionary)
		{
			var comfort = cm.AsGodotDictionary();
			table.Rested = Mathf.Clamp(Number(comfort, "rested", table.Rested), 0f, 100f);
			table.RestedFactor = Mathf.Clamp(Number(comfort, "restedFactor", table.RestedFactor), 0f, 5f);
			// Miserable is clamped against the Rested value just read, so Rested must be set
			// first. This keeps the miserable band from rising above the rested one.
			table.Miserable = Mathf.Clamp(Number(comfort, "miserable", table.Miserable), 0f, table.Rested);
			table.MiserableFactor = Mathf.Clamp(Number(comfort, "miserableFactor", table.MiserableFactor), 0f, 5f);
		}

		if (data.TryGetValue("deathLoss", out var dl) && dl.VariantType == Variant.Type.Dictionary)
		{
			var loss = dl.AsGodotDictionary();
			table.DeathLossEasy = Mathf.Clamp(Number(loss, "easy", table.DeathLossEasy), 0f, 1f);
			table.DeathLossSurvival = Mathf.Clamp(Number(loss, "survival", table.DeathLossSurvival), 0f, 1f);
		}

		// Without a skills array the tuning read above is kept and the table simply holds no
		// skills.
		if (!data.TryGetValue("skills", out var skills) || skills.VariantType != Variant.Type.Array) return table;

		foreach (var entry in skills.AsGodotArray())
		{
			if (entry.VariantType != Variant.Type.Dictionary) continue;
			var d = entry.AsGodotDictionary();
			var id = d.TryGetValue("id", out var i) ? i.AsString() : string.Empty;
			// Entries with an empty id are skipped. When an id repeats, the first entry in file
			// order wins and later ones are dropped with a warning.
			if (id.Length == 0 || table.ById.ContainsKey(id))
			{
				GD.PushWarning($"SkillDatabase: skipped a skill with a missing or repeated id '{id}'");
				continue;
			}

			var items = new List<string>();
			if (d.TryGetValue("items", out var its) && its.VariantType == Variant.Type.Array)
				foreach (var it in its.AsGodotArray()) items.Add(it.AsString());

			// A missing name falls back to the id and a missing group to "body". Non-numeric XP or
			// effect values are left out by Numbers.
			var skill = new SkillDefinition
			{
				Id = id,
				Name = d.TryGetValue("name", out var n) ? n.AsString() : id,
				Group = d.TryGetValue("group", out var g) ? g.AsString() : "body",
				Description = d.TryGetValue("description", out var desc) ? desc.AsString() : string.Empty,
				Items = items,
				Xp = Numbers(d, "xp"),
				Effects = Numbers(d, "effects"),
			};

			table.ById[id] = skill;
			table.Order.Add(skill);

			// When two skills list the same item, the first skill in file order keeps it, so
			// ForItem returns that skill.
			foreach (var item in items)
				if (!table.ByItem.TryAdd(item, skill))
					GD.PushWarning($"SkillDatabase: item '{item}' trains both {table.ByItem[item].Id} and {id}; kept the first");
		}
		return table;
	}

	/// <summary>
	/// Only Int or Float variants with a finite value count as numbers, so a quoted "2" or a NaN
	/// falls back to the default.
	/// </summary>
	private static float Number(Godot.Collections.Dictionary d, string key, float fallback)
		=> d.TryGetValue(key, out var v) && v.VariantType is Variant.Type.Int or Variant.Type.Float && float.IsFinite(v.AsSingle())
			? v.AsSingle() : fallback;

	private static Dictionary<string, float> Numbers(Godot.Collections.Dictionary d, string key)
	{
		var result = new Dictionary<string, float>(StringComparer.Ordinal);
		// A missing key or a value that is not an object yields an empty map, which makes every
		// lookup on it give 0.
		if (!(d.TryGetValue(key, out var v) && v.VariantType == Variant.Type.Dictionary)) return result;
		// Keys are turned into strings, and entries whose values are not finite numbers are
		// skipped one by one rather than rejecting the whole map.
		foreach (var (k, raw) in v.AsGodotDictionary())
			if (raw.VariantType is Variant.Type.Int or Variant.Type.Float && float.IsFinite(raw.AsSingle()))
				result[k.AsString()] = raw.AsSingle();
		return result;
	}
}
