namespace Zalteno.Core.World;

/// One verdict on footing: how fast a body moves and how fast it spends.
/// Speed multiplies travel; Stamina multiplies stamina spending.
public readonly record struct FootPace(float Speed, float Stamina)
{
    /// Dry ground, bare body — the default answer.
    public static readonly FootPace Neutral = new(1f, 1f);

    /// Factors compose multiplicatively.
    public static FootPace operator *(FootPace a, FootPace b) =>
        new(a.Speed * b.Speed, a.Stamina * b.Stamina);
}
