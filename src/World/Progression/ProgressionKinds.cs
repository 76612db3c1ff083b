/*
 * Declares note categories, objective categories and objective states.
 */
namespace Zalteno.Core.World.Progression;

public enum NoteCategory
{
    Protocol  = 0,
    Survival  = 1,
    FieldNote = 2,
    Anomaly   = 3,
}

public enum ObjectiveCategory
{
    Survival    = 0,
    Gathering   = 1,
    Crafting    = 2,
    Defense     = 3,
    Exploration = 4,
    Engineering = 5,
}

/// <summary>
/// Locked at 0 is the state that an unassigned objective field holds, and Completed is 2.
/// </summary>
public enum ObjectiveState
{
    Locked     = 0,
    InProgress = 1,
    Completed  = 2,
}
