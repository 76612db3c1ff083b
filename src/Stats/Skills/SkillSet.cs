using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;

namespace Zalteno.Core.Stats.Skills;

/// <summary>
/// Creature/character skill table: id → level + XP. Levelling keeps the rest of the XP.
/// Effects scale with the skill's own share of the cap; <see cref="MainLevel"/> is the
/// character's headline — the mean of the five highest levels. Serializable both as wire
/// Variants (network/savegame payloads) and as a plain file dictionary. Not an autoload —
/// every creature and character owns one.
/// </summary>
public sealed class SkillSet
{
    /// <summary>How many of the highest levels <see cref="MainLevel"/> averages.</summary>
    public const int MainLevelOf = 5;

    /// <summary>
    /// Ordinal comparison, so ids differing only in case are different skills.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, SkillProgress> _skills =
        new(System.StringComparer.Ordinal);

    public IReadOnlyDictionary<string, SkillProgress> Entries => _skills;

    /// <summary>Level + XP table entry. Unknown skill → zeros.</summary>
    public SkillProgress Get(string id) =>
        _skills.TryGetValue(id, out var progress) ? progress : default;

    public int Level(string id) => Get(id).Level;

    /// <summary>Level ÷ DEFINITION-WIDE cap, 0..1.</summary>
    public float Share(string id) =>
        Mathf.Clamp((float) Level(id) / SkillDatabase.MaxLevel, 0f, 1f);

    /// <summary>
    /// A definition effects value scaled by the skill's share; 0 for unknown
    /// skill/effect.
    /// </summary>
    public float Effect(string id, string effect) =>
        SkillDatabase.Get(id) is { } definition && definition.Effects.TryGetValue(effect, out float value)
            ? value * Share(id)
            : 0f;

    /// <summary>
    /// Absolute write. Level clamps 0..<see cref="SkillDatabase.MaxLevel"/>; at the
    /// cap or for a non-finite value XP is dropped; otherwise xp clamps
    /// 0..XpToNext(level). Level 0 + XP 0 removes the entry.
    /// </summary>
    public void Set(string id, int level, float xp)
    {
        int cap = SkillDatabase.MaxLevel;
        level = Mathf.Clamp(level, 0, cap);

        // A non-finite XP is stored as 0 rather than clamped, so NaN never enters the table.
        xp = level >= cap || !float.IsFinite(xp)
            ? 0f
            : Mathf.Clamp(xp, 0f, SkillDatabase.XpToNext(level));

        // Untrained skills are never stored; Entries and both serialized forms omit them.
        if (level == 0 && xp <= 0f)
        {
            _skills.Remove(id);
        }
        else
        {
            _skills[id] = new SkillProgress(level, xp);
        }
    }

    /// <summary>
    /// XP gain carrying past level-ups at the old level's threshold (keeping the
    /// rest); quietly no-ops for skills not in the database/invalid amounts.
    /// Returns the levels gained.
    /// </summary>
    public int Award(string id, float units)
    {
        // Zero, negative and non-finite gains return 0, so Award never lowers XP.
        if (!SkillDatabase.Has(id) || !float.IsFinite(units) || units <= 0f)
        {
            return 0;
        }

        int cap = SkillDatabase.MaxLevel;
        var progress = Get(id);
        if (progress.Level >= cap)
        {
            return 0;
        }

        int level = progress.Level;
        float xp = progress.Xp + units;
        int gained = 0;
        // Carries XP over each threshold in turn. With thresholds of 100 and then 120, gaining 250
        // XP from zero gives two levels with 30 XP left.
        while (level < cap && xp >= SkillDatabase.XpToNext(level))
        {
            xp -= SkillDatabase.XpToNext(level);
            level += 1;
            gained += 1;
        }

        // Set clamps the leftover XP and drops it at the cap.
        Set(id, level, xp);
        return gained;
    }

