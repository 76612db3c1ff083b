/*
 * Steers a bot's wanted ground direction around obstacles through ObstacleSteering. A hazard no-go
 * set covering deep water, animals and slope is built only when the steering cache can't be
 * reused.
 */
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Steering;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Godot;

namespace Zalteno.Core.Bots;
public static class BotAvoidance
{
    // Depth beyond which water counts as no-go.
    public const float DeepWaterDepth = 0.9f;

    // Steepest slope, in degrees, a capable bot is steered onto.
    public const float SteepDegrees = 32f;

    /// <summary>
    /// A clamped intelligence or a sanity fraction below 0.2 gives a limit of 0. For example,
    /// sanity 0.1 gives 0, while intelligence 0.5 with sanity 0.6 gives 32.
    /// </summary>
    public static float SlopeLimitFor(float intelligence, float sanityFraction)
        => BotIntelligence.Clamp(intelligence) < 0.2f || sanityFraction < 0.2f ? 0f : SteepDegrees;

    /// <summary>
    /// Clears the three lowest mask bits, so a mask of 0b1111 becomes 0b1000.
    /// </summary>
    public static uint MaskFor(PlayerController body)
        => body.CollisionMask & ~7u;

    public static AvoidResult Steer(
        PlayerController body, AvoidState state, Vector2 wanted,
        float reach, float needClear, float dt, float maxSlope = 0f)
    {
        var space = body.GetWorld3D()?.DirectSpaceState;
        // Without a physics space, the wanted direction is returned unchanged with false.
        if (space is null) return new AvoidResult(wanted, false);

        if (!ObstacleSteering.CanReuseCache(state, wanted, dt))
        {
            return ObstacleSteering.Steer(
                space, body.GlobalPosition, SteerBody.Person, MaskFor(body), body.GetRid(),
                state, wanted, reach, needClear, dt,
                noGo: Hazards.NoGo(WorldRuntime.Current, DeepWaterDepth, body.GlobalPosition, reach, AnimalField.Current, body, maxSlope));
        }

        return ObstacleSteering.Steer(
            space, body.GlobalPosition, SteerBody.Person, MaskFor(body), body.GetRid(),
            state, wanted, reach, needClear, dt);
    }
}
