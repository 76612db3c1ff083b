using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Zalteno.Core.Items;
using Zalteno.Core.World.Deposits;

namespace Zalteno.Core.Bots;

/// <summary>
/// Turns the idle ladder (<c>res://Data/BotCrafting.json</c>) into a one-step plan: the best
/// gear the settler's intelligence allows and can reach, then the ammunition for the guns it
/// carries, or — when neither is wanted or reachable — nothing. The step is the first one the
/// recipe walk finds: a fetch from a store, a gather, a hunt, a craft or placing a station.
/// </summary>
public static class BotCraftPlanner
{
	public const string Path = "res://Data/BotCrafting.json";

	/// <summary>A recipe's ingredients may themselves be craftable this many levels up.</summary>
	private const int MaxDepth = 6;

	private static Ladder? _ladder;

	/// <summary>
	/// A missing file parses as an empty object, so every setting takes its default. The result is
	/// cached until Override runs.
	/// </summary>
	public static Ladder Data => _ladder ??= Parse(FileAccess.FileExists(Path) ? FileAccess.GetFileAsString(Path) : "{}");

	public static float MinIntelligence => Data.MinIntelligence;

	/// <summary>
	/// Passing null clears the cache, so the next read of Data loads the file again.
	/// </summary>
	public static void Override(string? json) => _ladder = json == null ? null : Parse(json);

	public static BotCraftStep Plan(BotCraftSituation s)
	{
		var ladder = Data;
		// Intelligence is clamped before it is compared with any threshold from the file.
		var intel = BotIntelligence.Clamp(s.Intelligence);
		if (intel < ladder.MinIntelligence)
		{
			return BotCraftStep.Nothing;
		}

		foreach (var rung in ladder.Gear)
		{
			// Rungs are tried in file order, and the first one that resolves wins, so the ladder's
			// order is its priority.
			if (intel < rung.MinIntelligence || s.Shunned?.Contains(rung.Item) == true || !IsUpgrade(rung, s.Carried))
			{
				continue;
			}

			if (TryResolve(s, ladder, intel, rung.Item, 1, out var step))
			{
				return step;
			}
		}

		if (intel >= ladder.AmmoIntelligence)
		{
			foreach (var ammo in GunAmmo(s.Carried))
			{
				// A settler that already holds the keep amount of this ammo is left alone.
				// Otherwise the walk asks for the full keep total and subtracts what is carried.
				if (s.Shunned?.Contains(ammo) == true || Count(s.Carried, ammo) >= ladder.AmmoKeep)
				{
					continue;
				}

				if (TryResolve(s, ladder, intel, ammo, ladder.AmmoKeep, out var step))
				{
					return step;
				}
			}
		}

		return BotCraftStep.Nothing;
	}

	/// <summary>A gear rung is wanted when its item is real and scores above everything already carried in that slot.</summary>
	public static bool IsUpgrade(GearRung rung, IReadOnlyDictionary<string, int> carried)
	{
		if (!ItemDatabase.Has(rung.Item))
		{
			return false;
		}

		var here = Score(rung.Kind, ItemDatabase.Get(rung.Item));
		foreach (var (id, held) in carried)
		{
			// The test uses >=, so an equal score is not an upgrade. A rung whose own item is
			// already carried is never wanted.
			if (held > 0 && ItemDatabase.Has(id) && Score(rung.Kind, ItemDatabase.Get(id)) >= here)
			{
				return false;
			}
		}

		// An item that scores 0 for its kind, for example a gun on a melee rung, is never an
		// upgrade.
		return here > 0;
	}

	/// <summary>
	/// Example melee score: damage 10, speed 1.2 and reach 2 give 10 × 1.2 × 1.4 = 16.8.
	/// </summary>
	public static float Score(string kind, ItemDefinition def) => kind switch
	{
		"melee" when def.Firearm != null || def.Damage <= 0 || def.IsConsumable || def.IsEquipment => 0,
		"melee" => def.Damage * (def.Melee ?? MeleeSpec.Default).Speed * (1 + ((def.Melee ?? MeleeSpec.Default).Reach * 0.2f)),
		"pick" when IsPick(def) => def.Tier,
		"axe" when IsAxe(def) => def.Tier,
		_ => 0,
	};

	public static int PickTier(IReadOnlyDictionary<string, int> carried)
	{
		// A settler with no pick still counts as tier 1, so tier-1 deposits stay gatherable.
		var tier = 1;
		foreach (var (id, held) in carried)
		{
			if (held > 0 && ItemDatabase.Has(id) && IsPick(ItemDatabase.Get(id)))
			{
				tier = Math.Max(tier, ItemDatabase.Get(id).Tier);
			}
		}

		return tier;
	}

