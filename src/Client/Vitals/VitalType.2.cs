namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// The five core vitals every survivor carries — Health, Stamina, Sanity, Hunger, Thirst.
/// </summary>
public enum VitalType
{
    /// <summary>
    /// These share names with VitalStat, but VitalStat's leading None puts each of them one number
    /// higher there.
    /// </summary>
    Health,
    Stamina,
    Sanity,
    Hunger,
    Thirst,
}
