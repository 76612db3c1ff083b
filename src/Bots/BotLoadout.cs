using System;
using System.Diagnostics.CodeAnalysis;
using Zalteno.Core.Items;

namespace Zalteno.Core.Bots;

/// <summary>
/// Bot armament intelligence, registry-side (deterministic, tested without any engine scene).
///
/// Picks which weapon to draw for the measured target distance and knows the reload/ammo rules
/// (top up from a magazine or loose ammo in the bag).
/// </summary>
public static class BotLoadout
{
    /// <summary>
    /// Prefer melee (bot picks the best melee weapon over ranged) only when the measured target is this close.
    /// </summary>
    public const float MeleeSwitchRange = 3.2f;

    /// <summary>Unarmed punch reach/feel, used when the bag has no melee weapon at all.</summary>
    public const float UnarmedRange = 2.1f;
    public const float UnarmedDamage = 8f;
    public const float UnarmedInterval = 0.65f;

    /// <summary>
    /// Picks the best drawn weapon for the measured target distance.
    /// Pure decision — reads the registry-side bag, touches no engine state.
    ///
    /// Rules, in order:
    /// <list type="bullet">
    /// <item>Targets <see cref="MeleeSwitchRange"/> or closer get the best melee weapon, if the bag has one.</item>
    /// <item>Otherwise the firearm that can actually land the shot: loaded rounds or spare ammo in the bag.
    /// Rifle-hold guns (<see cref="FirearmSpec.Hold"/>) score higher beyond 14 m; a loaded gun beats one that needs a reload.</item>
    /// <item>No usable firearm: the best melee weapon before the unarmed fist.</item>
    /// </list>
    /// </summary>
    public static BotWeaponChoice ChooseWeapon(Inventory bag, float distance)
    {
        // Firearm candidate: scored by damage rate, reach, rifle hold at range, and whether a round is loaded.
        int firearmSlot = -1;
        float firearmScore = -1f;
        bool firearmNeedsReload = false;
        for (int i = 0; i < bag.Size; i++)
        {
            ItemStack stack = bag[i];
            if (stack == null || stack.IsEmpty || stack.IsBroken) continue;
            FirearmSpec gun = stack.Firearm;
            // Guns with Draws set are never firearm candidates.
            if (gun == null || gun.Draws) continue;

            bool hasRound = stack.RoundsLoaded > 0;
            // Spare ammo is checked only when nothing is loaded, so a loaded gun never scans the
            // bag.
            bool canTopUp = !hasRound && HasSpareAmmo(bag, gun);
            if (!hasRound && !canTopUp) continue;

            // The 0.08 s floor keeps a zero interval from dividing by zero and caps the rate at
            // 12.5 times the damage.
            float dps = stack.Definition.Damage / Math.Max(0.08f, gun.FireInterval);
            float reachFit = distance <= gun.Range ? 1f : 0.25f;
            float holdFit = gun.Hold == FirearmHold.Rifle && distance > 14f ? 1.25f : 1f;
            float loadedFit = hasRound ? 1.5f : 0.7f;
            // Damage 30 and interval 0.5 give dps 60; loaded, in range, rifle hold beyond 14 m
            // scores 60 * 1 * 1.25 * 1.5 = 112.5, while the same gun needing a reload scores 52.5.
            float score = dps * reachFit * holdFit * loadedFit;
            // Strict comparison keeps the earliest slot on a tie.
            if (score > firearmScore)
            {
                firearmScore = score;
                firearmSlot = i;
                firearmNeedsReload = !hasRound;
            }
        }

        // Melee candidate: the best weapon in the bag that a person would actually swing
        // (exclude consumables, equipment and firearms).
        int meleeSlot = -1;
        float meleeScore = -1f;
        for (int i = 0; i < bag.Size; i++)
        {
            ItemStack stack = bag[i];
            if (stack == null || stack.IsEmpty || stack.IsBroken) continue;
            if (stack.Firearm != null || stack.Definition.Damage <= 0f) continue;
            if (stack.Definition.IsConsumable || stack.Definition.IsEquipment) continue;

            MeleeSpec melee = stack.Definition.Melee ?? MeleeSpec.Default;
            // Damage 20, speed 1 and reach 1.5 score 20 * 1 * 1.3 = 26.
            float score = stack.Definition.Damage * melee.Speed * (1f + melee.Reach * 0.2f);
            if (score > meleeScore)
            {
                meleeScore = score;
                meleeSlot = i;
            }
        }

        // At MeleeSwitchRange or closer melee wins when there is one; the firearm is used up close
        // only when the bag has no melee weapon.
        if (firearmSlot >= 0 && (distance > MeleeSwitchRange || meleeSlot < 0))
        {
            ItemStack stack = bag[firearmSlot];
            FirearmSpec gun = stack.Firearm;
            var (idealMin, idealMax) = IdealRangeOf(gun);
            // Effective range is the gun's range, capped at 1.6x the far edge of its ideal band.
            float effectiveRange = Math.Min(gun.Range, idealMax * 1.6f);
            // Floor the fire interval, lower for automatics.
            float fireInterval = Math.Max(gun.FireInterval, gun.Automatic ? 0.16f : 0.35f);
            // Reported firearm damage never goes below 10.
            return new BotWeaponChoice(firearmSlot, stack, true, firearmNeedsReload, effectiveRange, idealMin, idealMax, fireInterval, Math.Max(10f, stack.Definition.Damage));
        }

        if (meleeSlot >= 0)
        {
            ItemStack stack = bag[meleeSlot];
            MeleeSpec melee = stack.Definition.Melee ?? MeleeSpec.Default;
            // Range is at least 2; reach 1.5 gives 2.4.
            float meleeRange = Math.Max(2f, melee.Reach + 0.9f);
            // Speed 1 gives 0.68 s; speed 2 would give 0.34 and is raised to 0.38; speeds under
            // 0.4 count as 0.4, and the result is capped at 1.3 s.
            float interval = Math.Clamp(0.68f / Math.Max(0.4f, melee.Speed), 0.38f, 1.3f);
            return new BotWeaponChoice(meleeSlot, stack, false, false, meleeRange, 0.8f, meleeRange - 0.2f, interval, stack.Definition.Damage);
        }

        // Slot -1 and a null stack mean nothing is drawn; the fist keeps to a 0.8 to 1.9 band.
        return new BotWeaponChoice(-1, null, false, false, UnarmedRange, 0.8f, UnarmedRange - 0.2f, UnarmedInterval, UnarmedDamage);
    }

