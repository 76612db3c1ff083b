using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Actor.Steering;

/// <summary>The capsule an actor occupies, for steering sweeps.</summary>
public readonly record struct SteerBody(float Radius, float Height, float Lift)
{
    /// <summary>An ordinary walking adult: 0.32 m radius, 1.75 m tall, capsule lifted 0.375 m off the floor.</summary>
    public static readonly SteerBody Person = new(0.32f, 1.75f, 0.375f);

    /// <summary>The body from Height minus Lift, never shorter than its own diameter.</summary>
    public float CapsuleHeight => Math.Max(Radius * 2f, Height - Lift);

    /// <summary>Where the sweep starts, above the feet.</summary>
    public float Centre => Lift + CapsuleHeight * 0.5f;
}

/// <summary>Per-actor memory so the chosen side does not flip frame to frame.</summary>
public sealed class AvoidState
{
    /// <summary>
    /// -1, 0 or +1: the sign the heading is rotated by; 0 means no side held.
    /// </summary>
    public int Side;
    /// <summary>
    /// Seconds left before Side is released.
    /// </summary>
    public float Hold;
    public AvoidResult Last;
    public Vector2 LastWanted;
    /// <summary>
    /// Seconds left before Last must be recomputed.
    /// </summary>
    public float Recheck;
}

public readonly record struct AvoidResult(Vector2 Direction, bool Hop);

public static class ObstacleSteering
{
    /// <summary>
    /// Degrees tried on each side, nearest to the wanted heading first.
    /// </summary>
    static readonly float[] Fan = [22f, 45f, 68f, 90f, 120f];

    static readonly SphereShape3D Shin = new() { Radius = 0.18f };
    static readonly SphereShape3D Head = new() { Radius = 0.25f };

    // One capsule per size, keyed in centimetres.
    static readonly Dictionary<(int Radius, int Height), CapsuleShape3D> Capsules = [];

    // One query reused across calls.
    static readonly PhysicsShapeQueryParameters3D SharedQuery = new() { CollideWithAreas = false, CollideWithBodies = true };
    static readonly Godot.Collections.Array<Rid> SharedExclude = [];

    /// <summary>How long a result is reused while the wanted heading barely changes.</summary>
    public const float RecheckSeconds = 0.15f;

    /// <summary>Long enough to get around a wall, short enough to then drift back toward the goal.</summary>
    public const float SideHoldSeconds = 1.2f;

    const float WaterStep = 0.6f;

    /// <summary>
    /// Same test as Steer, without touching state. A dot of 0.93 is about 22°.
    /// </summary>
    public static bool CanReuseCache(AvoidState state, Vector2 wanted, float dt)
        => wanted.LengthSquared() < 1e-4f
            || state.Recheck - dt > 0f && state.LastWanted.Dot(wanted.Normalized()) > 0.93f;

    /// <param name="reach">How far ahead to look.</param>
    /// <param name="needClear">How far the heading must stay open to be taken without a deviation.</param>
    /// <param name="dt">Seconds since the last call; always pass the actor's real delta.</param>
    /// <param name="canHop">Whether a low edge may be hopped.</param>
    public static AvoidResult Steer(
        PhysicsDirectSpaceState3D space, Vector3 feet, SteerBody body, uint mask, Rid self,
        AvoidState state, Vector2 wanted, float reach, float needClear, float dt, bool canHop = true,
        float recheck = RecheckSeconds, Func<float, float, bool>? noGo = null)
    {
        // A zero heading or tiny reach is returned as is, and state is left untouched.
        if (wanted.LengthSquared() < 1e-4f || reach <= 0.05f)
        {
            return new AvoidResult(wanted, false);
        }
        wanted = wanted.Normalized();

        // Once the hold runs out, the next deviation may pick either side afresh.
        state.Hold = Math.Max(0f, state.Hold - dt);
        if (state.Hold <= 0f)
        {
            state.Side = 0;
        }

        state.Recheck -= dt;
        // Recheck keeps counting down while reused, so a big turn or the timer ends the reuse.
        if (state.Recheck > 0f && state.LastWanted.Dot(wanted) > 0.93f)
        {
            return state.Last;
        }
        state.Recheck = recheck;
        state.LastWanted = wanted;
        // needClear is held to [min(0.4, reach), reach]; e.g. reach 3 and needClear 0.1 give 0.4.
        state.Last = Evaluate(space, feet, body, mask, self, state, wanted, reach, Math.Clamp(needClear, Math.Min(0.4f, reach), reach), canHop, noGo);
        return state.Last;
    }

