/*
 * Works out a player's progression tier from 1 to 4, taking the highest tier shown by what they
 * carry and what stands built near them. Every result is clamped to the MinTier..MaxTier range.
 * The file also maps world rings to tiers, and tiers to a display name and a pressure multiplier.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Core.World.Life;
public static class ProgressionTier
{
    public const int MinTier = 1;

    public const int MaxTier = 4;

    /// <summary>
    /// Tiers outside 1..4 fall back to a generic label, so 7 gives "Tier 7".
    /// </summary>
    public static string Name(int tier) => tier switch
    {
        1 => "Flint (Tier 1)",
        2 => "Copper (Tier 2)",
        3 => "Iron (Tier 3)",
        4 => "Obsidian (Tier 4)",
        _ => $"Tier {tier}",
    };

    public static int Of(PlayerController player)
    {
        // The start value of MinTier means a player with no inventory node and outside the scene
        // tree still gets tier 1.
        var tier = MinTier;
        PlayerInventory inventory = player.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (inventory is not null)
        {
            tier = Math.Max(tier, Of(inventory));
        }

        // GlobalPosition is only read while the node is in the scene tree, where Godot gives it a
        // valid global transform.
        if (player.IsInsideTree())
        {
            tier = Math.Max(tier, AtPosition(player.GlobalPosition));
        }

        return Math.Clamp(tier, MinTier, MaxTier);
    }

    public static int Of(PlayerInventory inventory)
    {
        var tier = MinTier;
        // Main and equipment stacks both count, and empty stacks are skipped.
        foreach (var stack in inventory.Main.Stacks.Concat(inventory.Equipment.Stacks))
        {
            if (stack.IsEmpty)
            {
                continue;
            }

            tier = Math.Max(tier, stack.Definition.Tier);
            // Any firearm lifts the tier to at least 3, whatever its own Tier says.
            if (stack.Definition.Firearm is not null)
            {
                tier = Math.Max(tier, 3);
            }
        }

        return Math.Clamp(tier, MinTier, MaxTier);
    }

    /// <summary>
    /// Reads built records from the current BuildField, and gives tier 1 when there is none.
    /// </summary>
    public static int AtPosition(Vector3 position, float radius = 30f)
    {
        var tier = MinTier;
        var field = BuildField.Current;
        if (field is not null)
        {
            var radiusSq = radius * radius;
            foreach (BuildRecord record in field.Records)
            {
                float dx = record.Position.X - position.X;
                float dz = record.Position.Z - position.Z;
                // Distance is measured on the horizontal XZ plane only, with squared values:
                // dx=18, dz=24 gives 900, which equals 30², so that record still counts.
                if (dx * dx + dz * dz > radiusSq || !ItemDatabase.Has(record.ItemId))
                {
                    continue;
                }

                ItemDefinition item = ItemDatabase.Get(record.ItemId);
                // A forge nearby means 3, and a workbench or any "stone_" item means 2.
                if (item.StationId == "forge")
                {
                    tier = Math.Max(tier, 3);
                }
                else if (item.StationId == "workbench")
                {
                    tier = Math.Max(tier, 2);
                }
                else if (record.ItemId.StartsWith("stone_"))
                {
                    tier = Math.Max(tier, 2);
                }
            }
        }

        return Math.Clamp(tier, MinTier, MaxTier);
    }

    /// <summary>
    /// Any ring not listed gives tier 1.
    /// </summary>
    public static int OfRing(Ring ring) => ring switch
    {
        Ring.StartIsland => 1,
        Ring.NearIsles => 2,
        Ring.FarIsles => 3,
        Ring.OuterReaches => 4,
        _ => 1,
    };

    /// <summary>
    /// Each tier above 1 adds 0.3: tier 1 gives 1.0, tier 2 gives 1.3 and tier 4 gives 1.9, and the
    /// clamp keeps results within 1.0..1.9.
    /// </summary>
    public static float PressureMultiplier(int tier) => 1f + (Math.Clamp(tier - 1, 0, 3) * 0.3f);
}
