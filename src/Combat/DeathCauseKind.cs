namespace Zalteno.Core.Combat;


/// <summary>What the endscreen explains. A creature that kills you with a spear is not "a spear"; it is the creature.</summary>
public enum DeathCauseKind
{
    /// <summary>Nothing recorded. Old saves and unknown ends.</summary>
    Unknown,
    /// <summary>Mauled, by a named creature.</summary>
    Creature,
    /// <summary>
    /// Values follow declaration order; adding members at the end keeps the values of those before.
    /// </summary>
    FallingTree,
    Drowning,
    /// <summary>Bled out from injuries.</summary>
    BloodLoss,
    Starvation,
    Dehydration,
    /// <summary>Burned alive, by open flame.</summary>
    Fire,
    /// <summary>Cooked by direct heat that was not flame: scalding, caustic.</summary>
    Burn,
    /// <summary>
    /// Heat kept apart from Fire and Burn, which name their source.
    /// </summary>
    ExtremeHeat,
    Hypothermia,
    /// <summary>By your own hand or neglect, named as itself rather than as "dehydration".</summary>
    Suicide,
    Explosion,
    Vehicle,
}