	private static bool IsPick(ItemDefinition def) =>
		def.Firearm == null && (def.Id.Contains("pickaxe", StringComparison.Ordinal) || def.Tags.Contains("pickaxe"));

	private static bool IsAxe(ItemDefinition def) =>
		def.Firearm == null && !IsPick(def) && (def.Id.EndsWith("axe", StringComparison.Ordinal) || def.Tags.Contains("axe"));

	private static IEnumerable<string> GunAmmo(IReadOnlyDictionary<string, int> carried)
	{
		var seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (var (id, held) in carried)
		{
			if (held <= 0 || !ItemDatabase.Has(id))
			{
				continue;
			}

			var gun = ItemDatabase.Get(id).Firearm;
			// Only ammo that has a recipe is listed. The seen set keeps guns that share ammo from
			// listing it twice.
			if (gun is { AmmoItem.Length: > 0 } && RecipeFor(gun.AmmoItem) != null && seen.Add(gun.AmmoItem))
			{
				yield return gun.AmmoItem;
			}
		}
	}

	/// <summary>
	/// Whether a settler can gather <paramref name="item"/>, and from which resource. A deposit
	/// counts only when the settler's best pick is up to its tool tier.
	/// </summary>
	public static (BotResourceKind Kind, string Filter)? Gatherable(string item, int pickTier)
	{
		if (!BotGather.TryResourceForItem(item, out var kind, out var filter))
		{
			return null;
		}

		if (kind == BotResourceKind.Deposit)
		{
			var deposit = DepositDatabase.All.FirstOrDefault(d => d.Item == item || d.Id == filter);
			if (deposit == null || deposit.ToolTier > pickTier)
			{
				return null; // ore behind rock it cannot break
			}
		}

		return (kind, filter);
	}

	/// <summary>Item names anywhere in the chain <paramref name="goal"/> implies — recipe inputs, placeable stations, and those inputs' own recipes up to eight levels down.</summary>
	public static HashSet<string> TreeItems(string goal)
	{
		var items = new HashSet<string>(StringComparer.Ordinal);
		var pending = new Stack<(string Item, int Depth)>();
		pending.Push((goal, 0));
		while (pending.Count > 0)
		{
			var (name, depth) = pending.Pop();
			// Items are added to the set before they are pushed, so a recipe cycle ends even
			// without this bound.
			if (depth > 8)
			{
				continue;
			}

			var recipe = RecipeFor(name);
			if (recipe == null)
			{
				continue;
			}

			foreach (var ingredient in recipe.Ingredients)
			{
				if (items.Add(ingredient.ItemId))
				{
					pending.Push((ingredient.ItemId, depth + 1));
				}
			}

			if (recipe.NeedsStation)
			{
				var rung = Data.Stations.FirstOrDefault(r => r.Station == recipe.StationId);
				if (rung != null && items.Add(rung.Item))
				{
					pending.Push((rung.Item, depth + 1));
				}
			}
		}

		return items;
	}

	public static RecipeDefinition? RecipeFor(string item)
	{
		RecipeDefinition? best = null;
		foreach (var recipe in RecipeDatabase.All)
		{
			if (recipe.Output.ItemId != item)
			{
				continue;
			}

			// Cheapest route to it: fewest ingredient kinds, then id, so a mod's second
			// recipe for the same item cannot flip the plan between saves.
			if (best == null
				|| recipe.Ingredients.Count < best.Ingredients.Count
				|| (recipe.Ingredients.Count == best.Ingredients.Count && string.CompareOrdinal(recipe.Id, best.Id) < 0))
			{
				best = recipe;
			}
		}

		return best;
	}

	private static int Count(IReadOnlyDictionary<string, int> bag, string item) =>
		bag.TryGetValue(item, out var n) ? n : 0;

	private static bool TryResolve(
		BotCraftSituation s, Ladder ladder, float intel, string item, int count, out BotCraftStep step)
	{
		// Each attempt gets a fresh Walk, so fetch totals from a rejected rung do not carry into
		// the next one.
		var walk = new Walk(s, ladder, intel, PickTier(s.Carried));
		var outcome = walk.Need(item, count, 0);
		step = BotCraftStep.Nothing;
		if (outcome.Blocked)
		{
			return false;
		}

		// A store step has no use of its own — it carries the totals the haul still needs, so
		// the settler drains whichever store it is standing at until its shopping list is done.
		var chosen = outcome.Step ?? BotCraftStep.Nothing;
		if (chosen.Kind == BotCraftStepKind.Fetch && walk.Fetches.TryGetValue(chosen.StoreId, out var fetch))
		{
			chosen = chosen with { Fetch = fetch };
		}

		step = chosen with { Goal = item };
		return true;
	}

