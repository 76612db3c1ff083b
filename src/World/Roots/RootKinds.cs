/*
 * Declares blockages, contract outcomes, dungeon room kinds, root endings, root requests and surge
 * states.
 */
namespace Zalteno.Core.World.Roots;

/// <summary>
/// None sits at 6, so an unassigned Blockage holds Collapsed rather than None.
/// </summary>
public enum Blockage
{
    Collapsed = 0,
    Dark      = 1,
    Flooded   = 2,
    Infested  = 3,
    Severed   = 4,
    Passage   = 5,
    None      = 6,
}

public enum ContractOutcome
{
    Running   = 0,
    Succeeded = 1,
    Lapsed    = 2,
    Abandoned = 3,
}

public enum DungeonRoomKind
{
    Entrance = 0,
    Chamber  = 1,
    Boss     = 2,
    Alcove   = 3,
}

public enum RootEnding
{
    None  = 0,
    Wake  = 1,
    Hold  = 2,
    Sever = 3,
}

public enum RootRequest
{
    Attune   = 0,
    Restore  = 1,
    Walk     = 2,
    Root     = 3,
    Ending   = 4,
    Descend  = 5,
    Contract = 6,
}

/// <summary>
/// Idle at 0 is the default, and Survived is 3.
/// </summary>
public enum SurgeState
{
    Idle     = 0,
    Pending  = 1,
    Active   = 2,
    Survived = 3,
}
