using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>Advances a spinning part's angle.</summary>
public static class Spin
{
    public const float DiscSlowdown = 0.03f;

    /// <summary>The angle after turning at <paramref name="rate"/> for <paramref name="dt"/>, wrapped into one period.</summary>
    public static float Advance(float angle, float rate, float dt, float period = Mathf.Tau) => Mathf.Wrap(angle + rate * dt, 0f, period);
}
