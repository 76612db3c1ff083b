namespace Zalteno.Core.World.Foliage;


/// <summary>
/// What a patch of grass is made of.
/// </summary>
public enum GrassKind
{
    /// <summary>Short sod and fescue: the even lawn.</summary>
    Fine,
    /// <summary>Broadleaf: dock, burdock, borage, nettle.</summary>
    Broad,
    /// <summary>Airy stalks: couch, bent, a meadow at seed head.</summary>
    Wispy,
    /// <summary>Sword-leaved stands: iris, galingale, cattail shoots.</summary>
    Reed,
    /// <summary>Tufted bunchgrass.</summary>
    Tussock,
}
