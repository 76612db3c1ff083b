/*
 * Static tuning rules for warden boss fights. They cover packing a phase and an action into one
 * byte, picking an archetype for a slot from the world seed, mapping health to phase, and scaling
 * combat numbers by tier and phase. Archetype and phase also decide which attacks are enabled and
 * which title, telegraph text, phase callout and colour theme are used. The scaling methods clamp
 * tier to 0..MaxTier and phase to 1..3, so out-of-range input gives edge values instead of
 * failing. Boss drops come from a Random seeded by the caller's seed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Six colours for one archetype, as returned by ThemeOf.
/// </summary>
public readonly record struct BossTheme(
    Color Primary, Color Secondary, Color Glow, Color BarFill, Color BarLow, Color Light);

public static class BossSpecs
{
    /// <summary>
    /// Upper bound for every tier clamp below.
    /// </summary>
    public const int MaxTier = 8;
    /// <summary>
    /// Matches the "+35% DMG" text in TelegraphLabel, so change both together.
    /// </summary>
    public const float WallStunDamageMultiplier = 1.35f;
    public const float StompJumpClearance = 0.72f;

    /// <summary>
    /// Phase is clamped to 0..7 and stored in the top three bits, and the action goes in the low
    /// five bits; action values above 31 lose their high bits. Example: phase 2 with an action
    /// value of 5 gives 2&lt;&lt;5 | 5 = 69.
    /// </summary>
    public static byte PackState(int phase, BossAction action)
        => (byte)((System.Math.Clamp(phase, 0, 7) & 0x07) << 5 | (byte)action & 0x1f);

    public static void UnpackState(byte packed, out int phase, out BossAction action)
    {
        // Reverses PackState: 69 >> 5 = 2 and 69 & 31 = 5.
        phase = packed >> 5 & 0x07;
        byte raw = (byte)(packed & 0x1f);
        // Low bits that are not a defined BossAction come back as None, so a bad byte never yields
        // an undefined enum value.
        action = Enum.IsDefined(typeof(BossAction), (BossAction)raw)
            ? (BossAction)raw
            : BossAction.None;
    }

    /// <summary>
    /// Slots are grouped in fours, with negative slots treated as 0. Each group shuffles the four
    /// archetypes using a state derived from the world seed and the group index, then returns the
    /// entry at the slot's position. As a result, each group of four slots contains every archetype
    /// exactly once.
    /// </summary>
    public static WardenArchetype ArchetypeFor(int worldSeed, int slot)
    {
        int safe = Math.Max(0, slot);
        int cycle = safe / 4;
        int within = safe % 4;
        // Both decks start in the same order; first and later groups differ only in the draw
        // count.
        var deck = cycle == 0
            ? new[] {
                WardenArchetype.Ironclad,
                WardenArchetype.Bilemaw,
                WardenArchetype.Shatterback,
                WardenArchetype.Ashen,
            }
            : new[] {
                WardenArchetype.Ironclad,
                WardenArchetype.Bilemaw,
                WardenArchetype.Shatterback,
                WardenArchetype.Ashen,
            };
        // With 3 draws in the first group, the loop runs only for i = 2 and i = 1, so index 3 is
        // never swapped and slot 3 is always Ashen. Later groups shuffle all four entries.
        int draws = cycle == 0 ? 3 : 4;
        uint state = World.Gen.WorldSeed.Mix((uint)(worldSeed ^ 0x57415244),
            (uint)(cycle * 1009 + 37));
        for (int i = draws - 1; i > 0; i--)
        {
            state = World.Gen.WorldSeed.Mix(state, (uint)(i * 313 + 7));
            // j lies in 0..i inclusive, which keeps this a standard Fisher-Yates step.
            int j = (int)(state % (uint)(i + 1));
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }
        return deck[within];
    }

    /// <summary>
    /// Tier 0 bosses have two phases; every other tier has three.
    /// </summary>
    public static int PhaseCountFor(int tier) => tier >= 1 ? 3 : 2;

    /// <summary>
    /// These thresholds mirror the cut-offs in PhaseForHealth. Each call allocates a new array.
    /// </summary>
    public static ReadOnlySpan<float> PhaseThresholds(int phaseCount)
        => phaseCount > 2 ? new float[] { 0.66f, 0.33f } : new float[] { 0.50f };

    public static int PhaseForHealth(float healthFraction, int phaseCount)
    {
        // Bounds are inclusive. With three phases, h = 0.5 gives phase 2 and h = 0.33 gives phase
        // 3.
        float h = Mathf.Clamp(healthFraction, 0f, 1f);
        if (phaseCount <= 2)
            return h <= 0.5f ? 2 : 1;
        return h <= 0.33f ? 3 : h <= 0.66f ? 2 : 1;
    }

    /// <summary>
    /// Tiers 5..8 grow by 7.5 per tier and are capped at 60, so tier 7 gives 56.5 and tier 8 gives
    /// 60 instead of 64.
    /// </summary>
    public static float ToughnessFor(int tier) => Math.Clamp(tier, 0, MaxTier) switch
    {
        0 => 12f,
        1 => 16f,
        2 => 21f,
        3 => 27f,
        4 => 34f,
        _ => MathF.Min(60f, 34f + (Math.Clamp(tier, 0, MaxTier) - 4) * 7.5f),
    };

    public static float DamageScaleFor(int tier, int phase)
    {
        int t = Math.Clamp(tier, 0, MaxTier);
        int p = Math.Clamp(phase, 1, 3);
        // Tier and phase bonuses multiply. Example: tier 2 in phase 3 gives 1.44 × 1.32 ≈ 1.90.
        return (1f + t * 0.22f) * (1f + (p - 1) * 0.16f);
    }

    public static float SpeedScaleFor(int tier, int phase)
    {
        int t = Math.Clamp(tier, 0, MaxTier);
        int p = Math.Clamp(phase, 1, 3);
        // The tier bonus stops growing at tier 5, so the largest value is 1.25 × 1.24 = 1.55.
        return (1f + MathF.Min(t, 5) * 0.05f) * (1f + (p - 1) * 0.12f);
    }

    public static float CooldownScaleFor(int tier, int phase)
    {
        int t = Math.Clamp(tier, 0, MaxTier);
        int p = Math.Clamp(phase, 1, 3);
        // Floored at 0.5. Tier 8 in phase 3 would be 1 − 0.44 − 0.26 = 0.30, so it returns 0.5.
        return MathF.Max(0.5f, 1f - t * 0.055f - (p - 1) * 0.13f);
    }

    public static float ChargeSpeedFor(int tier, int phase)
    {
        int t = Math.Clamp(tier, 0, MaxTier);
        int p = Math.Clamp(phase, 1, 3);
        // Capped at 16.5. Tier 8 in phase 3 would be 11.2 + 5.2 + 2.7 = 19.1.
        return MathF.Min(16.5f, 11.2f + t * 0.65f + (p - 1) * 1.35f);
    }

    public static float StompRadiusFor(WardenArchetype archetype, int tier, int phase)
    {
        // Shatterback gets a wider base radius. The tier bonus stops at tier 4, while phase keeps
        // adding 0.65 per step.
        float baseR = archetype == WardenArchetype.Shatterback
            ? 6.8f
            : 5.8f;
        int t = Math.Clamp(tier, 0, MaxTier);
        int p = Math.Clamp(phase, 1, 3);
        return baseR + MathF.Min(t, 4) * 0.45f
            + (p - 1) * 0.65f;
    }

    /// <summary>
    /// Floored at 1.8, which is reached from tier 7 (2.7 − 0.98 = 1.72); tier 6 still gives 1.86.
    /// </summary>
    public static float WallStunDurationFor(int tier)
        => MathF.Max(1.8f,
            2.7f - Math.Clamp(tier, 0, MaxTier) * 0.14f);

    /// <summary>
    /// Only a phase above 1 spawns reinforcements. Example: tier 4 entering phase 3 gives 2 + 1 + 1
    /// = 4.
    /// </summary>
    public static int ReinforcementsFor(int tier, int newPhase)
    {
        if (newPhase <= 1) return 0;
        int count = (newPhase >= 3 ? 2 : 1) + (tier >= 2 ? 1 : 0);
        if (tier >= 4 && newPhase >= 3)
            count += 1;
        return Math.Clamp(count, 1, 4);
    }

    public static float AcidPoolDpsFor(int tier) => 9f + Math.Clamp(tier, 0, MaxTier) * 2f;

    /// <summary>
    /// Duration clamps tier to 5, not MaxTier, so it stops growing at 12.5 seconds.
    /// </summary>
    public static float AcidPoolDurationFor(int tier)
        => 8.5f + Math.Clamp(tier, 0, 5) * 0.8f;

    public static bool UsesAcid(WardenArchetype archetype, int phase)
        => archetype == WardenArchetype.Bilemaw
        || (archetype == WardenArchetype.Ashen && phase >= 2);

    /// <summary>
    /// Archetypes outside the four listed fall back to charging from phase 2.
    /// </summary>
    public static bool UsesCharge(WardenArchetype archetype, int phase) => archetype switch
    {
        WardenArchetype.Ironclad => true,
        WardenArchetype.Ashen => true,
        WardenArchetype.Shatterback => phase >= 2,
        WardenArchetype.Bilemaw => phase >= 3,
        _ => phase >= 2,
    };

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each archetype keeps its own phase condition.
    /// </summary>
    public static bool UsesLeapSmash(WardenArchetype archetype, int phase)
        => archetype == WardenArchetype.Shatterback && phase >= 2
        || (archetype == WardenArchetype.Ashen && phase >= 3);

    public static string TitleOf(WardenArchetype archetype) => archetype switch
    {
        WardenArchetype.Ironclad => "IRONCLAD WARDEN",
        WardenArchetype.Bilemaw => "BILEMAW WARDEN",
        WardenArchetype.Shatterback => "SHATTERBACK WARDEN",
        WardenArchetype.Ashen => "ASHEN WARDEN",
        _ => "WARDEN",
    };

    /// <summary>
    /// Actions without a telegraph give an empty label.
    /// </summary>
    public static string TelegraphLabel(BossAction action) => action switch
    {
        BossAction.PhaseRoar => "ENRAGED",
        BossAction.StompWindup => "SEISMIC STOMP",
        BossAction.SmashWindup => "HEAVY SMASH",
        BossAction.ChargeWindup => "LOCKING CHARGE",
        BossAction.Charging => "CHARGING!",
        BossAction.WallStun => "STUNNED! (+35% DMG)",
        BossAction.AcidWindup or BossAction.AcidSpit => "ACID BILE",
        BossAction.LeapSmash => "LEAP SMASH",
        _ => string.Empty,
    };

    /// <summary>
    /// Any phase other than 2 gets the final-phase line, including phases below 2.
    /// </summary>
    public static string PhaseCallout(WardenArchetype archetype, int phase) => archetype switch
    {
        WardenArchetype.Ironclad when phase == 2 =>
            "The Ironclad Warden roars — its plating glows white-hot as it lowers its shoulder to charge!",
        WardenArchetype.Ironclad => "The Ironclad Warden enters a relentless rampage — the deck shudders under its heels!",
        WardenArchetype.Bilemaw when phase == 2 =>
            "The Bilemaw Warden convulses — pressurized caustic bile surges from its maw!",
        WardenArchetype.Bilemaw => "The Bilemaw Warden ruptures in frenzy — toxic acid floods the chamber!",
        WardenArchetype.Shatterback when phase == 2 =>
            "The Shatterback Warden hums with overcharged resonance — twin shockwaves crack the floor!",
        WardenArchetype.Shatterback => "The Shatterback Warden reaches cataclysmic resonance — the whole vault trembles!",
        WardenArchetype.Ashen when phase == 2 =>
            "The Ashen Warden splits open with molten bile and fury!",
        WardenArchetype.Ashen => "The Ashen Warden burns at full overdrive — nowhere in the vault is safe!",
        _ when phase == 2 => "The Warden roars and shifts its stance — its fury deepens!",
        _ => "The Warden unleashes its final desperation!",
    };

    /// <summary>
    /// Ironclad and any unlisted archetype share the default theme.
    /// </summary>
    public static BossTheme ThemeOf(WardenArchetype archetype) => archetype switch
    {
        WardenArchetype.Bilemaw => new BossTheme(
            new Color(0.28f, 0.95f, 0.30f, 1f), new Color(0.75f, 0.95f, 0.18f, 1f),
            new Color(0.25f, 1.0f, 0.22f, 1f), new Color(0.32f, 0.86f, 0.26f, 1f),
            new Color(0.68f, 0.88f, 0.14f, 1f), new Color(0.34f, 1.0f, 0.30f, 1f)),
        WardenArchetype.Shatterback => new BossTheme(
            new Color(0.22f, 0.82f, 1.0f, 1f), new Color(0.68f, 0.38f, 1.0f, 1f),
            new Color(0.28f, 0.72f, 1.0f, 1f), new Color(0.24f, 0.78f, 0.96f, 1f),
            new Color(0.62f, 0.32f, 0.96f, 1f), new Color(0.36f, 0.80f, 1.0f, 1f)),
        WardenArchetype.Ashen => new BossTheme(
            new Color(1.0f, 0.26f, 0.10f, 1f), new Color(1.0f, 0.72f, 0.20f, 1f),
            new Color(1.0f, 0.22f, 0.06f, 1f), new Color(0.96f, 0.36f, 0.14f, 1f),
            new Color(0.78f, 0.08f, 0.08f, 1f), new Color(1.0f, 0.30f, 0.10f, 1f)),
        _ => new BossTheme(
            new Color(1.0f, 0.52f, 0.14f, 1f), new Color(0.18f, 0.84f, 0.96f, 1f),
            new Color(1.0f, 0.36f, 0.08f, 1f), new Color(0.95f, 0.62f, 0.20f, 1f),
            new Color(0.78f, 0.16f, 0.14f, 1f), new Color(1.0f, 0.42f, 0.14f, 1f)),
    };

    public static List<(string Item, int Count)> BossDropsFor(int tier, int seed)
    {
        int t = Math.Clamp(tier, 0, MaxTier);
        // The multiplier is positive, so a positive seed picks the first mask, and zero or a
        // negative seed picks the second.
        var rng = new Random(seed * 2654435761L is > 0 ? seed ^ 0x0B055 : seed ^ 0x055B0);
        // The order of rng.Next calls is part of the result: reordering or inserting draws changes
        // every later count. Next(0, 3) yields 0..2.
        var drops = new List<(string Item, int Count)>
        {
            ("resonance_cell", 1 + (t >= 3
                ? 1 : 0)),
            ("iron_ingot", 2 + t + rng.Next(0, 3)),
            ("bandage", 2 + rng.Next(0, 2)),
        };
        // Item tiers add up cumulatively: tier 0 drops three entries, tier 1 five, tier 2 seven
        // and tier 3 and above nine.
        if (t >= 1)
        {
            drops.Add(("obsidian", 1 + t + rng.Next(0, 2)));
            drops.Add(("hunting_ammo", 6 + t * 3));
        }
        if (t >= 2)
        {
            drops.Add(("radio_part", 1 + rng.Next(0, 2)));
            drops.Add(("painkillers", 1 + rng.Next(0, 2)));
        }
        if (t >= 3)
        {
            // Engine parts rise to 2 from tier 5.
            drops.Add(("engine_part", 1 + (t >= 5
                ? 1 : 0)));
            drops.Add(("shotgun_ammo", 6 + t * 2));
        }
        return drops;
    }
}
