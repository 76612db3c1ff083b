using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// One use effect: a condition label and the amount it changes by.
/// </summary>
public sealed record ItemEffect(string Label, float Amount)
{
    /// <summary>Which condition the label refers to.</summary>
    public VitalStat Stat { get; } = Label.Trim().ToLowerInvariant() switch
    {
        "health" or "hp" => VitalStat.Health,
        "energy" or "stamina" => VitalStat.Stamina,
        "sanity" => VitalStat.Sanity,
        "hunger" or "food" => VitalStat.Hunger,
        "thirst" or "water" => VitalStat.Thirst,
        "bleed" or "bleeding" => VitalStat.Bleeding,
        "pain" => VitalStat.Pain,
        _ => VitalStat.None
    };
}
