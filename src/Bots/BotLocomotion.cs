using System;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Steering;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World;

namespace Zalteno.Core.Bots;

/// <summary>
/// Drives a bot's physical body: facing, pace, ground/water clamp, resolved against static collisions when awake.
/// </summary>
public static class BotLocomotion
{
    private const float WalkSpeed = 1.6f;
    private const float JogSpeed = 4.6f;
    private const float SprintSpeed = 6.8f;
    private const float SwimSpeed = 2.4f;
    private const float WadeFactor = 0.72f;
    private const float TurnRateRadPerSec = 9.0f;
    private const float Gravity = 22.0f;
    private const float JumpSpeed = 6.2f;
    private const float WadeDepth = 0.25f;
    private const float SwimDepth = 1.15f;

    /// <summary>
    /// The bot's collision avoider for the current frame, or <c>null</c> when it has none (the headless server, the
    /// far-off stand-ins, and bots with almost no wits). Shared by the wander and the follow: both steer into it, so a
    /// bot skirts a boulder the same way whether it is heading for a campsite or trailing its leader.
    /// </summary>
    public static Func<Godot.Vector2, float, AvoidResult>? AvoiderFor(BotEntry bot, PlayerController body, float dt)
    {
        float wits = bot.Wits.AvoidScale;
        if (bot.Tier != BotSimTier.Active || LaunchOptions.Headless || wits <= 0.01f)
        {
            return null;
        }
        // Sight reaches 2–3.3 m and `Steer` casts exactly that, so a boulder is seen and worked round before the
        // chest touches it. A sharper wit reads the ground a little further out than a slow one.
        float reach = 2.0f + (1.3f * wits);
        // The steepest slope the bot will take follows its intelligence and how much of its sanity it still has.
        PlayerVitals? vitals = bot.Vitals;
        float sanityRatio = vitals is not null && vitals.MaxSanity > 0f ? vitals.CurrentSanity / vitals.MaxSanity : 1f;
        float maxSlope = BotAvoidance.SlopeLimitFor(bot.Intelligence, sanityRatio);
        return (wanted, needClear) => BotAvoidance.Steer(body, bot.Avoid, wanted, reach, needClear, dt, maxSlope);
    }

    /// <summary>
    /// Fixed step that replaces the frame's delta when set, so every bot integrates at the same sub-step rate.
    /// </summary>
    public static float? FrameDt { get; set; }

