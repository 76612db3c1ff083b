namespace Zalteno.Core.World.Life;

/// <summary>Where a round struck an animal's body. Damage scales per zone in
/// AnimalStats.</summary>
public enum HitZone : byte
{
    /// <summary>
    /// Body is 0, so a zeroed zone byte reads as a body hit.
    /// </summary>
    Body,
    Head,
    Limb,
}
