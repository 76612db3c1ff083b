using Godot;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// One sight result kept for reuse. `Who`/`From`/`To` describe the exact segment that the result
/// belongs to. `Clear` is whether the line was clear. `Uses` counts how many later ticks it has
/// answered.
///
/// <para>`Who` being <see cref="Quarry.None"/> means there is nothing to reuse.</para>
/// </summary>
public sealed class SightMemo
{
    public Quarry Who = Quarry.None;
    public Vector3 From;
    public Vector3 To;
    public bool Clear;
    public int Uses;

    /// <summary>
    /// Only Who is reset. From, To, Clear and Uses keep their old values, and the None rule makes
    /// them meaningless.
    /// </summary>
    public void Forget() => Who = Quarry.None;
}
