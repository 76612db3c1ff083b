namespace Zalteno.Core.World.Life;

/// <summary>How an animal reacts to a person (AnimalDef). Passive animals never flee
/// or stalk; Skittish animals bolt early; Defensive ones hold ground and fight when
/// pressed; Aggressive ones hunt.</summary>
public enum Temperament
{
    /// <summary>
    /// Members run from mildest to most hostile, and Passive, at 0, is the default.
    /// </summary>
    Passive,
    Skittish,
    Defensive,
    Aggressive,
}
