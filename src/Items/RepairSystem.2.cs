namespace Zalteno.Core.Items;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World.Building;

/// <summary>
/// Repairs an item stack at a workbench, paid for with the scrap/material it's worth.
/// <list type="bullet">
/// <item>The repair cost is <b>half</b> the item's crafting recipe cost (rounded up) when such a recipe exists — an item mends cheaper than you could make a new one.</item>
/// <item>Falls back to <b>the item's own Category</b> (plus its Armour and id for clothing) when there's no recipe (e.g. loot, coins, food).</item>
/// </list>
/// Repair is all-or-nothing (you can't half-pay an item).
/// </summary>
public static class RepairSystem
{
	/// <summary>Workbench station id.</summary>
	public const string StationId = "workbench";

	/// <summary>
	/// Repair <em>cost</em> = <b>half</b> the item's producing recipe's ingredient list (rounded <b>up</b>, at least one of each). Exactly 50 % of <b>every</b> ingredient: the player always pays "half of what you'd have to pay to re-make it."
	/// <list type="bullet">
	/// <item>Recipe found (the first non-blueprint recipe whose <em>output</em> is the item) → uses <b>its</b> ingredients (each halved), e.g. 2&#215;rag → 1 rag; 10&#215;log → 5 log; 1&#215;scrap_metal → 1.</item>
	/// <item>No recipe → category fallback: firearm → 2&#215;scrap_metal; <c>Weapon</c> → 1&#215;scrap_metal; <c>Tool</c> → 1&#215;scrap_metal + 1&#215;wood_log; <c>Clothing</c> → 1&#215;scrap_metal (armoured, helmet, metal), 1&#215;hide (leather, boots) or 1&#215;rope; <c>Container</c> → 1&#215;hide + 1&#215;rope; anything else → 1&#215;scrap_metal.</item>
	/// </list>
	/// </summary>
	public static IReadOnlyList<RecipeIngredient> GetCost(ItemStack stack)
	{
		// Only items that can wear can be repaired at all.
		if (!stack.CanRepair)
		{
			// An empty cost list makes CanAfford return false, so a stack that cannot wear is
			// never repairable.
			return Array.Empty<RecipeIngredient>();
		}

		// Preferred: the produced item's recipe, since its ingredients are the canonical cost to re-make it.
		// Blueprints don't count.
		RecipeDefinition? recipe = RecipeDatabase.All.FirstOrDefault(r => r.Output.ItemId == stack.ItemId && !BuildPlans.IsBlueprint(r));
		// A recipe with no ingredients is treated as no recipe and falls through to the category
		// costs.
		if (recipe is not null && recipe.Ingredients.Count > 0)
		{
			var cost = new List<RecipeIngredient>();
			foreach (RecipeIngredient ingredient in recipe.Ingredients)
			{
				// Exactly half of that ingredient (rounded up) — so two rags become one, ten logs become five.
				int half = Mathf.Max(1, (ingredient.Count + 1) / 2);
				cost.Add(new RecipeIngredient(ingredient.ItemId, half));
			}
			return cost;
		}

		// Fallback: an item with no crafting recipe (coin, food, loot…) — map the item's own category
		// onto the cost list.
		ItemDefinition item = stack.Definition;
		// Firearms are checked before Weapon so a gun pays two scrap, not one, whatever its
		// category.
		if (item.IsFirearm)
		{
			// A mended gun or pistol costs two scrap.
			return new[] { new RecipeIngredient("scrap_metal", 2) };
		}
		if (item.Category == ItemCategory.Weapon)
		{
			// Every other weapon is one raw metal.
			return new[] { new RecipeIngredient("scrap_metal", 1) };
		}
		if (item.Category == ItemCategory.Tool)
		{
			// Shovel/pickaxe — a scrap for the head + a wood log for the handle.
			return new[] { new RecipeIngredient("scrap_metal", 1), new RecipeIngredient("wood_log", 1) };
		}
		if (item.Category == ItemCategory.Clothing)
		{
			// Metal parts (armoured, helmet) → 1 scrap. Leather (with `leather` or `boots` in the id) → 1 hide.
			// Any other cloth part → 1 rope (re-stitching).
			if (item.Armour > 0f || item.Id.Contains("helmet", StringComparison.OrdinalIgnoreCase) || item.Id.Contains("metal", StringComparison.OrdinalIgnoreCase))
			{
				return new[] { new RecipeIngredient("scrap_metal", 1) };
			}
			// Id matches are substrings and ignore case, so "Leather_Boots" and "boots_2" both
			// count.
			if (item.Id.Contains("leather", StringComparison.OrdinalIgnoreCase) || item.Id.Contains("boots", StringComparison.OrdinalIgnoreCase))
			{
				return new[] { new RecipeIngredient("hide", 1) };
			}
			return new[] { new RecipeIngredient("rope", 1) };
		}
		if (item.Category == ItemCategory.Container)
		{
			// A bag: re-tension the frame of leather (hide) and re-stitch the cloth (rope).
			return new[] { new RecipeIngredient("hide", 1), new RecipeIngredient("rope", 1) };
		}
		// Default: 1× scrap_metal (coin and most loot land here — can't repair from nothing).
		return new[] { new RecipeIngredient("scrap_metal", 1) };
	}

	/// <summary>True when the inventory has the required material for repairing <paramref name="stack"/> — <b>any</b> ingredient short → false.</summary>
	public static bool CanAfford(ItemStack stack, Func<string, int> countOf)
	{
		// A missing cost always means not affordable, even though nothing would be paid.
		IReadOnlyList<RecipeIngredient> cost = GetCost(stack);
		if (cost.Count == 0)
		{
			return false;
		}
		foreach (RecipeIngredient entry in cost)
		{
			// countOf is asked once per ingredient; a recipe listing the same item twice is
			// checked per entry, not summed.
			if (countOf(entry.ItemId) < entry.Count)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>Every repairable stack in the player's inventory (the Main bag and the Equipment slots). Returns a snapshot list so callers can iterate safely.</summary>
	public static List<(SlotRef Ref, ItemStack Stack)> GetAllRepairable(PlayerInventory inventory)
	{
		// Rows are built into a fresh list, so changing the inventory while walking the result
		// does not disturb it.
		var rows = new List<(SlotRef, ItemStack)>();
		// Main slots come before Equipment slots, each in index order.
		for (int i = 0; i < inventory.Main.Size; i++)
		{
			ItemStack? stack = inventory.Main[i];
			if (stack is not null && stack.CanRepair)
			{
				rows.Add((SlotRef.Main(i), stack));
			}
		}
		for (int i = 0; i < inventory.Equipment.Size; i++)
		{
			ItemStack? stack = inventory.Equipment[i];
			if (stack is not null && stack.CanRepair)
			{
				rows.Add((SlotRef.Equipment(i), stack));
			}
		}
		return rows;
	}
}