	private static Ladder Parse(string json)
	{
		var minIntelligence = 0.45f;
		var ammoIntelligence = 0.6f;
		var ammoKeep = 30;
		var stations = new List<StationRung>();
		var gear = new List<GearRung>();
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			// This is read before the rungs because each rung falls back to it.
			minIntelligence = Flt(root, "min_intelligence", minIntelligence);
			if (root.TryGetProperty("stations", out var st) && st.ValueKind == JsonValueKind.Array)
			{
				foreach (var rung in st.EnumerateArray())
				{
					stations.Add(new StationRung(Str(rung, "station"), Str(rung, "item"), Flt(rung, "min_intelligence", minIntelligence)));
				}
			}

			if (root.TryGetProperty("gear", out var ge) && ge.ValueKind == JsonValueKind.Array)
			{
				foreach (var rung in ge.EnumerateArray())
				{
					gear.Add(new GearRung(Str(rung, "item"), Str(rung, "kind"), Flt(rung, "min_intelligence", minIntelligence)));
				}
			}

			if (root.TryGetProperty("ammo", out var am))
			{
				ammoIntelligence = Flt(am, "min_intelligence", ammoIntelligence);
				// The keep value is truncated, so 30.9 becomes 30.
				ammoKeep = (int)Flt(am, "keep", ammoKeep);
			}
		}
		catch (JsonException ex)
		{
			// Rungs read before the error are kept. Settings not yet reached keep their defaults.
			GD.PushError($"[bots] {Path}: {ex.Message}");
		}

