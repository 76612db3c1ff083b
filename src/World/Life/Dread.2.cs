/*
 * Computes a fear weight from 0 to 1 for a body, based on living hunter animals within a radius.
 * Around collects those hunters into a static scratch list, sorts them nearest first and checks at
 * most MaxRays of them. For each one it casts up to two sight rays from eye height. A hunter in
 * view counts fully. A hunter out of view counts at HeardWeight, and only when IsHunting judges
 * that it is after this body's player. The scratch list is shared by every call and cleared at the
 * start of each.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Net;

namespace Zalteno.Core.World.Life
{
    public static class Dread
    {
        /// <summary>
        /// Scale applied to hunters that are heard but not seen. For example, closeness 0.6 gives a
        /// weight of 0.27 instead of 0.6.
        /// </summary>
        public const float HeardWeight = 0.45f;
        public const int MaxRays = 6;
        /// <summary>
        /// Cosine of the widest angle between a hunter's heading and the player that still counts
        /// as facing them, about 37 degrees.
        /// </summary>
        private const float HeadingCos = 0.8f;
        /// <summary>
        /// Collision mask passed to every sight ray, so only bodies on these layers block line of
        /// sight.
        /// </summary>
        public const uint Occluders = 193u;

        /// <summary>
        /// Closeness is clamped to 0..1 first, so the result never exceeds closeness. A hunter that
        /// is neither seen nor hunting always yields 0.
        /// </summary>
        public static float Weight(float closeness, bool seen, bool huntingPlayer)
            => Mathf.Clamp(closeness, 0f, 1f) * (seen ? 1f : huntingPlayer ? HeardWeight : 0f);

        public static bool IsHunting(
            AnimalRecord hunter,
            Vector3 playerPosition,
            long peerId,
            bool authority
        )
        {
            // Only a hunter that is approaching or attacking can be hunting anyone.
            if (hunter.State is not (AnimalState.Approaching or AnimalState.Attacking))
            {
                return false;
            }
            if (authority)
            {
                // The authority knows each hunter's actual target, so it compares that target
                // exactly against this peer's player.
                return hunter.Target == Quarry.Player(peerId);
            }

            // Without authority the target is guessed from geometry, measured on the horizontal
            // plane only.
            Vector3 to = playerPosition - hunter.Position;
            to.Y = 0f;
            float distance = to.Length();
            // Very close hunters count as hunting whatever their heading. This check also keeps
            // the division below from using a near-zero distance.
            if (distance < 1.8f)
            {
                return true;
            }
            // Yaw 0 faces -Z. This is the same forward convention HitZones uses.
            Vector3 heading = new(-Mathf.Sin(hunter.Yaw), 0f, -Mathf.Cos(hunter.Yaw));
            return heading.Dot(to / distance) >= HeadingCos;
        }

        private static readonly List<(AnimalRecord record, float distanceSquared)> Near = new();

        public static float Around(Node3D body, float radius)
        {
            var field = AnimalField.Current;
            if (field == null || !body.IsInsideTree())
            {
                return 0f;
            }

            Vector3 bodyPosition = body.GlobalPosition;
            float radiusSquared = radius * radius;
            Near.Clear();
            foreach (var animal in field.Animals)
            {
                if (!animal.IsDead && animal.Species.IsHunter)
                {
                    float distanceSquared = animal.Position.DistanceSquaredTo(bodyPosition);
                    if (distanceSquared < radiusSquared)
                    {
                        Near.Add((animal, distanceSquared));
                    }
                }
            }

            if (Near.Count == 0)
            {
                return 0f;
            }
            // Nearest first, so closeness only falls as the loop goes on.
            Near.Sort((a, b) => a.distanceSquared.CompareTo(b.distanceSquared));

            PhysicsDirectSpaceState3D space = body.GetWorld3D()?.DirectSpaceState;
            long peerId = body.GetMultiplayerAuthority();
            bool authority = field.IsAuthority;
            // Sight rays start 1.65 above the body's feet.
            Vector3 eye = bodyPosition + Vector3.Up * 1.65f;
            float weight = 0f;
            for (int i = 0; i < Near.Count && i < MaxRays; ++i)
            {
                var (animal, distanceSquared) = Near[i];
                // For example, radius 10 and distance 4 give closeness 0.6.
                float closeness = 1f - (Mathf.Sqrt(distanceSquared) / radius);
                if (closeness <= weight)
                {
                    // A hunter's weight can never exceed its closeness, so once closeness drops to
                    // the best weight so far, no later hunter can raise it.
                    break;
                }
                // With no physics space available, every hunter is treated as seen.
                bool seen = space == null || Visible(space, eye, animal);
                bool hunting = !seen && IsHunting(animal, bodyPosition, peerId, authority);
                weight = Mathf.Max(weight, Weight(closeness, seen, hunting));
            }
            return weight;
        }

        private static bool Visible(PhysicsDirectSpaceState3D space, Vector3 eye, AnimalRecord hunter)
        {
            float height = hunter.Species.BodyHeight;
            // The hunter counts as visible if either the ray to 90% or the ray to 50% of its body
            // height is unblocked.
            return Clear(space, eye, hunter.Position + Vector3.Up * (height * 0.9f))
                || Clear(space, eye, hunter.Position + Vector3.Up * (height * 0.5f));
        }

        private static bool Clear(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to)
        {
            var query = PhysicsRayQueryParameters3D.Create(from, to, Occluders);
            return space.IntersectRay(query).Count == 0;
        }
    }
}
