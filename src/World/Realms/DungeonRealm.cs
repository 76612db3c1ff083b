using Zalteno.Core.World.Roots;

namespace Zalteno.Core.World.Realms;

/// <summary>
/// The inside of a node: comparatively small and fully deterministic. Its
/// identity is a function of the host's seed and district, so every side
/// arrives at the same chamber for the same position.
/// </summary>
public sealed class DungeonRealm : IRealm
{
    public DungeonRealm(float districtX, int seed)
    {
        DistrictX = districtX;
        Seed = seed;
    }

    public float DistrictX { get; }
    public int Seed { get; }

    public string Name => "The Taproot";

    public bool Contains(float x, float z)
        => TaprootChamber.TryAt(DistrictX, Seed, x, z, out _, out _);

    public float HeightAt(float x, float z)
        => TaprootChamber.GroundAt(DistrictX, Seed, x, z) ?? 60f;

    public bool NeedsTerrain => false;

    public int InstanceAt(float x, float z)
    {
        // Outside every chamber this gives -1, distinct from the overworld's 0. Inside, r = 2 and
        // c = 1 give 1 + 24 + 2 = 27.
        if (!TaprootChamber.TryAt(DistrictX, Seed, x, z, out int r, out int c))
            return -1;

        // Non-zero, so both sides can tell "inside a dungeon" from "in the
        // world" at a glance even before they compare which dungeon it is.
        return 1 + c * 24 + r;
    }

    public DungeonLayout? LayoutAt(float x, float z)
    {
        if (!TaprootChamber.TryAt(DistrictX, Seed, x, z, out int r, out int c))
            return null;

        return DungeonLayout.For(Seed, r, c);
    }
}
