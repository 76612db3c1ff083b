using Godot;

namespace Zalteno.Core.Stats.Skills;

/// <summary>A skill's level and its XP toward the next one. Immutable record because
/// creatures carry a skill table and it must be cheap to copy.</summary>
public readonly record struct SkillProgress(int Level, float Xp)
{
    /// <summary>Progress through the current level, 0..1 (1 at the skill's cap).</summary>
    public float Fraction(int maxLevel) =>
        Level >= maxLevel ? 1f : Mathf.Clamp(Xp / SkillDatabase.XpToNext(Level), 0f, 1f);

    /// <summary>Continuous level for formulae (level + fraction toward the next).</summary>
    public float Continuous(int maxLevel) => Level + (Level < maxLevel ? Fraction(maxLevel) : 0f);
}
