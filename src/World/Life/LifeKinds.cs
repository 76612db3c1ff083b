/*
 * Declares animal states, temperaments, boss actions, boss effect kinds and warden archetypes; the
 * three byte-backed types keep their values within 0–255.
 */
namespace Zalteno.Core.World.Life;

/// <summary>
/// Dead comes last at 8, and Idle at 0 is the default state.
/// </summary>
public enum AnimalState
{
    Idle        = 0,
    Graze       = 1,
    Wander      = 2,
    Alert       = 3,
    Flee        = 4,
    Stalk       = 5,
    Attack      = 6,
    Investigate = 7,
    Dead        = 8,
}

public enum BossAction : byte
{
    None         = 0,
    PhaseRoar    = 1,
    StompWindup  = 2,
    SmashWindup  = 3,
    ChargeWindup = 4,
    Charging     = 5,
    WallStun     = 6,
    AcidWindup   = 7,
    AcidSpit     = 8,
    LeapSmash    = 9,
    Recover      = 10,
}

/// <summary>
/// Values 1–9 line up with BossAction's 1–9; for example, StompWindup and StompImpact are both 2.
/// </summary>
public enum BossFxKind : byte
{
    PhaseShift   = 1,
    StompImpact  = 2,
    SmashImpact  = 3,
    ChargeLaunch = 4,
    ChargeHit    = 5,
    WallCrash    = 6,
    AcidSpray    = 7,
    AcidLob      = 8,
    LeapTakeoff  = 9,
}

public enum Temperament
{
    Passive    = 0,
    Skittish   = 1,
    Defensive  = 2,
    Aggressive = 3,
}

public enum WardenArchetype : byte
{
    None        = 0,
    Ironclad    = 1,
    Bilemaw     = 2,
    Shatterback = 3,
    Ashen       = 4,
}