		return new Ladder(minIntelligence, stations, gear, ammoIntelligence, ammoKeep);
	}

	private static string Str(JsonElement e, string key) =>
		e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

	private static float Flt(JsonElement e, string key, float fallback) =>
		e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;

	public sealed record StationRung(string Station, string Item, float MinIntelligence);

	public sealed record GearRung(string Item, string Kind, float MinIntelligence);

	public sealed record Ladder(
		float MinIntelligence,
		IReadOnlyList<StationRung> Stations,
		IReadOnlyList<GearRung> Gear,
		float AmmoIntelligence,
		int AmmoKeep);

	/// <summary>One walk's worth of answer: the step, or that the goal is out of reach.</summary>
	private readonly record struct Outcome(bool Blocked, BotCraftStep? Step)
	{
		public static readonly Outcome Ready = new(false, null);
		public static readonly Outcome No = new(true, null);
	}

	/// <summary>
	/// One pass of the recipe walk a plan costs: how much of each item a goal needs, minus
	/// what is carried, and the first step that closes the gap. Read-only over its situation;
	/// it records per store the totals the settler should fetch there.
	/// </summary>
	private sealed class Walk
	{
		private readonly BotCraftSituation _s;
		private readonly Ladder _ladder;
		private readonly float _intel;
		private readonly int _pickTier;
		private readonly HashSet<string> _placing = new(StringComparer.Ordinal);

		/// <summary>Per store id (<see cref="BotRideStore.Id"/>), what the settler comes home with to make the goal.</summary>
		public readonly Dictionary<int, Dictionary<string, int>> Fetches = new();

		public Walk(BotCraftSituation s, Ladder ladder, float intel, int pickTier)
		{
			_s = s;
			_ladder = ladder;
			_intel = intel;
			_pickTier = pickTier;
		}

		public Outcome Need(string item, int count, int depth)
		{
			var missing = count - BotCraftPlanner.Count(_s.Carried, item);
			if (missing <= 0)
			{
				return Outcome.Ready;
			}

			// Ore, timber, a looted gun: each is a trip to somewhere already built, so a
			// settler that can reach a store holding enough does not make it.
			BotRideStore? store = null;
			foreach (var candidate in _s.Stores)
			{
				// The first store holding enough is taken, but a later store with a negative id
				// replaces it. Among several negative ids, the last one wins.
				if (BotCraftPlanner.Count(candidate.Items, item) >= missing && (store == null || candidate.Id < 0))
				{
					store = candidate;
				}
			}

			if (store != null)
			{
				if (!Fetches.TryGetValue(store.Value.Id, out var fetch))
				{
					Fetches[store.Value.Id] = fetch = new Dictionary<string, int>(StringComparer.Ordinal);
				}

				// The larger of the amounts asked for this item at this store is kept.
				fetch[item] = Math.Max(fetch.TryGetValue(item, out var n) ? n : 0, missing);
				return new Outcome(false, new BotCraftStep(BotCraftStepKind.Fetch, item, missing, string.Empty, store.Value.Id, store.Value.Position));
			}

			// The depth limit applies only after the store lookup, so an item nested too deep can
			// still be fetched.
			if (depth > MaxDepth)
			{
				return Outcome.No;
			}

			var shunned = _s.Shunned?.Contains(item) == true;
			// Gathering comes before hunting, and both come before crafting. A shunned item can
			// still be fetched or crafted.
			if (!shunned && BotCraftPlanner.Gatherable(item, _pickTier) is { } source)
			{
				return new Outcome(false, new BotCraftStep(BotCraftStepKind.Gather, item, missing, string.Empty));
			}

			if (item == "hide" && _s.CanHunt && !shunned)
			{
				return new Outcome(false, new BotCraftStep(BotCraftStepKind.Hunt, item, missing, string.Empty));
			}

			var recipe = BotCraftPlanner.RecipeFor(item);
			if (recipe == null)
			{
				return Outcome.No;
			}

			// This rounds up to whole batches: 7 missing with an output of 3 needs 3 batches.
			var batches = (missing + recipe.Output.Count - 1) / recipe.Output.Count;
			var crafted = new BotCraftStep(BotCraftStepKind.Craft, recipe.Id, batches, string.Empty);
			var outcome = Ingredients(recipe, batches, depth, crafted);
			// Once every ingredient is reachable, a missing station takes precedence, even while
			// ingredients are still missing.
			if (outcome.Blocked || !recipe.NeedsStation || _s.Stations.Contains(recipe.StationId))
			{
				return outcome;
			}

			return Place(recipe.StationId, depth + 1);
		}

		/// <summary>
		/// Plans placing the station for <paramref name="station"/>: the ingredients of its item
		/// first, then, if that item needs a station the settler lacks, that station in turn.
		/// </summary>
		private Outcome Place(string station, int depth)
		{
			var rung = _ladder.Stations.FirstOrDefault(r => r.Station == station);
			// The _placing set stops a station that needs itself, directly or through others, from
			// recursing forever. It is cleared in the finally block so sibling branches can plan
			// the same station.
			if (rung == null || _intel < rung.MinIntelligence || !_placing.Add(station))
			{
				return Outcome.No;
			}

			var recipe = BotCraftPlanner.RecipeFor(rung.Item);
			if (recipe == null)
			{
				return Outcome.No;
			}

			try
			{
				var ladder = new BotCraftStep(BotCraftStepKind.PlaceStation, rung.Item, 1, string.Empty);
				var outcome = Ingredients(recipe, 1, depth, ladder);
				if (outcome.Blocked || !recipe.NeedsStation || _s.Stations.Contains(recipe.StationId))
				{
					return outcome;
				}

				return Place(recipe.StationId, depth + 1);
			}
			finally
			{
				_placing.Remove(station);
			}
		}

		private Outcome Ingredients(RecipeDefinition recipe, int batches, int depth, BotCraftStep then)
		{
			// Of the ingredients still missing, a fetch comes first; failing that, the step
			// for the lightest load of one ingredient.
			BotCraftStep? pick = null;
			var pickScore = float.MaxValue;
			foreach (var ingredient in recipe.Ingredients)
			{
				// One unreachable ingredient blocks the whole recipe, because RecipeFor offers
				// only one recipe per item.
				var outcome = Need(ingredient.ItemId, ingredient.Count * batches, depth + 1);
				if (outcome.Blocked)
				{
					return Outcome.No;
				}

				if (outcome.Step is not { } step)
				{
					continue;
				}

				// An item with no definition weighs 1. For example, 4 ore of weight 2.5 scores 10,
				// while 20 fiber of weight 0.1 scores 2, so the fiber is chosen. The test uses a
				// strict <, so ties keep the earlier ingredient and the first fetch wins.
				var score = step.Kind == BotCraftStepKind.Fetch
					? -1f // a store is one walk; do every fetch before any mining
					: ingredient.Count * batches * (ItemDatabase.Has(ingredient.ItemId) ? ItemDatabase.Get(ingredient.ItemId).Weight : 1f);
				if (score < pickScore)
				{
					pick = step;
					pickScore = score;
				}
			}

			// When nothing is missing, the result is the craft or placement step itself.
			return new Outcome(false, pick ?? then);
		}
	}
}
