namespace Zalteno.Core.World.Foliage;

// Identity of a tree keyed on the whole-cell coordinates it belongs to.
// Packed folds both coordinates into one long (Cx in the high half, Cz in
// the low half), and FromPacked restores them.
public readonly record struct TreeId(int Cx, int Cz)
{
    /// <summary>
    /// The uint cast keeps a negative Cz from sign-extending over Cx's high half.
    /// </summary>
    public long Packed => ((long)Cx << 32) | (uint)Cz;

    /// <summary>
    /// The arithmetic shift restores a negative Cx, and (int)(uint) takes back the low 32 bits
    /// unchanged.
    /// </summary>
    public static TreeId FromPacked(long packed)
        => new((int)(packed >> 32), (int)(uint)packed);

    public override string ToString() => $"tree({Cx},{Cz})";
}
