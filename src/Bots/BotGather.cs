/*
 * Turns player phrases and item ids into a resource kind plus an optional filter, then uses that
 * pair to test trees and dropped items, to score bag slots for the best tool, and to decide when a
 * bot should unload and what it may move. The class holds no state, so its methods can be called
 * in any order. The essential-gear test links gathering and unloading: it removes gear from
 * matches of kind Any and protects gear during unfiltered transfers. Recipe lookup tries exact id,
 * output id and display name before a unique prefix, and the missing-ingredient count then checks
 * a chosen recipe against a bag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Bots;

/// <summary>A tool a bot can equip: an inventory slot plus swing stats.</summary>
public readonly record struct BotToolChoice(
    int SlotIndex,
    ItemStack? Stack,
    float SwingDamage,
    float SwingInterval,
    int ToolTier,
    bool IsHandPick);

/// <summary>
/// Gather, craft and base-routine policy for bots (headless-friendly, no Godot).
/// Loadouts stay player-centric: essential gear is never auto-unloaded.
/// </summary>
public static class BotGather
{
    /// <summary>Bare-handed swing damage (before tools).</summary>
    public const float BaseHandDamage = 8f;

    /// <summary>Bare-handed swing interval when punching (non-attack).</summary>
    public const float BaseSwingInterval = 0.72f;

    /// <summary>How full the bag must be (0-1) before a bot walks its loot home and unloads.</summary>
    public const float DropoffFillFraction = 0.85f;

    /// <summary>How full carry weight must be (vs strength limit) before unloading.</summary>
    public const float DropoffWeightFraction = 0.88f;

    public static readonly string[] ResourceKeywords =
    [ "wood", "stone", "copper", "iron", "coal", "flint", "clay", "obsidian",
      "ore", "berries", "mushrooms", "herbs", "sticks", "any" ];

    /// <summary>
    /// Map a gather target phrase to a resource family. The third return value is a display
    /// label; deposits also get a filter that matching uses.
    /// </summary>
    public static bool TryParseResource(string token, out BotResourceKind kind,
                                        out string depositFilter, out string label)
    {
        // Out parameters must be assigned on every path, so the filter starts empty and only
        // deposit branches overwrite it.
        depositFilter = string.Empty;
        // Trimming and lowercasing make " Wood " and "WOOD" hit the same case label as "wood".
        var t = token.Trim().ToLowerInvariant();
        switch (t)
        {
            case "any": case "all": case "resources":
                kind = BotResourceKind.Any; label = "resources"; return true;
            case "log": case "wood": case "logs": case "tree": case "wood_log": case "timber": case "trees":
                kind = BotResourceKind.Wood; label = "wood"; return true;
            case "rock": case "stone": case "boulder": case "boulders": case "rocks": case "stones":
                kind = BotResourceKind.Stone; label = "stone"; return true;
            // Ore is the broad family with no filter, while the named materials below become
            // Deposit with a filter that targets one material.
            case "ore": case "ores": case "vein": case "veins": case "deposit": case "deposits":
                kind = BotResourceKind.Ore; label = "ore"; return true;
            case "copper": case "copper_ore":
                kind = BotResourceKind.Deposit; depositFilter = "copper"; label = "copper"; return true;
            case "iron": case "iron_ore":
                kind = BotResourceKind.Deposit; depositFilter = "iron"; label = "iron"; return true;
            case "coal":
                kind = BotResourceKind.Deposit; depositFilter = "coal"; label = "coal"; return true;
            case "flint":
                kind = BotResourceKind.Deposit; depositFilter = "flint"; label = "flint"; return true;
            case "clay":
                kind = BotResourceKind.Deposit; depositFilter = "clay"; label = "clay"; return true;
            case "obsidian":
                kind = BotResourceKind.Deposit; depositFilter = "obsidian"; label = "obsidian"; return true;
            case "sticks": case "stick": case "bush": case "bushes": case "branches":
                kind = BotResourceKind.Sticks; label = "sticks"; return true;
            case "berries": case "berry": case "bilberries": case "lingonberries":
                kind = BotResourceKind.Berries; label = "berries"; return true;
            case "mushroom": case "mushrooms": case "shrooms":
                kind = BotResourceKind.Mushrooms; label = "mushrooms"; return true;
            case "herb": case "herbs": case "flower": case "flowers": case "forage":
                kind = BotResourceKind.Herbs; label = "herbs"; return true;
            default:
                // Fallback for unlisted tokens of three or more characters: the whole token
                // becomes both filter and label, so "blue_glass" parses as Deposit with filter
                // "blue_glass", and "limestone" lands here because only the exact word "stone" is
                // caught above.
                if (t.Length >= 3 && (t.Contains("glass") || t.Contains("quartz") ||
                    t.Contains("stone") || t.Contains("cinder") || t.Contains("lattice") || t.Contains("scale")))
                {
                    kind = BotResourceKind.Deposit; depositFilter = t; label = t; return true;
                }
                // Unrecognised phrases return false with kind Any and an empty label, so callers
                // must check the result rather than use kind.
                kind = BotResourceKind.Any; label = string.Empty; return false;
        }
    }

    /// <summary>
    /// These values travel in the depositFilter slot when the kind is Wood, and TryResourceForItem,
    /// TreeFits and MatchesGatherDrop all read them.
    /// </summary>
    public const string WoodHardwood = "hardwood";
    public const string WoodSapling = "sapling";

    /// <summary>Wood filter: plain logs (birch/willow) vs hardwood vs saplings.</summary>
    public static bool TreeFits(string filter, int meshIndex, TreeStage stage)
    {
        // Hardwood compares the wood that TreeProfiles reports for this mesh and growth stage, and
        // any other filter, including empty, accepts every tree.
        return filter switch
        {
            WoodHardwood => TreeProfiles.WoodOf(meshIndex, stage) == "hardwood_log",
            WoodSapling => stage == TreeStage.Sapling,
            _ => true
        };
    }

    /// <summary>Infer resource kind from a requested item (craft/mine: "plant_fibre", "bilberries").</summary>
    public static bool TryResourceForItem(string itemId, out BotResourceKind kind, out string depositFilter)
    {
        depositFilter = string.Empty;
        // Unlike TryParseResource this does not trim, so a padded id falls through to the default
        // case.
        switch (itemId.ToLowerInvariant())
        {
            case "wood_log": kind = BotResourceKind.Wood; return true;
            case "hardwood_log": kind = BotResourceKind.Wood; depositFilter = WoodHardwood; return true;
            // Fibre is gathered from saplings, so the request becomes a Wood order with the
            // sapling filter, and MatchesGatherDrop then accepts plant_fibre.
            case "plant_fibre": kind = BotResourceKind.Wood; depositFilter = WoodSapling; return true;
            case "stick": kind = BotResourceKind.Sticks; return true;
            case "stone": kind = BotResourceKind.Stone; return true;
            case "copper_ore": kind = BotResourceKind.Deposit; depositFilter = "copper"; return true;
            case "iron_ore": kind = BotResourceKind.Deposit; depositFilter = "iron"; return true;
            case "coal": kind = BotResourceKind.Deposit; depositFilter = "coal"; return true;
            case "flint": kind = BotResourceKind.Deposit; depositFilter = "flint"; return true;
            case "clay": kind = BotResourceKind.Deposit; depositFilter = "clay"; return true;
            case "obsidian": kind = BotResourceKind.Deposit; depositFilter = "obsidian"; return true;
            case "bilberries": case "lingonberries": kind = BotResourceKind.Berries; return true;
            // Unknown items report false with kind Any and an empty filter.
            default: kind = BotResourceKind.Any; return false;
        }
    }

    /// <summary>True if a world drop should count as gathered output for this order.</summary>
    public static bool MatchesGatherDrop(string itemId, BotResourceKind kind, string depositFilter)
    {
        // The id is lowercased for the exact comparisons, while the Deposit branch compares the
        // filter ignoring case.
        var id = itemId.ToLowerInvariant();
        // Matching is deliberately loose in places: Sticks also accepts wood_log, Stone accepts
        // flint, Ore accepts stone, Deposit with an empty filter accepts any item, and Any accepts
        // everything except essential gear ids.
        return kind switch
        {
            BotResourceKind.Wood => depositFilter switch
            {
                WoodHardwood => id == "hardwood_log",
                WoodSapling => id is "plant_fibre" or "wood_log" or "stick",
                _ => id is "wood_log" or "stick"
            },
            BotResourceKind.Stone => id is "stone" or "flint",
            BotResourceKind.Sticks => id is "stick" or "wood_log",
            BotResourceKind.Berries => id is "bilberries" or "lingonberries",
            BotResourceKind.Mushrooms => id.Contains("mushroom", StringComparison.Ordinal)
                || id.Contains("chanterelle", StringComparison.Ordinal)
                || id.Contains("bolete", StringComparison.Ordinal),
            BotResourceKind.Herbs => id.Contains("herb", StringComparison.Ordinal)
                || id.Contains("yarrow", StringComparison.Ordinal)
                || id.Contains("chamomile", StringComparison.Ordinal)
                || id.Contains("flower", StringComparison.Ordinal),
            BotResourceKind.Ore => id.Contains("ore", StringComparison.Ordinal)
                || id is "coal" or "flint" or "clay" or "obsidian" or "stone",
            BotResourceKind.Deposit => depositFilter.Length == 0
                || id.Contains(depositFilter, StringComparison.OrdinalIgnoreCase),
            BotResourceKind.Any => !IsEssentialGearId(id),
            _ => false
        };
    }

    /// <summary>Pick the best tool in the bag for a resource archetype.</summary>
    public static BotToolChoice ChooseTool(Inventory bag, BotResourceKind kind)
    {
        // Foraging kinds skip the bag search and always use bare hands with a faster 0.55 interval
        // and IsHandPick set.
        if (kind is BotResourceKind.Berries or BotResourceKind.Mushrooms or BotResourceKind.Herbs)
            return new BotToolChoice(-1, null, BaseHandDamage, 0.55f, 0, true);

        // At most one of these flags is set; Any sets none and is scored by its own branch below.
        bool wantChop = kind == BotResourceKind.Wood;
        bool wantChip = kind is BotResourceKind.Stone or BotResourceKind.Ore or BotResourceKind.Deposit;
        bool wantCut = kind == BotResourceKind.Sticks;

        int bestSlot = -1;
        ItemStack? bestTool = null;
        // A slot must score above zero to win, so items with no matching tag and damage at or
        // below hand damage can never be chosen, leaving slot -1 and the hand stats.
        float bestScore = 0f;
        float bestDamage = BaseHandDamage;
        int bestTier = 0;

        for (int i = 0; i < bag.Size; i++)
        {
            var stack = bag[i];
            if (stack == null || stack.IsEmpty) continue;
            var d = stack.Definition;
            // Firearms and consumables are never picked as gathering tools.
            if (d.Firearm != null || d.IsConsumable) continue;

            // The id tests are substring tests, so an id containing "pickaxe" also passes the
            // "axe" test and counts as a chopping tool.
            bool tagChop = HasTag(d, "chopping") || HasTag(d, "axe") || d.Id.Contains("axe", StringComparison.OrdinalIgnoreCase);
            bool tagChip = HasTag(d, "pickaxe") || HasTag(d, "mining") || d.Id.Contains("pick", StringComparison.OrdinalIgnoreCase);
            // Any chopping tool also counts as a cutting tool, so axes qualify for sticks.
            bool tagCut = tagChop || HasTag(d, "cutting") || HasTag(d, "blade") || HasTag(d, "knife");

            float score = 0f;
            // Example: a tier 2 axe with damage 20 on a Wood order scores 100 + 50 + 20 = 170,
            // while an untagged weapon with damage 30 scores only 15; an untagged item needs
            // damage above 120 to beat even the 60 base of the Any branch.
            if (wantChop && tagChop) score = 100f + d.Tier * 25f + d.Damage;
            else if (wantChip && tagChip) score = 100f + d.Tier * 25f + d.Damage;
            else if (wantCut && tagCut) score = 90f + d.Tier * 15f + d.Damage;
            else if (kind == BotResourceKind.Any && (tagChop || tagChip || tagCut)) score = 60f + d.Tier * 15f + d.Damage;
            else if (d.Damage > BaseHandDamage) score = d.Damage * 0.5f;

            // Strict comparison keeps the earlier slot when two tools tie.
            if (score > bestScore)
            {
                bestScore = score;
                bestSlot = i;
                bestTool = stack;
                // Reported damage never drops below bare-hand damage, even for a weak tool.
                bestDamage = Math.Max(BaseHandDamage, d.Damage);
                bestTier = d.Tier;
            }
        }

        // Every chosen tool swings at a fixed 0.65 whatever its stats, and with no tool the
        // bare-hand interval is kept.
        float speed = bestTool != null ? 0.65f : BaseSwingInterval;
        return new BotToolChoice(bestSlot, bestTool, bestDamage, speed, bestTier, IsHandPick: false);
    }

    /// <summary>
    /// Linear, case-insensitive scan of the definition's tags.
    /// </summary>
    private static bool HasTag(ItemDefinition def, string tag)
    {
        for (int i = 0; i < def.Tags.Count; i++)
            if (def.Tags[i].Equals(tag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Bots must not unload the player's weapons, armor, tools or medical gear.</summary>
    public static bool IsEssentialGear(ItemStack stack)
    {
        var d = stack.Definition;
        // Firearms, equipment and weapon or tool categories are always kept, whatever their
        // tags or id.
        if (d.Firearm != null || d.IsEquipment || d.Category is ItemCategory.Weapon or ItemCategory.Tool)
            return true;
        if (HasTag(d, "weapon") || HasTag(d, "tool") || HasTag(d, "ammo") || HasTag(d, "magazine")
            || HasTag(d, "medical") || HasTag(d, "light") || HasTag(d, "axe") || HasTag(d, "pickaxe"))
            return true;
        var id = d.Id;
        // The id list is the last check, used for items whose tags and category do not mark them.
        return IsEssentialGearId(id);
    }

    private static bool IsEssentialGearId(string id)
    {
        // Lowercasing here lets callers pass ids in any case.
        id = id.ToLowerInvariant();
        if (id is "torch" or "knife" or "flashlight" or "herbal_tea" or "bandage" or "crowbar"
            or "pickaxe" or "healing_salve" or "painkillers" or "cooked_meat" or "water_bottle"
            or "canned_beans" or "hammer" or "fuel_can" or "axe")
            return true;
        // Ammunition is recognised by naming pattern: ids starting with "round_" or ending with
        // "_magazine".
        return id.StartsWith("round_", StringComparison.Ordinal) || id.EndsWith("_magazine", StringComparison.Ordinal);
    }

    /// <summary>
    /// Move non-essential loot from <paramref name="from"/> into <paramref name="to"/>.
    /// <paramref name="itemFilter"/> limits to one item id (e.g. "wood_log"). Returns units moved.
    /// </summary>
    public static int TransferResources(Inventory from, Inventory to,
                                        string itemFilter = "", IReadOnlySet<string>? keep = null)
    {
        int moved = 0;
        // In filtered mode only the named id moves, and the essential-gear and keep checks are
        // skipped, so a filter naming gear will move it.
        bool filtered = !string.IsNullOrWhiteSpace(itemFilter);
        for (int i = 0; i < from.Size; i++)
        {
            var stack = from[i];
            if (stack == null || stack.IsEmpty) continue;
            if (filtered)
            {
                if (!stack.ItemId.Equals(itemFilter, StringComparison.OrdinalIgnoreCase)) continue;
            }
            else
            {
                if (IsEssentialGear(stack)) continue;
                // The keep set is looked up with the stack's id as stored, so case handling
                // depends on the set's own comparer.
                if (keep != null && keep.Contains(stack.ItemId)) continue;
            }
            // Units are capped by the destination's room, and stacks with no room are skipped, not
            // split elsewhere.
            int room = to.RoomFor(stack);
            if (room <= 0) continue;
            int amt = Math.Min(room, stack.Count);
            // The copy keeps id, count, condition and loaded state but resets fire mode to Single
            // and passes null for the last argument.
            var take = new ItemStack(stack.ItemId, amt, stack.Condition, stack.Loaded, FireMode.Single, null);
            int placed = to.Add(take);
            // The return of Add is treated as units left over, so only what actually landed is
            // subtracted from the source.
            int transferred = amt - placed;
            if (transferred <= 0) continue;
            stack.Count -= transferred;
            // An emptied source slot is cleared to null instead of keeping a zero-count stack.
            if (stack.Count <= 0) from[i] = null;
            moved += transferred;
        }
        // Change notifications fire once per call and only when something moved.
        if (moved > 0)
        {
            from.NotifyChanged();
            to.NotifyChanged();
        }
        return moved;
    }

    /// <summary>True when the bag is worth unloading (nearly full slots or carry weight).</summary>
    public static bool ShouldDropoffNow(Inventory bag, float carryWeight, float carryLimit)
    {
        // Example: a 20-slot bag triggers at (int)17.0 = 17 used slots, and the Max keeps the
        // threshold at least 1 for tiny bags, so a 1-slot bag triggers when its slot is used.
        if (bag.Size > 0 && bag.UsedSlots >= Math.Max(1, (int)(bag.Size * DropoffFillFraction)))
            return true;
        // A limit of 0.1 or less turns off the weight test; with a limit of 50 the bot unloads at
        // 44.
        if (carryLimit > 0.1f && carryWeight >= carryLimit * DropoffWeightFraction)
            return true;
        return false;
    }

    /// <summary>Resolve a craftable recipe by id, output item id, display name, or unique prefix match.</summary>
    public static bool TryResolveRecipe(string query, out RecipeDefinition? recipe, out string error)
    {
        recipe = null;
        var q = query.Trim();
        // A blank or whitespace-only query fails before any lookup.
        if (q.Length == 0) { error = "Specify a recipe or item to craft."; return false; }

        // Blueprints are excluded, and the list is built once because up to four passes read it.
        var all = RecipeDatabase.All.Where(r => !World.Building.BuildPlans.IsBlueprint(r)).ToList();
        // The passes run in order of precedence, id then output id then display name, and within a
        // pass the first recipe in database order wins.
        foreach (var r in all)
        {
            if (r.Id.Equals(q, StringComparison.OrdinalIgnoreCase))
            {
                recipe = r;
                error = string.Empty;
                return true;
            }
        }
        foreach (var r in all)
        {
            if (r.Output.ItemId.Equals(q, StringComparison.OrdinalIgnoreCase))
            {
                recipe = r;
                error = string.Empty;
                return true;
            }
        }
        foreach (var r in all)
        {
            if (r.DisplayName.Equals(q, StringComparison.OrdinalIgnoreCase))
            {
                recipe = r;
                error = string.Empty;
                return true;
            }
        }

        // Prefix matching checks all three fields at once, and it succeeds only when exactly one
        // recipe matches.
        var prefix = all.Where(r =>
            r.Id.StartsWith(q, StringComparison.OrdinalIgnoreCase)
            || r.Output.ItemId.StartsWith(q, StringComparison.OrdinalIgnoreCase)
            || r.DisplayName.StartsWith(q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (prefix.Count == 1)
        {
            recipe = prefix[0];
            error = string.Empty;
            return true;
        }
        if (prefix.Count > 1)
        {
            // The ambiguity message lists at most six ids.
            var matches = string.Join(", ", prefix.Take(6).Select(m => m.Id));
            error = $"Ambiguous recipe '{query}' — matches: {matches}.";
            return false;
        }
        error = $"No craftable recipe matches '{query}'.";
        return false;
    }

    /// <summary>Count missing ingredient units for one craft of <paramref name="recipe"/> (×<paramref name="count"/>).</summary>
    public static List<(string Item, int Need)> MissingIngredients(RecipeDefinition recipe, Inventory bag, int count = 1)
    {
        // A count below 1 is treated as one craft.
        int mult = Math.Max(1, count);
        var missing = new List<(string Item, int Need)>();
        foreach (var ing in recipe.Ingredients)
        {
            // Example: an ingredient of 3 stick with count 2 and 4 in the bag needs 6 and reports
            // 2 missing; repeated ingredient ids are each checked against the full bag count.
            int need = ing.Count * mult;
            int have = bag.CountOf(ing.ItemId);
            if (have < need) missing.Add((ing.ItemId, need - have));
        }
        // An empty list means the bag holds enough for the requested crafts.
        return missing;
    }
}
