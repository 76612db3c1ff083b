namespace Zalteno.Core.World.Roots;

/// <summary>
/// An obstruction between a passage's mouth room and the next island. Known as soon
/// as the passage steps down; each asks its own question of the walk.
/// </summary>
public enum Blockage
{
    /// <summary>A crack of light up there somewhere</summary>
    Collapsed,
    /// <summary>Lamp cells to carry down there</summary>
    Dark,
    /// <summary>Wade, and mind your notebooks</summary>
    Flooded,
    /// <summary>Scuttlers in the crawlspace, keycards on their legs</summary>
    Infested,
    /// <summary>A filament that isn't ours, to be cut loose</summary>
    Severed,
}
