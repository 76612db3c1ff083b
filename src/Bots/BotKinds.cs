/*
 * Declares the value sets that bot code picks from: goals, free-will actions, crafting steps,
 * gather and resource kinds, pace, stance, psych state, hunt targets, drop-off and drive modes,
 * pickup stages, sim tiers, and helicopter and jet phases. Every member has an explicit number, so
 * each name keeps its integer whatever order the members are listed in. A field of any of these
 * types that is never assigned holds its 0 member, such as BotGoalKind.Idle or
 * BotStance.Aggressive.
 */
namespace Zalteno.Core.Bots;

/// <summary>
/// None at 0 means no bubble, and the other seventeen members take 1 through 17.
/// </summary>
public enum BotBubbleKind
{
    None     = 0,
    Danger   = 1,
    Attack   = 2,
    Defense  = 3,
    Follow   = 4,
    Yes      = 5,
    No       = 6,
    Thirsty  = 7,
    Hungry   = 8,
    Hurt     = 9,
    Bleeding = 10,
    Cold     = 11,
    Fear     = 12,
    Build    = 13,
    Wood     = 14,
    Stone    = 15,
    Forage   = 16,
    Hunt     = 17,
}

public enum BotBuildMode
{
    Gather   = 0,
    Supplied = 1,
}

public enum BotCraftStepKind
{
    None         = 0,
    Gather       = 1,
    Hunt         = 2,
    Fetch        = 3,
    Craft        = 4,
    PlaceStation = 5,
}

public enum BotDriveMode
{
    Waypoint = 0,
    LiveGps  = 1,
    LivePing = 2,
}

public enum BotDropoffMode
{
    Auto   = 0,
    Chest  = 1,
    Camp   = 2,
    Player = 3,
}

public enum BotFreeWillAction
{
    None            = 0,
    GatherFood      = 1,
    GatherWood      = 2,
    GatherStone     = 3,
    DropoffHaul     = 4,
    HuntAnimals     = 5,
    HuntZombies     = 6,
    DefendCamp      = 7,
    HuntEnemyTeam   = 8,
    BuildCamp       = 9,
    BuildShelter    = 10,
    ExploreLandmark = 11,
    HealTeammate    = 12,
    TendWounds      = 13,
    CraftGear       = 14,
}

public enum BotGatherNodeKind
{
    None        = 0,
    Tree        = 1,
    FallenTrunk = 2,
    Stone       = 3,
    Deposit     = 4,
    Bush        = 5,
    Forage      = 6,
    DigGround   = 7,
}

public enum BotGoalKind
{
    Idle    = 0,
    Goto    = 1,
    Follow  = 2,
    Guard   = 3,
    Route   = 4,
    Hunt    = 5,
    Gather  = 6,
    Dropoff = 7,
    Craft   = 8,
    Board   = 9,
    Drive   = 10,
    Pickup  = 11,
    Build   = 12,
    Heal    = 13,
    Land    = 14,
    Fetch   = 15,
}

/// <summary>
/// Phases are numbered 0–6 in declaration order, but the type itself puts no limit on which phase
/// may follow which.
/// </summary>
public enum BotHeliPhase
{
    IdleOnGround = 0,
    SpoolUp      = 1,
    Takeoff      = 2,
    Cruise       = 3,
    Approach     = 4,
    HoverOverLz  = 5,
    Touchdown    = 6,
}

public enum BotHuntKind
{
    Animals = 0,
    Zombies = 1,
    Team    = 2,
    Player  = 3,
}

/// <summary>
/// Parked at 0 is the phase that a default-initialised value starts in.
/// </summary>
public enum BotJetPhase
{
    Parked          = 0,
    TakeoffRoll     = 1,
    Climb           = 2,
    Patrol          = 3,
    Approach        = 4,
    FlareAndRollout = 5,
}

public enum BotPace
{
    Idle   = 0,
    Walk   = 1,
    Jog    = 2,
    Sprint = 3,
    Swim   = 4,
}

public enum BotPickupStage
{
    AcquireVehicle   = 0,
    DriveToPassenger = 1,
    WaitForBoarding  = 2,
}

public enum BotPsychState
{
    Composed       = 0,
    Shaken         = 1,
    FrozenShiver   = 2,
    Panicked       = 3,
    AdrenalineSnap = 4,
}

/// <summary>
/// Any at 0 is the default, and Wood through Sticks take 1–8.
/// </summary>
public enum BotResourceKind
{
    Any       = 0,
    Wood      = 1,
    Stone     = 2,
    Ore       = 3,
    Deposit   = 4,
    Berries   = 5,
    Mushrooms = 6,
    Herbs     = 7,
    Sticks    = 8,
}

/// <summary>
/// There are only two tiers, and Active at 0 is the default.
/// </summary>
public enum BotSimTier
{
    Active = 0,
    Coarse = 1,
}

public enum BotStance
{
    Aggressive = 0,
    Defensive  = 1,
    Passive    = 2,
}
