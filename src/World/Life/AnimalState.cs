namespace Zalteno.Core.World.Life;

/// <summary>The brain's mode (AnimalBrain). Order and values are wire format: they travel
/// in the AnimalSnapshot state byte, so new states append, never insert.</summary>
public enum AnimalState
{
    /// <summary>
    /// Idle is 0, so a zeroed state byte decodes as Idle.
    /// </summary>
    Idle,
    Graze,
    Wander,
    Alert,
    Flee,
    Stalk,
    Attack,
    Investigate,
    Dead,
}
