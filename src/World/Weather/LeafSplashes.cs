namespace Zalteno.Core.World.Weather;

using Godot;

/// <summary>
/// Pure logic for leaves falling into water, with no scene dependencies, no
/// node bookkeeping and no calls to the global RNG.
/// </summary>
public static class LeafSplashes
{
    /// <summary>
    /// Landings per frame the caller may start.
    /// </summary>
    public const int MaxPerFrame = 3;

    /// <summary>
    /// Ground reach of a tree's crown: a sixth of the tree's height, at least
    /// one unit.
    /// </summary>
    public static float CrownRadius(float treeHeight) => Godot.Mathf.Max(1f, treeHeight / 6f);

    /// <summary>
    /// Leaves landing per second: three per unit of leaf fall, scaled by the
    /// crown radius (clamped to 0.5..2.5 of half the radius). Zero when there is
    /// no leaf fall or no crown.
    /// </summary>
    public static float LandingsPerSecond(float leafFall, float crownRadius)
    {
        if (leafFall <= 0.01f || crownRadius <= 0f)
        {
            return 0f;
        }
        // A crown radius of 3 scales by 1.5, so a leaf fall of 1 gives 4.5 landings per second.
        var iconScale = Godot.Mathf.Clamp(crownRadius / 2f, 0.5f, 2.5f);
        return leafFall * 3f * iconScale;
    }

    /// <summary>
    /// Where a landed leaf sits on the ground plane: uniformly distributed over
    /// the crown's reach, offset downwind by the carried velocity, with that
    /// offset capped at half the crown radius plus two units.
    /// </summary>
    public static Vector2 LandingPoint(
        Vector2 crownCentre, float crownRadius, Vector3 carry, float u1, float u2)
    {
        // The square root spreads landings evenly by area; u1 of 0.25 lands at half the radius.
        var radius = Godot.Mathf.Sqrt(Godot.Mathf.Clamp(u1, 0f, 1f)) * crownRadius;
        var angle = (float)(u2 * Godot.Mathf.Tau);
        var spot = new Vector2(Godot.Mathf.Cos(angle), Godot.Mathf.Sin(angle)) * radius;
        var fall = new Vector2(carry.X, carry.Z) * 0.3f;
        var cap = 0.5f * crownRadius + 2f;
        // A crown radius of 4 caps the drift at 4, so a carry of (20, 0, 0) drifts 4 rather than
        // 6.
        fall = fall.LimitLength(cap);
        return crownCentre + spot + fall;
    }

    /// <summary>
    /// The splash strength a leaf lands with: 0.1 to 0.2 over the sample range.
    /// </summary>
    public static float Strength(float u) => 0.1f + 0.1f * Godot.Mathf.Clamp(u, 0f, 1f);

    /// <summary>
    /// How many landings this frame's per-second rate rounds down to: the whole
    /// part of the accumulated count, capped at <see cref="MaxPerFrame"/>, with
    /// the fraction carried to the next frame.
    /// </summary>
    public static int Take(ref float pending, float rate, float dt)
    {
        if (rate <= 0f || dt <= 0f)
        {
            // The pending fraction is kept unchanged while nothing is falling.
            return 0;
        }
        var due = pending + (rate * dt);
        var whole = (int)due;
        // Landings beyond the cap are dropped, not carried: a due count of 5.4 takes 3 and carries
        // only 0.4.
        var take = Godot.Mathf.Min(whole, MaxPerFrame);
        var carry = due - whole;
        pending = carry < 0f ? 0f : (carry >= 1f ? 0f : carry);
        return take;
    }
}
