using System;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using static Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Core.World.Life;

/// <summary>The 1–4 stage that dangerous world life keys off: Flint → Copper →
/// Iron → Obsidian. The world's many content bands each run 1–4, and the life
/// living in them swaps with the stage — a 1-tier player meets the tier-1 wolf,
/// a 4-tier player the wolf-obsidian behind its stone door.
/// <para>It is the HIGHEST of what the player holds and has built nearby, not
/// the current build material. Any firearm counts as at least iron.</para>
/// <para>Mirror any change in ArchaeologyCatalogue.ItemTier, which decides what
/// each tier breaks open and digs up.</para></summary>
public static class ProgressionTier
{
    public const int MinTier = 1;
    public const int MaxTier = 4;

    /// <summary>
    /// Tiers outside 1–4 still get a label instead of throwing.
    /// </summary>
    public static string Name(int tier) => tier switch
    {
        1 => "Flint (Tier 1)",
        2 => "Copper (Tier 2)",
        3 => "Iron (Tier 3)",
        4 => "Obsidian (Tier 4)",
        _ => $"Tier {tier}",
    };

    /// <summary>A player's progress tier: the highest of equipped gear, inventory
    /// gear and nearby built stations.</summary>
    public static int Of(PlayerController player)
    {
        int tier = MinTier;
        // With no Inventory child the gear part is skipped, and the tier rests on nearby stations
        // alone.
        PlayerInventory? inventory = player.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (inventory != null) tier = Math.Max(tier, Of(inventory));
        // GlobalPosition is only read while the player is in the scene tree; outside it, stations
        // are not counted.
        if (player.IsInsideTree())
            tier = Math.Max(tier, AtPosition(player.GlobalPosition));
        return Math.Clamp(tier, MinTier, MaxTier);
    }

    /// <summary>The gear's tier: the highest tier of any held item, with any
    /// firearm counting as at least iron.</summary>
    public static int Of(PlayerInventory inventory)
    {
        int tier = MinTier;
        foreach (ItemStack stack in inventory.Main.Stacks.Concat(inventory.Equipment.Stacks))
        {
            if (stack.IsEmpty) continue;
            tier = Math.Max(tier, stack.Definition.Tier);
            // A firearm lifts the tier to 3 even when its own item tier is lower.
            if (stack.Definition.Firearm != null) tier = Math.Max(tier, 3);
        }
        return Math.Clamp(tier, MinTier, MaxTier);
    }

    /// <summary>The position's built advancement: a built forge is iron-worked
    /// enough for the next ring (3), a built workbench/sawhorse reaches copper
    /// woodcraft (2), a built stone station reaches flint dressing (2). Only
    /// built things count — a plan on the ground changes nothing.</summary>
    public static int AtPosition(Vector3 position, float radius = 30f)
    {
        int tier = MinTier;
        BuildField? field = BuildField.Current;
        if (field != null)
        {
            // Distance is horizontal only and compared squared, so a station within 30 m sideways
            // counts whatever its height difference.
            float radiusSquared = radius * radius;
            foreach (BuildRecord record in field.Records)
            {
                float dx = (float)(record.Position.X - position.X);
                float dz = (float)(record.Position.Z - position.Z);
                if (dx * dx + dz * dz > radiusSquared) continue;
                // Records whose item id is unknown to the database are skipped.
                if (!ItemDatabase.Has(record.ItemId)) continue;
                ItemDefinition definition = ItemDatabase.Get(record.ItemId);
                // Only a forge reaches 3 here, and no station gives tier 4, which comes from gear
                // alone. The forge check runs first, so a forge always wins.
                if (definition.StationId == "forge") tier = Math.Max(tier, 3);
                else if (definition.StationId == "workbench") tier = Math.Max(tier, 2);
                else if (record.ItemId.StartsWith("stone_")) tier = Math.Max(tier, 2);
            }
        }
        return Math.Clamp(tier, MinTier, MaxTier);
    }

    /// <summary>The depth ring's tier — what the archaeology dig registry keys on.</summary>
    public static int OfRing(Ring ring) => ring switch
    {
        Ring.StartIsland => 1,
        Ring.NearIsles => 2,
        Ring.FarIsles => 3,
        Ring.OuterReaches => 4,
        _ => 1,
    };

    /// <summary>Pressure scaling per tier: 1.0 / 1.3 / 1.6 / 1.9 — each stage's
    /// land pushes harder, so outgrown ground is costlier to walk.</summary>
    public static float PressureMultiplier(int tier) => 1f + Math.Clamp(tier - 1, 0, 3) * 0.3f;
}
