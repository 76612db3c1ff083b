using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Salvage;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// SalvageLoot and the items that had no way into a world: the table must be
/// well formed, every item it can offer must be a real one, and every item in
/// it must actually turn up where its table says it may.
/// </summary>
public static class LootTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("the salvage table is well formed", TableLoads);
		suite.Test("every item that had no source now has one", FormerlyOrphanedItemsAreInTheTable);
		suite.Test("everything in the table turns up where it is allowed", SettlementsReachEveryFind);
		suite.Test("a find only appears where its kind allows", KindGatingHolds);
		suite.Test("a richer landmark gives up more", RicherKindsYieldMoreOften);
	}

	private static void TableLoads()
	{
		// Reload first so this check reads the table fresh from the data file, not from whatever
		// state an earlier check left behind.
		SalvageLoot.Reload();
		SelfTest.Assert.True(SalvageLoot.All.Count > 0, "no finds loaded from res://Data/Loot/salvage.json");

		foreach (SalvageFind find in SalvageLoot.All)
		{
			SelfTest.Assert.True(ItemDatabase.Has(find.Item),
				$"the table offers '{find.Item}', which is not an item");
			SelfTest.Assert.True(find.Weight > 0f,
				$"'{find.Item}' has weight {find.Weight}, so it can never be picked");
			// Min of at least 1 and Max not below Min keep every rolled stack non-empty, with a
			// valid range.
			SelfTest.Assert.True(find.Min >= 1,
				$"'{find.Item}' can be found {find.Min} at a time");
			SelfTest.Assert.True(find.Max >= find.Min,
				$"'{find.Item}' has a max below its min");
		}

		// Every enum value is checked, including kinds that no find lists.
		foreach (LandmarkKind kind in System.Enum.GetValues<LandmarkKind>())
		{
			float chance = SalvageLoot.ChanceAt(kind);
			SelfTest.Assert.True(chance >= 0f && chance <= 1f,
				$"{kind} has a find chance of {chance}");
		}
	}

	/// <summary>
	/// The items that were in ItemDatabase with no producing recipe, no loot
	/// table and no settlement: a revolver, painkillers, matches, a cap, a jacket,
	/// boots and a military pack. Each of them must now have a seat in the table.
	/// </summary>
	private static readonly string[] WereUnreachable =
		{ "revolver", "painkillers", "matches", "cap", "jacket", "boots", "military_pack" };

	private static void FormerlyOrphanedItemsAreInTheTable()
	{
		SalvageLoot.Reload();
		var reachable = new System.Collections.Generic.HashSet<string>();
		foreach (SalvageFind find in SalvageLoot.All) reachable.Add(find.Item);

		foreach (string id in WereUnreachable)
			SelfTest.Assert.True(reachable.Contains(id), $"'{id}' still has no way into a world");
	}

	/// <summary>
	/// Every find in the table turns up when rolled at a kind it is allowed at -
	/// a settlement wherever that is allowed, since it is the richest landmark.
	/// Rolling at a kind the item does not list in its <c>kinds</c> is checked
	/// the other way, by KindGatingHolds.
	/// </summary>
	private static void SettlementsReachEveryFind()
	{
		var seen = new System.Collections.Generic.Dictionary<
			LandmarkKind, System.Collections.Generic.Dictionary<string, int>>();
		// ToList snapshots the table first, because RollMany reloads it inside this loop.
		foreach (SalvageFind target in SalvageLoot.All.ToList())
		{
			// A find needs to be rolled from somewhere it is allowed at (an item
			// with an empty kinds list is allowed anywhere), so pick a kind it
			// actually lists, preferring Settlement.
			LandmarkKind kind = target.Kinds.Count == 0
				|| target.Kinds.Contains(LandmarkKind.Settlement)
					? LandmarkKind.Settlement
					: target.Kinds.First();

			// Rolls are cached per kind, so 20,000 rolls run once per kind rather than once per
			// find.
			if (!seen.TryGetValue(kind, out var found))
			{
				// 20,000 rolls give a low-weight find room to show up. The failure message reports
				// the weight, to tell a rare find from an unreachable one.
				found = RollMany(kind, 20_000);
				seen[kind] = found;
			}
			SelfTest.Assert.True(found.ContainsKey(target.Item),
				$"20000 rolls at a {kind} never produced '{target.Item}' (weight {target.Weight})");
		}
	}

	/// <summary>
	/// The reach test's source: all finds in <paramref name="times"/> rolls at
	/// <paramref name="kind"/>, seeded so the assertions are reproducible.
	/// </summary>
	private static System.Collections.Generic.Dictionary<string, int> RollMany(
		LandmarkKind kind, int times)
	{
		SalvageLoot.Reload();
		// The fixed seed makes every run, and every call here, replay the same sequence, so a pass
		// or fail repeats.
		var rng = new Godot.RandomNumberGenerator { Seed = 20260922 };
		var seenAll = new System.Collections.Generic.Dictionary<string, int>();
		for (int i = 0; i < times; i++)
		{
			var stack = SalvageLoot.Roll(kind, rng);
			// A null roll means nothing was found and is skipped. Counts are summed, so the value
			// holds total units, not hits.
			if (stack != null)
				seenAll[stack.ItemId] = seenAll.GetValueOrDefault(stack.ItemId) + stack.Count;
		}
		return seenAll;
	}

	/// <summary>
	/// An item that turns up at a kind must be allowed there: its <c>kinds</c>
	/// list is either empty or names that kind.
	/// </summary>
	private static void KindGatingHolds()
	{
		foreach (LandmarkKind kind in System.Enum.GetValues<LandmarkKind>())
		{
			var seen = RollMany(kind, 20_000);
			foreach (string item in seen.Keys)
			{
				SalvageFind find = Find(item);
				SelfTest.Assert.True(
					find.Kinds.Count == 0 || find.Kinds.Contains(kind),
					$"'{item}' turned up at a {kind}, which its table entry does not allow");
			}
		}
	}

	private static SalvageFind Find(string item)
	{
		foreach (SalvageFind find in SalvageLoot.All)
			if (find.Item == item) return find;
		SelfTest.Assert.True(false, $"'{item}' came out of a roll but is not in the table");
		return default;
	}

	/// <summary>
	/// ChanceAt is kind-gated: a settlement is richer than an outpost, which is
	/// richer than a clearing.
	/// </summary>
	private static void RicherKindsYieldMoreOften()
	{
		// A strict order: two kinds with equal chances fail as surely as an inverted pair.
		float settlement = SalvageLoot.ChanceAt(LandmarkKind.Settlement);
		float outpost = SalvageLoot.ChanceAt(LandmarkKind.Outpost);
		float clearing = SalvageLoot.ChanceAt(LandmarkKind.Clearing);

		SelfTest.Assert.True(settlement > outpost,
			$"a settlement ({settlement:0.00}) is no richer than an outpost ({outpost:0.00})");
		SelfTest.Assert.True(outpost > clearing,
			$"an outpost ({outpost:0.00}) is no richer than a clearing ({clearing:0.00})");
	}
}