    /// <summary>
    /// Turns one frame's steering intent into a body update. Does nothing for a missing, freed,
    /// dead or seated body, and then it does not record LastSteer either.
    /// </summary>
    public static void Step(BotEntry bot, BotSteerResult steer, WorldRuntime? world, int botTeam, int activeTeams, float dt)
    {
        PlayerController? body = bot.Body;
        if (body is null || !Godot.GodotObject.IsInstanceValid(body) || body.IsDead || body.IsSeated)
        {
            return;
        }

        bot.LastSteer = steer;

        // When FrameDt is set it replaces the caller's dt for turning, gravity and the
        // straight-line step alike.
        dt = (FrameDt ?? dt);

        Godot.Vector3 position = body.GlobalPosition;
        float groundY = SampleGround(world, (float)position.X, (float)position.Z, (float)position.Y);
        float waterDepth = SampleWaterDepth(world, (float)position.X, (float)position.Z, groundY, out float waterLevel);
        // Water of 1.15 m or more means swimming, 0.25 m up to that means wading, and anything
        // shallower counts as dry land.
        bool deepWater = waterDepth >= SwimDepth;

        bool shallow = !deepWater && waterDepth >= WadeDepth;
        BotVitalsReaction reaction = bot.PsychReaction;
        // The psych reaction can cap the requested pace. For example, a sprint request can come
        // out as a jog.
        BotPace pace = BotPsychTracker.ClampPace(steer.Pace, reaction.MaxAllowedPace);
        // On dry land and on the move, the body's current footing scales how much of the pace's speed the legs deliver.
        float gaitScale = 1.0f;
        if (!deepWater && !shallow && (pace != BotPace.Idle))
        {
            body.RefreshFootingNow();
            gaitScale = body.Pace.Speed;
        }
        // Worked example: a jog while wading gives 4.6 × 0.72 = 3.31 m/s, before the reaction and
        // gait scales are applied.
        float speed = SpeedFor(pace, shallow, deepWater) * reaction.SpeedMultiplier * gaitScale;
        Godot.Vector2 wish = steer.Direction * speed;

        float yaw = body.ModelYaw;
        float targetYaw = yaw;
        // A speed under 0.2 m/s (0.04 squared) is too small to face along. In that case the bot
        // turns toward LookTarget instead.
        if (wish.LengthSquared() > 0.04f)
        {
            targetYaw = (float)Math.Atan2(-wish.X, -wish.Y);
        }
        else
        {
            Godot.Vector2 toLook = steer.LookTarget - new Godot.Vector2((float)position.X, (float)position.Z);
            // A look target closer than 0.5 m gives no stable bearing, so the bot keeps its
            // current yaw.
            if (toLook.LengthSquared() > 0.25f)
            {
                targetYaw = (float)Math.Atan2(-toLook.X, -toLook.Y);
            }
        }

        float rate = TurnRateRadPerSec * dt;
        // Wrapping the difference into [−π, π] makes the bot turn the short way round. At 9 rad/s
        // and dt = 1/60 s, it turns at most 0.15 rad per step.
        float delta = (float)Godot.Mathf.Wrap(targetYaw - yaw, -Math.PI, Math.PI);
        float newYaw = yaw + Godot.Mathf.Clamp(delta, -rate, rate);

        Godot.Vector3 pos;
        Godot.Vector3 vel;
        PlayerController.MovementMedium medium;
        bool grounded;
        // An awake bot with collision around it moves its body through MoveAndSlide; the headless server and the
        // far-off stand-ins step straight over the sampled terrain instead.
        if (bot.Tier == BotSimTier.Active && !LaunchOptions.Headless && (world is null || world.HasCollisionAt(position)))
        {
            // Carries the body's vertical speed into the branches below, each of which overwrites
            // or integrates it.
            float spread = (float)body.Velocity.Y;
            // On the floor when the body says so, or when it sits at the sampled ground height and is not rising.
            bool onFloor = !deepWater && (body.IsOnFloor() || position.Y <= (double)(groundY + 0.15f) && spread <= 0.1f);
            // An idle bot standing on the floor skips MoveAndSlide. It is only lifted back up if
            // it has sunk below the sampled ground.
            if (!steer.WantJump && steer.Pace == BotPace.Idle && wish.LengthSquared() < 0.000099999997f && onFloor)
            {
                pos = position.Y < groundY ? new Godot.Vector3(position.X, groundY, position.Z) : position;
                vel = Godot.Vector3.Zero;
                grounded = true;
                medium = PlayerController.MovementMedium.Ground;
            }
            else
            {
                if (deepWater)
                {
                    // Holds the bot 1.15 m below the water surface, closing the error at 4.5 m/s
                    // per metre, capped at ±3 m/s. For example, 0.4 m too low gives 1.8 m/s
                    // upward.
                    spread = Godot.Mathf.Clamp((float)((double)waterLevel - (double)1.15f - (double)position.Y) * 4.5f, -3.0f, 3.0f);
                    medium = PlayerController.MovementMedium.Water;
                    grounded = false;
                }
                else if (onFloor)
                {
                    // A jump starts at 6.2 m/s. Otherwise a small downward speed keeps the body
                    // pressed onto the floor while it walks.
                    spread = (steer.WantJump ? 6.2f : -0.5f);
                    medium = (steer.WantJump ? PlayerController.MovementMedium.Air : PlayerController.MovementMedium.Ground);
                    grounded = !steer.WantJump;
                }
                else
                {
                    // Gravity adds 22 m/s² of fall speed, which never exceeds 30 m/s.
                    spread = (float)Math.Max(-30.0, (double)spread - (double)22.0f * (double)dt);
                    medium = PlayerController.MovementMedium.Air;
                    grounded = false;
                }
                body.Velocity = new Godot.Vector3(wish.X, spread, wish.Y);
                body.MoveAndSlide();
                pos = body.GlobalPosition;
                float headingAt = SampleGround(world, (float)pos.X, (float)pos.Z, (float)pos.Y);
                // Collision can leave the body below the sampled terrain. Outside deep water, that
                // terrain height acts as a floor.
                if (!deepWater && pos.Y < (double)headingAt)
                {
                    pos.Y = headingAt;
                    grounded = true;
                    medium = PlayerController.MovementMedium.Ground;
                }
                vel = body.Velocity;
                // Downward speed is dropped once grounded so it cannot build up across frames
                // while standing.
                if (grounded && vel.Y < 0.0)
                {
                    vel.Y = 0.0f;
                }
            }
        }
        else
        {
            // The straight-line step judges water at the destination, not at the start, so the
            // medium matches where the bot ends up.
            pos = new Godot.Vector3(position.X + wish.X * dt, position.Y, position.Z + wish.Y * dt);
            float headingGroundY = SampleGround(world, (float)pos.X, (float)pos.Z, (float)position.Y);
            float headingDepth = SampleWaterDepth(world, (float)pos.X, (float)pos.Z, headingGroundY, out waterLevel);
            deepWater = headingDepth >= SwimDepth;
            shallow = !deepWater && headingDepth >= WadeDepth;
            if (deepWater)
            {
                // A swimming bot floats at the same 1.15 m depth the collision path steers toward.
                pos.Y = waterLevel - 1.15f;
                medium = PlayerController.MovementMedium.Water;
                grounded = false;
            }
            else
            {
                pos.Y = headingGroundY;
                medium = PlayerController.MovementMedium.Ground;
                grounded = true;
            }
            vel = new Godot.Vector3(wish.X, 0f, wish.Y);
        }

        if (world is not null
            && CampSites.PushOut(world.Field, pos, camp => CampSites.Admits(camp.Team, botTeam, activeTeams), out Godot.Vector3 shoved, 0.5f))
        {
            // The push only moves across the ground; re-plant the height where it lands.
            pos = new Godot.Vector3(shoved.X, SampleGround(world, (float)shoved.X, (float)shoved.Z, (float)pos.Y), shoved.Z);
        }
        // A shivering bot's yaw wobbles by an offset layered over its clean facing.
        float shiver = bot.Psych.CurrentShiverYawOffset(reaction.Shivering);

        // Hand the result to the body as its replicated state.
        body.BotGrounded = grounded;
        // The model yaw takes 60% of the shiver and the other yaw takes all of it. The sprint flag
        // is only raised on dry land.
        body.ApplyNetworkState(pos, newYaw + (shiver * 0.6f), newYaw + shiver, vel, medium, grounded, pace == BotPace.Sprint && !deepWater && !shallow, reaction.FrozenInPlace, shallow);
    }

