namespace Zalteno.Core.World.Life;

/// <summary>Which sense found the target. Wire format, so new senses append.</summary>
public enum Sense : byte
{
    /// <summary>
    /// None is 0, so a zeroed byte means no sense found the target.
    /// </summary>
    None,
    Sight,
    Hearing,
    Smell,
    Touch,
    Alarm,
}

/// <summary>What kind of sound an animal hears.</summary>
public enum SoundKind : byte
{
    Combat,
    Pain,
    Death,
    Call,
}