    static AvoidResult Evaluate(
        PhysicsDirectSpaceState3D space, Vector3 feet, SteerBody body, uint mask, Rid self,
        AvoidState state, Vector2 wanted, float reach, float needClear, bool canHop, Func<float, float, bool>? noGo)
    {
        CapsuleShape3D shape = CapsuleFor(body);
        Vector3 at = feet + Vector3.Up * body.Centre;

        float ahead = Clearance(space, shape, at, wanted, reach, mask, self);
        // The shorter of the physics cast and the walk to no-go ground.
        float dryAhead = Math.Min(ahead, DryClearance(noGo, feet, wanted, reach));
        if (dryAhead >= needClear)
        {
            return new AvoidResult(wanted, false);
        }

        // A low lip: blocked at the shin, clear at the head, and the path ends close ahead.
        if (canHop && ahead <= dryAhead && dryAhead < 1.4f
            && Clearance(space, Shin, feet + Vector3.Up * 0.35f, wanted, 1.2f, mask, self) < 1.1f
            && Clearance(space, Head, feet + Vector3.Up * Math.Max(1f, body.Height - 0.3f), wanted, 1.6f, mask, self) >= 1.6f)
        {
            return new AvoidResult(wanted, true);
        }

        // Score how long the body stays clear on each side, favouring headings close to the
        // original and the side already chosen.
        Vector2 best = wanted;
        float bestScore = float.MinValue;
        int bestSide = 0;
        float bestClear = dryAhead;
        // With no side held, -1 is tried first.
        int side = state.Side != 0 ? state.Side : -1;
        foreach (float angle in Fan)
        {
            float radians = Mathf.DegToRad(angle);
            // 22° gives 1.11, 90° gives 0, 120° gives -0.6, so small turns win ties.
            float deflection = Mathf.Cos(radians) * 1.2f;
            for (int option = 0; option < 2; option++)
            {
                int s = option == 0 ? side : -side;
                // A bonus of 0.6 for staying on the side already held.
                float stickiness = state.Side == s ? 0.6f : 0f;
                // Skip options that cannot beat the best even when fully open.
                if (2.5f + deflection + stickiness <= bestScore)
                {
                    continue;
                }
                Vector2 deflected = wanted.Rotated(radians * s);
                float dry = DryClearance(noGo, feet, deflected, reach);
                // dry bounds clear from above, so this prunes before the costlier physics cast.
                if (dry / reach * 2f + deflection + stickiness + (dry >= reach * 0.99f ? 0.5f : 0f) <= bestScore)
                {
                    continue;
                }
                float cast = Clearance(space, shape, at, deflected, reach, mask, self);
                float clear = Math.Min(dry, cast);
                float score = clear / reach * 2f + deflection + stickiness;
                if (clear >= reach * 0.99f)
                {
                    score += 0.5f; // a fully open lane beats a graze of the same angle
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = deflected;
                    bestSide = s;
                    bestClear = clear;
                }
            }
        }

        // No side opens up more room than straight ahead: keep the wanted heading.
        if (bestClear <= dryAhead + 0.05f)
        {
            return new AvoidResult(wanted, false);
        }

        state.Side = bestSide;
        state.Hold = SideHoldSeconds;
        return new AvoidResult(best, false);
    }

    static CapsuleShape3D CapsuleFor(SteerBody body)
    {
        (int Radius, int Height) key = ((int)MathF.Round(body.Radius * 100f), (int)MathF.Round(body.CapsuleHeight * 100f));
        if (!Capsules.TryGetValue(key, out CapsuleShape3D? shape))
        {
            shape = new CapsuleShape3D { Radius = key.Radius / 100f, Height = key.Height / 100f };
            Capsules[key] = shape;
        }
        return shape;
    }

    /// <summary>
    /// How far the body can walk along a heading before the ground underfoot is no-go. An actor
    /// already standing on such ground skips that first stretch and still has somewhere to walk to.
    /// </summary>
    static float DryClearance(Func<float, float, bool>? noGo, Vector3 feet, Vector2 heading, float reach)
    {
        if (noGo == null)
        {
            return reach;
        }
        // Samples every 0.6 m, the last one clamped to reach. While the start is no-go, samples
        // are skipped until the first open one.
        bool wetStart = noGo((float)feet.X, (float)feet.Z);
        for (float step = WaterStep; step < reach + 0.3f; step += WaterStep)
        {
            float distance = Math.Min(step, reach);
            bool wet = noGo((float)(feet.X + heading.X * distance), (float)(feet.Z + heading.Y * distance));
            if (wetStart)
            {
                wetStart = wet;
                continue;
            }
            if (wet)
            {
                // Returns the last open sample; e.g. first no-go at 1.8 gives 1.2.
                return Math.Max(0f, step - WaterStep);
            }
        }
        // Starting on no-go ground with every sample no-go also returns reach.
        return reach;
    }

    /// <summary>
    /// Water level reduced to a depth test for the steering probe, or null without a world.
    /// </summary>
    public static Func<float, float, bool>? DeepWater(Zalteno.Core.World.WorldRuntime? world, float depth)
    {
        if (world == null)
        {
            return null;
        }
        return (x, z) =>
        {
            float ground = world.Surface.Height(x, z);
            // Deep when the water surface stands at least depth above the ground.
            return Zalteno.Core.World.Gen.WaterLevel.At(world.Field, x, z, ground, out float level) && level - ground >= depth;
        };
    }

    /// <summary>
    /// How far the shape can move along the heading, up to reach, before it hits something.
    /// </summary>
    static float Clearance(
        PhysicsDirectSpaceState3D space, Shape3D shape, Vector3 at, Vector2 heading, float reach, uint mask, Rid self)
    {
        // The shared query and exclude list are overwritten on every call, so every field is set
        // here.
        SharedExclude.Clear();
        if (self.IsValid)
        {
            SharedExclude.Add(self);
        }
        SharedQuery.Shape = shape;
        SharedQuery.Transform = new Transform3D(Basis.Identity, at);
        SharedQuery.Motion = new Vector3(heading.X, 0, heading.Y) * reach;
        SharedQuery.CollisionMask = mask;
        SharedQuery.Exclude = SharedExclude;
        float[] fractions = space.CastMotion(SharedQuery);
        // Empty means the whole motion was clear.
        return fractions.Length == 0 ? reach : fractions[0] * reach;
    }
}