    /// <summary>
    /// Whether a round can be put into the gun at all right now: a loaded magazine
    /// in the bag or loose ammo.
    /// </summary>
    public static bool HasSpareAmmo(Inventory bag, FirearmSpec gun)
    {
        if (gun.UsesMagazine)
        {
            for (int i = 0; i < bag.Size; i++)
            {
                ItemStack stack = bag[i];
                // Empty magazines do not count as spare ammo.
                if (stack != null && !stack.IsEmpty && stack.ItemId == gun.MagazineItem && stack.RoundsLoaded > 0)
                    return true;
            }
        }
        // Loose ammo counts for magazine guns too when the gun names an ammo item.
        return gun.AmmoItem.Length > 0 && bag.CountOf(gun.AmmoItem) > 0;
    }

    /// <summary>
    /// Spends one round from the gun in the given slot.
    /// </summary>
    public static bool TryConsumeRound(Inventory bag, int weaponSlot)
    {
        if (weaponSlot < 0 || weaponSlot >= bag.Size) return false;
        ItemStack stack = bag[weaponSlot];
        // A gun with no loaded round spends nothing and reports false.
        if (stack == null || stack.RoundsLoaded <= 0) return false;
        stack.Loaded = stack.RoundsLoaded - 1;
        bag.NotifyChanged();
        return true;
    }

    /// <summary>
    /// Reloads the gun from the fullest magazine in the bag, else from loose ammo up to capacity.
    /// Registry-side, engine-free.
    /// </summary>
    [SuppressMessage("Design", "MA0051:Method is too long", Justification = "can't really shorten")]
    public static bool TryReload(Inventory bag, int weaponSlot, out float reloadSeconds, out bool racksSlide)
    {
        reloadSeconds = 0f;
        racksSlide = false;
        if (weaponSlot < 0 || weaponSlot >= bag.Size
            || bag[weaponSlot] is not { } stack
            || stack.Firearm is not { } gun)
            return false;

        int before = stack.RoundsLoaded;
        // A full gun is not reloaded and reloadSeconds stays 0.
        if (before >= gun.Capacity) return false;
        // The slide is racked only when the gun was completely empty.
        racksSlide = before == 0;

        if (gun.UsesMagazine)
        {
            // bestRounds starts at 0, so empty magazines are never picked; among equal magazines
            // the first slot wins.
            int best = -1, bestRounds = 0;
            for (int i = 0; i < bag.Size; i++)
            {
                ItemStack patch = bag[i];
                if (patch == null || patch.IsEmpty || patch.ItemId != gun.MagazineItem) continue;
                if (patch.RoundsLoaded > bestRounds) { bestRounds = patch.RoundsLoaded; best = i; }
            }
            // With no loaded magazine the reload falls through to loose ammo below.
            if (best >= 0)
            {
                ItemStack patch = bag[best];
                if (patch.Count > 1)
                {
                    // One magazine comes off the stack; the rounds left in the gun are discarded.
                    patch.Count--;
                    stack.Loaded = bestRounds;
                }
                else
                {
                    // Last magazine: it goes in and takes over the rounds the gun held.
                    int oldLoaded = before;
                    stack.Loaded = bestRounds;
                    patch.Loaded = oldLoaded;
                }
                bag.NotifyChanged();
                // Every successful reload takes at least 1 second.
                reloadSeconds = Math.Max(1f, gun.ReloadTime);
                return true;
            }
        }
        if (gun.AmmoItem.Length > 0)
        {
            int need = gun.Capacity - before;
            int taken = bag.Remove(gun.AmmoItem, need);
            // Any positive count taken is a reload, even short of capacity; 5 rounds taken with 12
            // loaded leave 17 in the gun.
            if (taken > 0)
            {
                stack.Loaded = before + taken;
                bag.NotifyChanged();
                reloadSeconds = Math.Max(1f, gun.ReloadTime);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Preferred fire band per gun (meters): multi-pellet guns 5–15, small-hold guns 7–20,
    /// automatics 12–34, everything else 18–48.
    /// </summary>
    public static (float Min, float Max) IdealRangeOf(FirearmSpec gun)
    {
        // Checks run in order, so a multi-pellet automatic still gets the 5 to 15 band.
        if (gun.Pellets > 1) return (5f, 15f);
        if (gun.Hold == FirearmHold.Pistol) return (7f, 20f);
        if (gun.Automatic) return (12f, 34f);
        return (18f, 48f);
    }

}
