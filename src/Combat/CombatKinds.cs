/*
 * Declares death causes, hit zones and hit kinds. Unknown at 0 is the cause that a never-assigned
 * field holds.
 */
namespace Zalteno.Core.Combat;

public enum DeathCauseKind
{
    Unknown     = 0,
    Creature    = 1,
    FallingTree = 2,
    Drowning    = 3,
    BloodLoss   = 4,
    Starvation  = 5,
    Dehydration = 6,
    Fire        = 7,
    Burn        = 8,
    ExtremeHeat = 9,
    Hypothermia = 10,
    Suicide     = 11,
    Explosion   = 12,
    Vehicle     = 13,
    Player      = 14,
    Fall        = 15,
}

/// <summary>
/// Backed by a byte, so only values 0–255 fit; the three zones use 0–2.
/// </summary>
public enum HitZone : byte
{
    Body = 0,
    Head = 1,
    Limb = 2,
}

public enum PlayerHitKind
{
    Melee = 0,
    Round = 1,
}
