/*
 * Collects fire and acid-pool hazard spots around a point into one shared scratch list and turns
 * them into steering helpers. One helper is a no-go predicate over x and z that can also fold in
 * deep-water and slope tests. The other is a direction out of any hazard the body already stands
 * in. Every gather clears the static Scratch list, so Near returns a copy, and EscapeFrom finishes
 * with the list before the next gather.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Actor.Steering;

public static class Hazards
{
    /// <summary>
    /// Holds valid contents only until the next Near or EscapeFrom call.
    /// </summary>
    static readonly List<HazardSpot> Scratch = new();
    /// <summary>
    /// Metres added to a hazard's radius, but only for spots the actor stands outside of.
    /// </summary>
    public const float Margin = 0.6f;

    /// <summary>
    /// Returns a new list, or null when nothing was found.
    /// </summary>
    public static List<HazardSpot>? Near(Vector3 at, float radius, AnimalField? animals, Node3D? self)
    {
        Scratch.Clear();
        FireWarmth.FlamesNear(at, radius, Scratch, self);
        animals?.AcidPoolsNear(at, radius, Scratch);
        return Scratch.Count > 0 ? [.. Scratch] : null;
    }

    /// <summary>
    /// Tests horizontal distance only, using squares. A spot of radius 1 with margin 0.6 covers (dx
    /// 1, dz 1), because 1.41 is less than 1.6.
    /// </summary>
    public static bool Covers(IReadOnlyList<HazardSpot> spots, float x, float z, float margin)
    {
        foreach (HazardSpot spot in spots)
        {
            float reach = spot.Radius + margin;
            float dx = (float)spot.Position.X - x;
            float dz = (float)spot.Position.Z - z;
            if (dx * dx + dz * dz < reach * reach)
            {
                return true;
            }
        }
        return false;
    }

    public static Func<float, float, bool>? NoGo(
        Zalteno.Core.World.WorldRuntime? world, float deepWater, Vector3 at, float reach,
        AnimalField? animals, Node3D? self, float maxSlope = 0f)
    {
        Func<float, float, bool>? water = deepWater > 0f && world != null
            ? ObstacleSteering.DeepWater(world, deepWater) : null;
        // Copying water into wet keeps the combined lambda from calling itself after water is
        // reassigned.
        if (maxSlope > 0f && world != null)
        {
            Func<float, float, bool>? wet = water;
            TerrainSurface surface = world.Surface;
            water = wet == null
                ? (x, z) => surface.SlopeDegrees(x, z) > maxSlope
                : (x, z) => wet(x, z) || surface.SlopeDegrees(x, z) > maxSlope;
        }
        // Searches 1.5 m beyond reach. Near already returns a fresh list, so the overload may
        // widen the spots in place.
        return NoGo(Near(at, reach + 1.5f, animals, self), at, water, alreadyCopied: true);
    }

    /// <summary>
    /// Rejects headings that run through a hazard or into deep water.
    /// </summary>
    public static Func<float, float, bool>? NoGo(List<HazardSpot>? spots, Vector3 at, Func<float, float, bool>? water)
        => NoGo(spots, at, water, alreadyCopied: false);

    static Func<float, float, bool>? NoGo(List<HazardSpot>? spots, Vector3 at, Func<float, float, bool>? water, bool alreadyCopied)
    {
        if (spots == null)
        {
            return water;
        }
        // The copy keeps the widening below out of the caller's list.
        if (!alreadyCopied)
        {
            spots = [.. spots];
        }
        for (int index = 0; index < spots.Count; index++)
        {
            HazardSpot spot = spots[index];
            // A spot is widened only when the actor is outside radius plus Margin. For radius 1
            // and an actor 1.2 m away, 1.2 is less than 1.6, so the true radius is kept and the
            // actor is not boxed in.
            if ((float)new Vector2((float)(spot.Position.X - at.X), (float)(spot.Position.Z - at.Z)).Length() >= spot.Radius + Margin)
            {
                spots[index] = spot with { Radius = spot.Radius + Margin };
            }
        }
        // Covers gets a margin of 0 because Margin is already part of the widened radii.
        return water != null
            ? (x, z) => Covers(spots, x, z, 0f) || water(x, z)
            : (x, z) => Covers(spots, x, z, 0f);
    }

    /// <summary>
    /// Horizontal direction away from every hazard the body is inside, or null.
    /// </summary>
    public static Vector2? EscapeFrom(Vector3 feet, AnimalField? animals, Node3D? self, float bodyRadius = 0.3f)
    {
        // Searches a fixed 3 m around the feet.
        Scratch.Clear();
        FireWarmth.FlamesNear(feet, 3f, Scratch, self);
        animals?.AcidPoolsNear(feet, 3f, Scratch);
        return Scratch.Count == 0 ? null : EscapeFrom(feet, Scratch, bodyRadius);
    }

    /// <summary>The escape direction for standing at <paramref name="feet"/>, or null.</summary>
    public static Vector2? EscapeFrom(Vector3 feet, IReadOnlyList<HazardSpot> spots, float bodyRadius = 0.3f)
    {
        Vector2 push = Vector2.Zero;
        bool inside = false;
        foreach (HazardSpot spot in spots)
        {
            Vector2 away = new(
                (float)(feet.X - spot.Position.X),
                (float)(feet.Z - spot.Position.Z));
            float reach = spot.Radius + bodyRadius;
            // Spots more than 1.6 m above or below are ignored.
            if (away.LengthSquared() >= reach * reach || Mathf.Abs((float)(feet.Y - spot.Position.Y)) > 1.6f)
            {
                continue;
            }
            inside = true;
            float distance = (float)away.Length();
            // Each overlapped spot pushes outward by the overlap plus 0.2. For radius 1, body 0.3
            // and distance 0.5, that is 1.3 − 0.5 + 0.2 = 1.0. Standing at the centre gives +X.
            push += distance > 0.05f ? away / distance * (reach - distance + 0.2f) : new Vector2(1, 0);
        }
        // Pushes that cancel out also fall back to +X. Null means the body is inside no spot.
        return inside
            ? push.LengthSquared() > 1e-4f ? push.Normalized() : new Vector2(1, 0)
            : null;
    }
}
