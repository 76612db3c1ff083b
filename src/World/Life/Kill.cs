namespace Zalteno.Core.World.Life;

/// <summary>
/// One recorded kill.
///
/// <paramref name="Day"/> is fractional.
/// </summary>
public readonly record struct Kill(string Species, double Day, float Stretch = 1f);
