using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Items;

/// <summary>
/// Works out what repairing a worn item costs, whether it can be paid for, and which of the
/// items a player carries can be repaired.
/// </summary>
public static class RepairSystem
{
    /// <summary>The station a repair is done at.</summary>
    public const string StationId = "workbench";

    /// <summary>
    /// What bringing this one back to full costs: half the materials of the recipe that makes it,
    /// rounded up (so one is never free), or a small catch-all by kind for a piece that no
    /// recipe other than a blueprint makes.
    /// </summary>
    public static IReadOnlyList<RecipeIngredient> GetCost(ItemStack stack)
    {
        // An empty cost is what CanAfford reads as not repairable.
        if (!stack.CanRepair)
        {
            return Array.Empty<RecipeIngredient>();
        }
        // Takes the first non-blueprint recipe for this item in table order. A recipe with no
        // ingredients falls through to the per-kind costs.
        RecipeDefinition? recipe = RecipeDatabase.All.FirstOrDefault(r => r.Output.ItemId == stack.ItemId && !BuildPlans.IsBlueprint(r));
        if (recipe is not null && recipe.Ingredients.Count > 0)
        {
            List<RecipeIngredient> cost = new();
            foreach (RecipeIngredient ingredient in recipe.Ingredients)
            {
                // (n + 1) / 2 is half rounded up: 1 gives 1, 3 gives 2, 4 gives 2. Max keeps a
                // count of 0 or less at one.
                int used = Godot.Mathf.Max(1, (ingredient.Count + 1) / 2);
                cost.Add(new RecipeIngredient(ingredient.ItemId, used));
            }
            return cost;
        }

        ItemDefinition definition = stack.Definition;
        // Firearms are checked before Category, so a firearm costs two scrap metal whatever its
        // category.
        if (definition.IsFirearm)
        {
            return new[] { new RecipeIngredient("scrap_metal", 2) };
        }
        if (definition.Category == ItemCategory.Weapon)
        {
            return new[] { new RecipeIngredient("scrap_metal", 1) };
        }
        if (definition.Category == ItemCategory.Tool)
        {
            return new[] { new RecipeIngredient("scrap_metal", 1), new RecipeIngredient("wood_log", 1) };
        }
        if (definition.Category == ItemCategory.Clothing)
        {
            // Armour or a metal-sounding id is checked before leather, so "leather_helmet" costs
            // scrap metal, not hide.
            if (definition.Armour > 0f || definition.Id.Contains("helmet", StringComparison.OrdinalIgnoreCase)
                || definition.Id.Contains("metal", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { new RecipeIngredient("scrap_metal", 1) };
            }
            if (definition.Id.Contains("leather", StringComparison.OrdinalIgnoreCase)
                || definition.Id.Contains("boots", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { new RecipeIngredient("hide", 1) };
            }
            return new[] { new RecipeIngredient("rope", 1) };
        }
        if (definition.Category == ItemCategory.Container)
        {
            return new[] { new RecipeIngredient("hide", 1), new RecipeIngredient("rope", 1) };
        }
        return new[] { new RecipeIngredient("scrap_metal", 1) };
    }

    /// <summary>True when the stack can be repaired and <paramref name="countOf"/> holds the materials.</summary>
    public static bool CanAfford(ItemStack stack, Func<string, int> countOf)
    {
        IReadOnlyList<RecipeIngredient> cost = GetCost(stack);
        // With no cost the stack cannot be repaired, so this refuses rather than treating the
        // repair as free.
        if (cost.Count == 0)
        {
            return false;
        }
        foreach (RecipeIngredient ingredient in cost)
        {
            if (countOf(ingredient.ItemId) < ingredient.Count)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Main first, then worn equipment: everything the player carries that carries wear.</summary>
    public static List<(SlotRef Slot, ItemStack Stack)> GetAllRepairable(PlayerInventory inventory)
    {
        // Empty slots are skipped, and each area is walked in index order.
        List<(SlotRef, ItemStack)> stacks = new();
        for (int i = 0; i < inventory.Main.Size; i++)
        {
            ItemStack held = inventory.Main[i];
            if (held is not null && held.CanRepair)
            {
                stacks.Add((SlotRef.Main(i), held));
            }
        }
        for (int i = 0; i < inventory.Equipment.Size; i++)
        {
            ItemStack worn = inventory.Equipment[i];
            if (worn is not null && worn.CanRepair)
            {
                stacks.Add((SlotRef.Equipment(i), worn));
            }
        }
        return stacks;
    }
}
