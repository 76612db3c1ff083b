namespace Zalteno.Core.World.Life;

/// <summary>
/// One movement style and how common it is in a herd. An animal data file may list
/// several with shares of at most one in total, so a herd can hold slow, fast and restless
/// individuals without spelling out how many of each. <see cref="Walk"/> and <see cref="Run"/>
/// scale the animal's own paces; 1.0 leaves them untouched.
/// </summary>
public readonly record struct SpeedType(string Name, float Share, float Walk, float Run);
