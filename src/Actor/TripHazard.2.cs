using System;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Actor
{
    // Can the ground trip you, and how badly?
    //
    // Hit a stone, stump, tree or bush while moving, and odds are taken against
    // you. Fast enough, you may *fumble*. Faster still, you may *trip*: prone,
    // and that is the fall that hurts.
    //
    // Under the run floor no fall is sampled at all, so walking into an
    // obstacle never even rolls.
    //
    // Pure decisions, so the odds can be pinned without a node tree or a roll.
    public static class TripHazard
    {
        /// <summary>
        /// Values are stored by callers or compared elsewhere, so the numbers are fixed rather than
        /// left implicit.
        /// </summary>
        public enum TripOutcome
        {
            None = 0,
            Fumble = 1,
            Trip = 2,
        }

        public enum HazardKind
        {
            None = 0,
            Stone = 1,
            Tree = 2,
            Stump = 3,
            Bush = 4,
            HighFall = 5,
        }

        // What the player came to rest against.
        //
        // Node types, collision layers and markers decide first. Names are only
        // a fallback for a piece nobody had a reason to layer.
        public static HazardKind IdentifyObstacle(CollisionObject3D collider)
        {
            if (collider == null) return HazardKind.None;

            // Tree is checked first, so a trunk on the tree layer wins even if it also carries a
            // stump marker or a stone-like name.
            if (collider is TreeTrunk || collider is FallingTree || (collider.CollisionLayer & 128u) != 0)
                return HazardKind.Tree;
            if (collider.HasMeta(BushCuts.StumpKey) || collider.Name == "Deadwood" || collider.Name.ToString().Contains("Stump", StringComparison.OrdinalIgnoreCase))
                return HazardKind.Stump;
            // Bush is tested before the stone layer, so a body on both layers counts as a bush.
            if ((collider.CollisionLayer & 65536u) != 0 || collider.Name == "Bush" || collider.HasMeta(BushCuts.MetaKey))
                return HazardKind.Bush;
            if ((collider.CollisionLayer & 512u) != 0) return HazardKind.Stone;

            string name = collider.Name.ToString();
            if (name.Contains("stone", StringComparison.OrdinalIgnoreCase) || name.Contains("boulder", StringComparison.OrdinalIgnoreCase) || name.Contains("rock", StringComparison.OrdinalIgnoreCase))
                return HazardKind.Stone;

            // A rock's own bodies may carry no stone-like name; the parent may.
            Node parent = collider.GetParent();
            if (parent != null)
            {
                string parentName = parent.Name.ToString();
                if (parentName.Contains("stone", StringComparison.OrdinalIgnoreCase) || parentName.Contains("boulder", StringComparison.OrdinalIgnoreCase) || parentName.Contains("rock", StringComparison.OrdinalIgnoreCase))
                    return HazardKind.Stone;
            }

            return HazardKind.None;
        }

        // runSpeed scales every threshold, so the odds follow the pace the
        // player runs at. Both the forward speed and the impact speed must clear
        // their minimum before anything is rolled.
        public static TripOutcome EvaluateCollision(HazardKind hazard, float impactSpeed, float forwardSpeed, float? roll = null, float runSpeed = 7f)
        {
            if (hazard == HazardKind.None) return TripOutcome.None;
            // At the default run speed of 7 the scale is 1; at 14 every speed floor doubles and
            // the product floor quadruples.
            float scale = runSpeed / 7f;
            float forwardMin = 3.8f * scale;
            float impactMin = 2f * scale;
            if (forwardSpeed < forwardMin || impactSpeed < impactMin)
                return TripOutcome.None;

            // The product floor grows with scale squared because it is compared against the
            // product of two speeds.
            float stopRun = 20f * scale * scale;
            float fumbleSpeed = 5.4f * scale;
            bool fastEnough = forwardSpeed * impactSpeed >= stopRun && forwardSpeed >= fumbleSpeed;

            if (!fastEnough)
            {
                // Example at scale 1: forward 4.8 gives (4.8 - 3.8) / 2 = 0.5, inside the 0.25 to
                // 0.55 band.
                float fumble = Mathf.Clamp((forwardSpeed - forwardMin) / (2f * scale), 0.25f, 0.55f);
                // The fumble chance never drops below 0.25, so even a hit just over the floors
                // fumbles at least a quarter of the time.
                return (roll ?? Random.Shared.NextSingle()) <= fumble ? TripOutcome.Fumble : TripOutcome.None;
            }

            float forwardTrust = Mathf.Clamp((forwardSpeed - fumbleSpeed) / (1.6f * scale), 0f, 1f);
            float impactTrust = Mathf.Clamp((impactSpeed - 2.5f * scale) / (3f * scale), 0f, 1f);
            // Forward speed carries 65% of the weight, so running fast matters more than how
            // squarely the obstacle was struck.
            float speedTrust = forwardTrust * 0.65f + impactTrust * 0.35f;
            float fall;
            float proneShare;
            switch (hazard)
            {
                case HazardKind.Stone:
                case HazardKind.Stump:
                    fall = Mathf.Lerp(0.60f, 0.90f, speedTrust);
                    proneShare = Mathf.Lerp(0.25f, 0.50f, forwardTrust);
                    break;
                case HazardKind.Bush:
                    fall = Mathf.Lerp(0.50f, 0.80f, speedTrust);
                    proneShare = Mathf.Lerp(0.20f, 0.40f, forwardTrust);
                    break;
                default:
                    fall = Mathf.Lerp(0.55f, 0.85f, speedTrust);
                    proneShare = Mathf.Lerp(0.25f, 0.45f, forwardTrust);
                    break;
            }

            // A supplied roll is reused for both the fall and the prone test, so one fixed value
            // gives a repeatable outcome.
            float d = roll ?? Random.Shared.NextSingle();
            if (d > fall) return TripOutcome.None;
            // Trip is a slice of the fall band: fall 0.9 and share 0.5 give prone 0.45, so a roll
            // up to 0.45 trips, up to 0.9 fumbles, and above that nothing happens.
            float prone = fall * proneShare;
            return d <= prone ? TripOutcome.Trip : TripOutcome.Fumble;
        }

        // A fall is not a collision — nothing was struck, only the ground —
        // so it is judged on descent, and walking never reaches it.
        public static TripOutcome EvaluateLanding(float fallSpeed, float? roll = null)
        {
            if (fallSpeed < 8.5f) return TripOutcome.None;
            // At 17.5 and above the result is always a trip, with no roll taken.
            if (fallSpeed >= 17.5f) return TripOutcome.Trip;

            if (fallSpeed < 13.5f)
            {
                float fumble = Mathf.Clamp((fallSpeed - 8.5f) / 5f, 0.40f, 0.85f);
                return (roll ?? Random.Shared.NextSingle()) <= fumble ? TripOutcome.Fumble : TripOutcome.None;
            }

            // t runs from 0 at 13.5 to just under 1 at 17.5, so the lerps stay inside their
            // endpoints.
            float t = (fallSpeed - 13.5f) / 4f;
            float fall = Mathf.Lerp(0.85f, 0.98f, t);
            float proneChance = Mathf.Lerp(0.35f, 0.75f, t);

            float d = roll ?? Random.Shared.NextSingle();
            if (d > fall) return TripOutcome.None;
            float prone = fall * proneChance;
            return d <= prone ? TripOutcome.Trip : TripOutcome.Fumble;
        }

        public static SfxCue GetSoundForHazard(HazardKind hazard, TripOutcome outcome)
        {
            switch (hazard)
            {
                case HazardKind.Stone:
                    // Only a trip on stone gives the crunch; anything less gives the thud.
                    return outcome == TripOutcome.Trip ? SfxCue.HitCrunch : SfxCue.ThudOnStone;
                case HazardKind.Tree:
                case HazardKind.Stump:
                    return outcome == TripOutcome.Trip ? SfxCue.HitWood : SfxCue.HitCrunch;
                case HazardKind.Bush:
                    return SfxCue.FoliageBrush;
                case HazardKind.HighFall:
                    return SfxCue.Land;
                default:
                    return SfxCue.HitDull;
            }
        }
    }
}
