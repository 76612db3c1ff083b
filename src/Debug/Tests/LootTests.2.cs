using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Salvage;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// What a found place holds, and what a settlement can turn up. The point of the
/// table is that what the world gives up is not one item for one kind of building:
/// a town holds more kinds of thing than a field, which holds a few, and the same
/// place gives up a different roll each time lest one always means the same prize.
/// </summary>
public static class LootTests
{
    /// <summary>
    /// Item ids that earlier had no source in a world; each must now appear somewhere in the
    /// salvage table.
    /// </summary>
    private static readonly string[] WereUnreachable = { "revolver", "painkillers", "matches", "cap", "jacket", "boots", "military_pack" };

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the salvage table is well formed", TableLoads);
        suite.Test("every item that had no source now has one", FormerlyOrphanedItemsAreInTheTable);
        suite.Test("a settlement can turn up everything in the table", SettlementsReachEveryFind);
        suite.Test("a find only appears where its kind allows", KindGatingHolds);
        suite.Test("a richer landmark gives up more", RicherKindsYieldMoreOften);
    }

    private static void TableLoads()
    {
        // Reload before reading so each test sees the table as loaded from disk, not an earlier
        // state.
        SalvageLoot.Reload();
        SelfTest.Assert.True(SalvageLoot.All.Count > 0, "no finds loaded from res://Data/Loot/salvage.json");

        foreach (SalvageFind find in SalvageLoot.All)
        {
            SelfTest.Assert.True(ItemDatabase.Has(find.Item), $"the table offers '{find.Item}', which is not an item");
            // A weight of zero or below means a weighted pick can never land on the entry.
            SelfTest.Assert.True(find.Weight > 0f, $"'{find.Item}' has weight {find.Weight}, so it can never be picked");
            SelfTest.Assert.True(find.Min >= 1, $"'{find.Item}' can be found {find.Min} at a time");
            SelfTest.Assert.True(find.Max >= find.Min, $"'{find.Item}' has a max below its min");
        }

        // Every kind in the enum is checked, so a newly added kind without a chance in range fails
        // here.
        foreach (LandmarkKind kind in System.Enum.GetValues<LandmarkKind>())
        {
            float chance = SalvageLoot.ChanceAt(kind);
            SelfTest.Assert.True(chance >= 0f && chance <= 1f, $"{kind} has a find chance of {chance}");
        }
    }

    private static void FormerlyOrphanedItemsAreInTheTable()
    {
        SalvageLoot.Reload();
        var offered = new HashSet<string>();
        foreach (SalvageFind find in SalvageLoot.All) offered.Add(find.Item);

        foreach (string id in WereUnreachable)
            SelfTest.Assert.True(offered.Contains(id), $"'{id}' still has no way into a world");
    }

    private static void SettlementsReachEveryFind()
    {
        // A settlement is expected to reach every entry, so no find may be restricted away from
        // settlements; 20000 rolls is meant to surface even low weights.
        Dictionary<string, int> seen = RollMany(LandmarkKind.Settlement, 20000);
        foreach (SalvageFind find in SalvageLoot.All)
            SelfTest.Assert.True(seen.ContainsKey(find.Item), $"20000 rolls at a settlement never produced '{find.Item}' (weight {find.Weight})");
    }

    private static void KindGatingHolds()
    {
        foreach (LandmarkKind kind in System.Enum.GetValues<LandmarkKind>())
        {
            foreach (string item in RollMany(kind, 20000).Keys)
            {
                SalvageFind find = Find(item);
                // An empty kind list means the find may appear at any kind of landmark.
                SelfTest.Assert.True(find.Kinds.Count == 0 || find.Kinds.Contains(kind), $"'{item}' turned up at a {kind}, which its table entry does not allow");
            }
        }
    }

    private static void RicherKindsYieldMoreOften()
    {
        // Otherwise a town and a barn are interchangeable.
        float settlement = SalvageLoot.ChanceAt(LandmarkKind.Settlement);
        float outpost = SalvageLoot.ChanceAt(LandmarkKind.Outpost);
        float clearing = SalvageLoot.ChanceAt(LandmarkKind.Clearing);

        // The chances must stay strictly ordered settlement, outpost, clearing; equal chances
        // fail.
        SelfTest.Assert.True(settlement > outpost, $"a settlement ({settlement:0.00}) is no richer than an outpost ({outpost:0.00})");
        SelfTest.Assert.True(outpost > clearing, $"an outpost ({outpost:0.00}) is no richer than a clearing ({clearing:0.00})");
    }

    private static SalvageFind Find(string item)
    {
        foreach (SalvageFind find in SalvageLoot.All)
            if (find.Item == item) return find;
        // The assert fails here, so the default return is only reached after the failure is
        // recorded.
        SelfTest.Assert.True(false, $"'{item}' came out of a roll but is not in the table");
        return default;
    }

    /// <summary>What rolls at a kind of landmark, summed by item. Fixed seed, so repeatable.</summary>
    private static Dictionary<string, int> RollMany(LandmarkKind kind, int times)
    {
        SalvageLoot.Reload();
        // A fixed seed makes the tally the same on every run, so a failure can be reproduced.
        var rng = new RandomNumberGenerator { Seed = 20260922 };
        var tally = new Dictionary<string, int>();
        for (int i = 0; i < times; i++)
        {
            ItemStack? stack = SalvageLoot.Roll(kind, rng);
            // A null roll means the place gave nothing this time, which the find chance allows.
            if (stack == null) continue;
            // Counts are summed by item, so a stack of three adds three to that item's tally.
            tally[stack.ItemId] = (tally.GetValueOrDefault(stack.ItemId)) + stack.Count;
        }
        return tally;
    }
}
