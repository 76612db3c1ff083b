using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life.Crowd;

    
/// <summary>
/// The looks a species' crowd is drawn in. A species draws as many looks as its `CrowdLooks` says, and each animal is hashed onto one of them.
///
/// A look is a marker id on a cell of its own, not an id the world hands out.
/// </summary>
public static class CrowdLooks
{
    /// <summary>
    /// Changing this seed reshuffles which look every animal is drawn in.
    /// </summary>
    const int LookSeed = 0x0C20;

    // The cell every look id sits on.
    const int LookCell = -2048;

    /// <summary>
    /// A species without looks keeps each animal's own id.
    /// </summary>
    public static AnimalId LookOf(AnimalSpecies species, AnimalId id) =>
        species.CrowdLooks > 0 ? Look(IndexOf(species, id)) : id;

    /// <summary>
    /// The look `id` is drawn in — the same number for every spawn of one animal, and one of the species' `CrowdLooks` of them.
    /// </summary>
    public static int IndexOf(AnimalSpecies species, AnimalId id) =>
        species.CrowdLooks > 0
            ? WorldSeed.ToRange(WorldSeed.Hash(LookSeed, id.CellX, id.CellZ, id.Index),
                species.CrowdLooks)
            : 0;

    public static AnimalId Look(int index) => AnimalId.Make(LookCell, LookCell, index);

    public static bool IsLook(AnimalId id) => id.CellX == LookCell && id.CellZ == LookCell;
}
