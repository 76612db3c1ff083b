/*
 * Maps a free-text effect label to a vital stat, ignoring case and surrounding spaces, with None
 * for any unrecognised label.
 */
namespace Zalteno.Core.Items;

public sealed record ItemEffect(string Label, float Amount)
{
	/// <summary>
	/// Computed once at construction from Label; for example, " HP " becomes Health.
	/// </summary>
	public VitalStat Stat { get; } = Label.Trim().ToLowerInvariant() switch
	{
		"health" or "hp" => VitalStat.Health,
		"energy" or "stamina" => VitalStat.Stamina,
		"sanity" => VitalStat.Sanity,
		"hunger" or "food" => VitalStat.Hunger,
		"thirst" or "water" => VitalStat.Thirst,
		"bleed" or "bleeding" => VitalStat.Bleeding,
		"pain" => VitalStat.Pain,
		_ => VitalStat.None,
	};
}
