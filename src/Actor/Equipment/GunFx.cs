using Godot;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Actor.Equipment
{
/// <summary>
/// Gunfire effects: the muzzle flash, sparks and smoke at the weapon, and the burst where a shot lands,
/// shaded by the surface it struck.
/// </summary>
public static partial class GunFx
{
    /// <summary>
    /// What a shot struck - picks the impact effect.
    /// </summary>
    public enum Impact
    {
        /// <summary>
        /// None draws nothing. Foliage gets only a bush rustle, with no puff or debris.
        /// </summary>
        None, Ground, Flesh, Wood, Metal, Stone, Snow, Water, Foliage
    }
}
}