    /// <summary>
    /// Idle is always 0, even in water. Swimming, or a Swim pace, always gives 2.4 m/s. Any other
    /// pace moves at jog speed. Wading scales walk, jog and sprint to 1.15, 3.31 and 4.90 m/s.
    /// </summary>
    public static float SpeedFor(BotPace pace, bool wading, bool swimming)
    {
        if (pace == BotPace.Idle)
        {
            return 0.0f;
        }
        if (swimming || (pace == BotPace.Swim))
        {
            return 2.4f;
        }
        float baseSpeed = pace switch
        {
            BotPace.Walk => 1.6f,
            BotPace.Sprint => 6.8f,
            _ => 4.6f,
        };
        return (wading ? baseSpeed * 0.72f : baseSpeed);
    }

    private static float SampleGround(WorldRuntime? world, float x, float z, float fallbackY)
    {
        // With no world, the given fallback height is returned, so the bot keeps its current Y.
        return world is null ? fallbackY : world.Surface.Height(x, z);
    }

    private static float SampleWaterDepth(WorldRuntime? world, float x, float z, float groundY, out float waterLevel)
    {
        waterLevel = 0.0f;
        // With no world there is no water: the depth is 0 and the water level is 0.
        if (world is null)
        {
            return 0.0f;
        }
        if (Zalteno.Core.World.Gen.WaterLevel.At(world.Field, x, z, groundY, out float level))
        {
            waterLevel = level;
            // A water surface below the ground counts as depth 0, never negative.
            return Math.Max(0.0f, level - groundY);
        }
        return 0.0f;
    }
}
