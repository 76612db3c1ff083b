using System;

namespace Zalteno.Core.World.Realms;

/// <summary>
/// The ordinary surface. There is deliberately no bounds check: the overworld
/// is everything that is not somewhere else, and asking "is this the
/// overworld" has a trivially true answer wherever nothing else claimed the
/// spot first.
/// </summary>
public sealed class OverworldRealm : IRealm
{
    /// <summary>
    /// Dungeon instances start at 1 and DungeonRealm gives -1 outside its chambers, so 0 always
    /// means the surface.
    /// </summary>
    public const int InstanceId = 0;

    private readonly Func<float, float, float> _height;

    /// <summary>
    /// The height function is called on every HeightAt and nothing is cached.
    /// </summary>
    public OverworldRealm(Func<float, float, float> height) => _height = height;

    public string Name => "The surface";

    public bool Contains(float x, float z) => true;
    public float HeightAt(float x, float z) => _height(x, z);
    public bool NeedsTerrain => true;

    public int InstanceAt(float x, float z) => InstanceId;
}
