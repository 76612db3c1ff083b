namespace Zalteno.Core.Items;

/// <summary>The vitals and conditions an item can affect.</summary>
public enum VitalStat
{
    /// <summary>
    /// None is 0, so each vital here sits one number above its VitalType member.
    /// </summary>
    None,
    Health,
    Stamina,
    Sanity,
    Hunger,
    Thirst,
    Bleeding,
    Pain,
}