    /// <summary>
    /// Percentage XP death penalty (0.2 = lose 20 % of each skill's continuous
    /// level); each skill keeps level+XP minus the share.
    /// </summary>
    public void ApplyDeathLoss(float share)
    {
        share = Mathf.Clamp(share, 0f, 1f);
        if (share <= 0f)
        {
            return;
        }

        int cap = SkillDatabase.MaxLevel;
        // Copy the keys first, because Set below can remove or overwrite entries, which would
        // break a live enumeration of the dictionary.
        foreach (string id in new List<string>(_skills.Keys))
        {
            // Shrinks the continuous level. For example, level 10 halfway to 11 is 10.5, and a
            // share of 0.2 gives 8.4: level 8 with 0.4 of XpToNext(8).
            float continuous = _skills[id].Continuous(cap) * (1f - share);
            int level = Mathf.FloorToInt(continuous);
            // A skill that falls below level 1 with no XP is removed by Set.
            Set(id, level, (continuous - level) * SkillDatabase.XpToNext(level));
        }
    }

    /// <summary>
    /// The character's headline skill: the mean of the <see cref="MainLevelOf"/>
    /// highest levels (untrained slots count 0).
    /// </summary>
    public int MainLevel()
    {
        var levels = new List<int>(_skills.Count);
        foreach (var progress in _skills.Values)
        {
            levels.Add(progress.Level);
        }

        levels.Sort((a, b) => b.CompareTo(a));

        int sum = 0;
        for (int i = 0; i < Math.Min(MainLevelOf, levels.Count); i++)
        {
            sum += levels[i];
        }

        // Always divides by MainLevelOf, so a character with fewer than five trained skills is
        // pulled down. Levels 10 and 8 give 18 / 5 = 3, and integer division truncates.
        return sum / MainLevelOf;
    }

    public void Clear() => _skills.Clear();

    public void CopyFrom(SkillSet other)
    {
        _skills.Clear();
        foreach (var (id, progress) in other._skills)
        {
            _skills[id] = progress;
        }
    }

    /// <summary>
    /// Serialize for multiplayer wire payloads: Dictionary id → Vector2(level,
    /// xp). Lossless Variant — NEVER JSON, which round-trips numbers through
    /// float text.
    /// </summary>
    public Dictionary ToDictionary()
    {
        var wire = new Dictionary();
        foreach (var (id, progress) in _skills)
        {
            wire[id] = new Vector2(progress.Level, progress.Xp);
        }

        return wire;
    }

    /// <summary>Encode a progress as a wire Vector2(level, xp).</summary>
    public static Variant Wire(SkillProgress p) => new Vector2(p.Level, p.Xp);

    /// <summary>
    /// Apply entries in either the wire form Vector2(x = Level, y = XP) or the
    /// file form [level, xp]. Unknown ids, non-finite values, malformed arrays
    /// and other Variant types are SKIPPED, never crash.
    /// </summary>
    public void Read(Dictionary d, bool full)
    {
        if (full)
        {
            // Without full, incoming entries overwrite matching ids and all other entries are
            // kept.
            _skills.Clear();
        }

        foreach (var (idVariant, v) in d)
        {
            string id = idVariant.AsString();
            // Ids not in the database are dropped even when replacing.
            if (!SkillDatabase.Has(id))
            {
                continue;
            }

            if (v.VariantType == Variant.Type.Vector2)
            {
                var level = v.AsVector2();
                if (float.IsFinite((float) level.X) && float.IsFinite((float) level.Y))
                {
                    // The level travels as a float in the Vector2, so it is floored back to an
                    // int.
                    Set(id, Mathf.FloorToInt(level.X), (float) level.Y);
                }

                continue;
            }

            // File shape: [level(int), xp(float)].
            if (v.VariantType == Variant.Type.Array)
            {
                var arr = v.AsGodotArray();
                // Only arrays of exactly two elements are read; anything else is skipped.
                if (arr is { Count: 2 })
                {
                    float lvl = arr[0].AsSingle();
                    float xp = arr[1].AsSingle();
                    if (float.IsFinite(lvl) && float.IsFinite(xp))
                    {
                        Set(id, Mathf.FloorToInt(lvl), xp);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plain-Godot encoding for JSON savegame files: level stays an int, xp is
    /// rounded to 3 dp. The network sends the full-precision
    /// <see cref="ToDictionary"/> form instead.
    /// </summary>
    public Dictionary ToFileDictionary()
    {
        var d = new Dictionary();
        foreach (var (id, progress) in _skills)
        {
            // XP is rounded to 3 decimal places here, so a file round trip can shift XP slightly.
            d[id] = new Godot.Collections.Array { progress.Level, System.Math.Round(progress.Xp, 3) };
        }

        return d;
    }
}
