/*
 * Turns landing speeds into damage for players, creatures and dropped items. For players and
 * creatures, any speed above a safe threshold feeds the private quadratic KineticCurve, which is
 * then scaled by surface, water and mass. For items, FragilityOf sorts each item into one of three
 * classes from its tags, material and Id, which sets its safe speed. Above that speed, ForItem
 * turns the excess into a severity and takes it off the item's condition or its stack count.
 * DebrisMaterialForItem and ImpactCueForItem choose the effect and sound for the landing.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Combat;

/// <summary>High-impact landing damage for players, creatures, and carried items.</summary>
public static class FallDamage
{
    public const float Gravity = 9.8f;              // m/s²
    public const float PlayerSafeSpeed = 8.5f;      // about a 3.7 m drop
    public const float DeepWaterSafeSpeed = 18f;    // about a 16.5 m drop
    public const float DeepWaterDamageScale = 0.45f;
    public const float ShallowWaterDepth = 1.2f;
    public const float ReferenceMassKg = 75f;
    public const float FragileItemSafeSpeed = 7.5f;
    public const float StandardItemSafeSpeed = 9f;
    public const float ToughItemSafeSpeed = 11.5f;
    public const float MinItemImpactSpeed = 7.5f;   // below this, an item always keeps its condition
    /// <summary>
    /// Added to an item's safe speed when it lands in water, so a Standard item is safe up to 9 + 8
    /// = 17 m/s there.
    /// </summary>
    public const float WaterItemSpeedBonus = 8f;

    public enum ItemFragility
    {
        Fragile = 0,
        Standard = 1,
        Tough = 2,
    }

    /// <summary>The fall height producing a given impact <paramref name="speed"/>.</summary>
    public static float FallHeightForSpeed(float speed, float gravity = Gravity)
        => float.IsFinite(speed) && speed > 0f && gravity > 0f ? speed * speed / (2f * gravity) : 0f;

    /// <summary>How forgiving a landing surface is.</summary>
    public static float SurfaceFactor(Surface surface) => surface switch
    {
        Surface.Sand or Surface.Snow or Surface.Mud or Surface.Leaves => 0.85f,
        Surface.Rock or Surface.Gravel or Surface.Ice => 1.15f,
        _ => 1f,
    };

    /// <summary>
    /// Damage drops linearly as water deepens, bottoming out at 0.65 from 1.2 m on. For example,
    /// 0.6 m gives 1 - 0.35 * 0.5 = 0.825. Zero or negative depth leaves damage unscaled.
    /// </summary>
    public static float ShallowWaterFactor(float waterDepth)
        => waterDepth <= 0f ? 1f : 1f - 0.35f * Mathf.Clamp(waterDepth / ShallowWaterDepth, 0f, 1f);

    public static float ForPlayer(
        float fallSpeed, Surface surface = Surface.Dirt, bool intoDeepWater = false, float shallowWaterDepth = 0f)
    {
        // NaN, infinite, zero and negative speeds all count as no fall.
        if (!float.IsFinite(fallSpeed) || fallSpeed <= 0f) return 0f;
        // Deep water ignores surface and shallow depth. For example, 20 m/s gives an excess of 2,
        // a curve value of 4 + 2.88 = 6.88, and 6.88 * 0.45 ≈ 3.1 damage.
        if (intoDeepWater)
            return fallSpeed <= DeepWaterSafeSpeed
                ? 0f : KineticCurve(fallSpeed - DeepWaterSafeSpeed) * DeepWaterDamageScale;
        // For example, 12 m/s onto rock gives an excess of 3.5, a curve value of 7 + 8.82 = 15.82,
        // and 15.82 * 1.15 ≈ 18.2 damage.
        return fallSpeed <= PlayerSafeSpeed
            ? 0f
            : KineticCurve(fallSpeed - PlayerSafeSpeed)
              * SurfaceFactor(surface) * ShallowWaterFactor(shallowWaterDepth);
    }

    /// <summary>
    /// The base speed falls gently with mass via the power 0.1 and is clamped to 6.5–11. The jump
    /// term is the takeoff speed of a jump of that height plus 2.5, and the larger of the two wins.
    /// At 75 kg and 1.25 m, the base is 8.5 and the jump term is √24.5 + 2.5 ≈ 7.45, so the result
    /// is 8.5.
    /// </summary>
    public static float CreatureSafeSpeed(float massKg, float jumpHeight = 1.25f)
    {
        // The 1 kg floor keeps the mass ratio positive for Pow.
        float mass = Mathf.Max(massKg, 1f);
        float baseSpeed = Mathf.Clamp(PlayerSafeSpeed / Mathf.Pow(mass / ReferenceMassKg, 0.1f), 6.5f, 11f);
        float jumpBonus = jumpHeight > 0f ? Mathf.Sqrt(2f * Gravity * jumpHeight) : 0f;
        return Mathf.Max(baseSpeed, jumpBonus + 2.5f);
    }

    public static float ForCreature(
        float fallSpeed, float massKg, float jumpHeight = 1.25f,
        Surface surface = Surface.Dirt, bool intoDeepWater = false, float shallowWaterDepth = 0f)
    {
        if (!float.IsFinite(fallSpeed) || fallSpeed <= 0f) return 0f;
        float mass = Mathf.Max(massKg, 1f);
        // Heavier creatures take more damage through this multiplier, which is exactly 1 at 75 kg
        // and held between 0.7 and 1.55.
        float sensitivity = Mathf.Clamp(Mathf.Pow(mass / ReferenceMassKg, 0.22f), 0.7f, 1.55f);
        if (intoDeepWater)
        {
            // In deep water the threshold is at least 18 m/s, or 6 m/s above the creature's normal
            // safe speed if that is higher.
            float safeSpeed = Mathf.Max(DeepWaterSafeSpeed, CreatureSafeSpeed(mass, jumpHeight) + 6f);
            return fallSpeed <= safeSpeed
                ? 0f : KineticCurve(fallSpeed - safeSpeed) * DeepWaterDamageScale * sensitivity;
        }
        float normalSpeed = CreatureSafeSpeed(mass, jumpHeight);
        return fallSpeed <= normalSpeed ? 0f
            : KineticCurve(fallSpeed - normalSpeed) * sensitivity
              * SurfaceFactor(surface) * ShallowWaterFactor(shallowWaterDepth);
    }

    /// <summary>
    /// The checks run in order, so an item matching both lists, such as one tagged "glass" and
    /// "metal", is Fragile. Tags, Material and Id prefixes ignore case, but the exact Id patterns
    /// are case-sensitive.
    /// </summary>
    public static ItemFragility FragilityOf(ItemDefinition item)
    {
        bool HasTag(string tag) => item.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
        if (item.Shape == ItemShape.Flask || HasTag("glass") || HasTag("fragile") || HasTag("optic")
            || HasTag("weapon_mod") || HasTag("electronics") || HasTag("watch_mod") || HasTag("forage")
            || HasTag("herb") || item.IsAttachment || item.IsWatchModule
            || item.Id is "berries" or "mushroom" or "cooked_mushroom" or "fly_agaric" or "matches" or "radio_part")
            return ItemFragility.Fragile;
        if (HasTag("stone") || HasTag("metal") || HasTag("ore") || HasTag("iron") || HasTag("copper")
            || HasTag("obsidian") || HasTag("masonry") || HasTag("concrete") || HasTag("scrap")
            || HasTag("heavy") || item.Material.Equals("stone", StringComparison.OrdinalIgnoreCase)
            || item.Material.Equals("metal", StringComparison.OrdinalIgnoreCase)
            || item.Material.Equals("masonry", StringComparison.OrdinalIgnoreCase)
            || item.Material.Equals("ore", StringComparison.OrdinalIgnoreCase)
            || item.Id.StartsWith("iron_", StringComparison.OrdinalIgnoreCase)
            || item.Id.StartsWith("copper_", StringComparison.OrdinalIgnoreCase)
            || item.Id.StartsWith("obsidian_", StringComparison.OrdinalIgnoreCase)
            || item.Id.StartsWith("stone_", StringComparison.OrdinalIgnoreCase)
            || item.Id.StartsWith("concrete_", StringComparison.OrdinalIgnoreCase)
            || item.Id is "sledgehammer" or "crowbar" or "pickaxe" or "hammer" or "flint" or "nails"
                or "engine_part" or "rws")
            return ItemFragility.Tough;
        return ItemFragility.Standard;
    }

    public static float ItemSafeSpeed(ItemDefinition item, bool inWater = false)
    {
        float safeSpeed = FragilityOf(item) switch
        {
            ItemFragility.Fragile => FragileItemSafeSpeed,
            ItemFragility.Tough => ToughItemSafeSpeed,
            _ => StandardItemSafeSpeed,
        };
        return inWater ? safeSpeed + WaterItemSpeedBonus : safeSpeed;
    }

    /// <summary>
    /// NewCount is what remains of the stack and UnitsLost is what was removed, so together they
    /// equal the incoming count.
    /// </summary>
    public readonly record struct ItemLandingOutcome(
        bool Damaged, float NewCondition, int NewCount, int UnitsLost, bool Destroyed, float Severity)
    {
        /// <summary>
        /// Returns the input count and condition unchanged, with zero severity.
        /// </summary>
        public static ItemLandingOutcome None(int count, float condition)
            => new(false, condition, count, 0, false, 0f);
    }

    public static ItemLandingOutcome ForItem(
        float impactSpeed, ItemDefinition definition, int count, float condition, bool inWater = false)
    {
        // Zero and negative speeds need no check here, since every safe speed is positive and they
        // return through the threshold test below.
        if (!float.IsFinite(impactSpeed) || count <= 0) return ItemLandingOutcome.None(count, condition);
        var fragility = FragilityOf(definition);
        float safeSpeed = ItemSafeSpeed(definition, inWater);
        if (impactSpeed <= safeSpeed) return ItemLandingOutcome.None(count, condition);

        float excess = impactSpeed - safeSpeed;
        float fragilityScale = fragility switch
        {
            ItemFragility.Fragile => 1.55f,
            ItemFragility.Tough => 0.65f,
            _ => 1f,
        };
        // For example, a Standard item landing dry at 15 m/s has an excess of 6, so 0.192 + 0.1512
        // = 0.343. Landing in water halves severity, Fragile items take 1.55 times as much and
        // Tough items 0.65.
        float severity = (0.032f * excess + 0.0042f * excess * excess) * (inWater ? 0.5f : 1f) * fragilityScale;
        // Near-threshold landings are ignored. A Standard item at 10 m/s has an excess of 1 and a
        // severity of 0.036, so nothing happens.
        if (severity < 0.04f) return ItemLandingOutcome.None(count, condition);

        if (ItemStack.TracksConditionFor(definition))
        {
            // The 0.04 lower bound is already guaranteed by the check above, so only the 1.5 cap
            // has any effect.
            float loss = Mathf.Clamp(severity, 0.04f, 1.5f);
            float newCondition = Mathf.Clamp(condition - loss, 0f, 1f);
            // An item already at zero condition breaks from a loss of 0.25 or more, and any item
            // breaks from a loss of 1.25 or more. Breaking removes the whole stack.
            bool destroyed = (condition <= 0.001f && loss >= 0.25f) || loss >= 1.25f;
            return new ItemLandingOutcome(true, newCondition, destroyed ? 0 : count, destroyed ? count : 0, destroyed, severity);
        }

        // A single untracked item is either kept untouched or lost whole, with 0.12 severity as
        // the cut-off.
        if (count == 1)
        {
            return severity >= 0.12f ? new ItemLandingOutcome(true, condition, 0, 1, true, severity)
                : ItemLandingOutcome.None(count, condition);
        }

        float fraction = Mathf.Clamp(severity, 0f, 1f);
        // Rounding up means at least one unit is always lost. For example, 10 units at severity
        // 0.343 lose 4 and keep 6, and a severity of 1 or more empties the stack and marks it
        // destroyed.
        int lost = Mathf.Clamp(Mathf.CeilToInt(count * fraction), 1, count);
        int remaining = count - lost;
        return new ItemLandingOutcome(true, condition, remaining, lost, remaining <= 0, severity);
    }

    /// <summary>
    /// The first match wins in this order: Glass, Metal, Stone, Wood, Leaves, then Dirt. The Id
    /// checks are substring matches that ignore case.
    /// </summary>
    public static DebrisFX.Material DebrisMaterialForItem(ItemDefinition item)
    {
        bool HasTag(string tag) => item.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
        if (item.Shape == ItemShape.Flask || HasTag("glass") || HasTag("optic") || HasTag("weapon_mod"))
            return DebrisFX.Material.Glass;
        if (HasTag("metal") || HasTag("iron") || HasTag("copper") || HasTag("firearm") || HasTag("ammo")
            || HasTag("electronics") || HasTag("watch_mod") || HasTag("vehicle") || item.IsFirearm || item.IsWatch)
            return DebrisFX.Material.Metal;
        if (HasTag("stone") || HasTag("ore") || HasTag("obsidian") || HasTag("masonry") || HasTag("concrete"))
            return DebrisFX.Material.Stone;
        if (HasTag("wood") || HasTag("hardwood") || HasTag("bow") || HasTag("chopping")
            || item.Id.Contains("wood", StringComparison.OrdinalIgnoreCase)
            || item.Id.Contains("plank", StringComparison.OrdinalIgnoreCase)
            || item.Id.Contains("log", StringComparison.OrdinalIgnoreCase))
            return DebrisFX.Material.Wood;
        if (HasTag("forage") || HasTag("plant") || HasTag("herb") || HasTag("fibre") || HasTag("hedge"))
            return DebrisFX.Material.Leaves;
        return DebrisFX.Material.Dirt;
    }

    /// <summary>
    /// Glass and Leaves give the same cue whether or not the item was destroyed.
    /// </summary>
    public static SfxCue ImpactCueForItem(DebrisFX.Material material, bool destroyed) => material switch
    {
        DebrisFX.Material.Metal => destroyed ? SfxCue.MetalCrash : SfxCue.BulletMetal,
        DebrisFX.Material.Stone => destroyed ? SfxCue.StoneCrumble : SfxCue.BulletStone,
        DebrisFX.Material.Wood => destroyed ? SfxCue.PieceBreak : SfxCue.BulletWood,
        DebrisFX.Material.Glass => SfxCue.PieceBreak,
        DebrisFX.Material.Leaves => SfxCue.FoliageBrush,
        _ => destroyed ? SfxCue.PieceBreak : SfxCue.BulletMetal,
    };

    /// <summary>
    /// Zero excess gives 0 and an excess of 1 gives 2.72. The squared term dominates above an
    /// excess of about 2.8.
    /// </summary>
    private static float KineticCurve(float excessSpeed) => 2f * excessSpeed + 0.72f * excessSpeed * excessSpeed;
}
